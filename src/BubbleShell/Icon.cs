using UnityEngine;

namespace BubbleShell
{
    /// <summary>
    /// The mod's icon as 16x16 cells. '.' is empty, K is the border, L the outline around
    /// the bubble and W a shine; the other letters are the bubble's shades and what is drawn on it.
    /// </summary>
    internal static class Icon
    {
        /// <summary>
        /// Sixteen rows of sixteen characters each. A row of any other length would break the 16x16
        /// grid that the summary describes.
        /// </summary>
        public static readonly string[] Pixels =
        {
            ".....KKKKKK.....",
            "...KKLLLLSSKK...",
            "..KLLDDDDDDSSK..",
            ".KLWWDDDDDDDDSK.",
            ".KLWDDDDDDDDDSK.",
            "KLDDDDDDDDDDDDSK",
            "KLDNNDDDDDDDDDSK",
            "KLDDNNDDDDDDDDSK",
            "KLDDDNNDDDDDDDSK",
            "KLDDNNDDDDDDDDVK",
            "KLDNNDDNNNNDDDVK",
            ".KVDDDDDDDDDDVK.",
            ".KVDDDDDDDDDDVK.",
            "..KVVDDDDDDVVK..",
            "...KKVVVVVVKK...",
            ".....KKKKKK.....",
        };
    }
}
