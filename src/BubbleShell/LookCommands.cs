/*
 * Adds two Looks commands that scale heads and your body on your own screen by writing
 * Looks.HeadSize and Looks.BodySize. Both share Toggle, which receives the field by ref with an on
 * value and an allowed range. A size of 1 means the effect is off.
 */
using System.Collections;
using System.Globalization;

namespace BubbleShell
{
    internal static class LookCommands
    {
        public const string Group = "Looks";

        public static void Register(Shell shell)
        {
            shell.Register(new Command { Name = "bighead", Group = Group, Usage = "bighead [on|off|size]",
                Help = "Big heads on everyone, on your screen only. A size from 1.2 to 3 picks how big (on = 2).",
                Run = (s, a) => Toggle(s, a, ref Looks.HeadSize, 2f, 1.2f, 3f, "Big heads on! Only you see them.", "Heads back to normal."),
                Complete = (s, a, i) => i == 0 ? new[] { "on", "off" } : null });
            shell.Register(new Command { Name = "tiny", Group = Group, Usage = "tiny [on|off|size]",
                Help = "Makes you small, on your screen only. A size from 0.2 to 0.9 picks how small (on = 0.5).",
                Run = (s, a) => Toggle(s, a, ref Looks.BodySize, 0.5f, 0.2f, 0.9f, "You're tiny! Only you see it.", "Back to your usual size."),
                Complete = (s, a, i) => i == 0 ? new[] { "on", "off" } : null });
        }

        /// <summary>
        /// Writes the new size straight into the Looks field passed by ref, then reports on or off
        /// based on the result.
        /// </summary>
        private static IEnumerator Toggle(Shell shell, Args args, ref float size, float on, float min, float max, string onText, string offText)
        {
            // Whether the effect is on is read from the size, not stored apart. Any size not
            // approximately 1 counts as on, so no argument switches between 1 and the on value.
            bool now = !UnityEngine.Mathf.Approximately(size, 1f);

            if (args.Count == 0)
            {
                size = now ? 1f : on;
            }
            else if (args.Is(0, "on", "1", "true", "yes"))
            {
                size = on;
            }
            else if (args.Is(0, "off", "0", "false", "no"))
            {
                size = 1f;
            }
            else if (float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float chosen) && chosen >= min && chosen <= max)
            {
                // The number must parse in the invariant culture and lie within min and max
                // inclusive. bighead 2.5 sets 2.5, while bighead 4 or bighead 2,5 gets the
                // warning.
                size = chosen;
            }
            else
            {
                shell.Warn($"Use on, off, or a size from {min} to {max}."); return null;
            }

            // The message follows the resulting size, so "off" or "0" prints offText and any
            // accepted size prints onText.
            shell.Print(UnityEngine.Mathf.Approximately(size, 1f) ? offText : onText, LineKind.Normal);
            return null;
        }
    }
}
