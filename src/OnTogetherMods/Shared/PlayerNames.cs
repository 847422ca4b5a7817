using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace OnTogetherMods.Shared;

/// Messages and emotes live in TextMeshPro, and a name is markup, so writing one out
/// could bring in line breaks, underlines or a <noparse> switching the rest of the
/// block off.
internal static class PlayerNames
{
    public static string Of(PlayerController player)
    {
        string presented = player != null && player.PlayerNameText != null
            ? player.PlayerNameText.text
            : null;
        // Returns null for a missing player, a missing label or a blank name.
        return string.IsNullOrWhiteSpace(presented) ? null : ForText(presented.Trim());
    }

    /// ‹ is U+2039.
    public static string Plain(string name) => name.Replace("<", "‹");

    /// <summary>
    /// Removes anything shaped like a tag, known to TMP or not, and keeps the text between tags.
    /// </summary>
    public static string WithoutTags(string name) => Tag.Replace(name, "");

    /// The opening tags still unclosed at the end of this text, closed again,
    /// so a name embedded in a larger block lays out on its own. Without it,
    /// a name with an unclosed <color=red> would colour the rest of the message.
    public static string ForText(string name)
    {
        var open = new List<string>();
        bool noparse = false;
        foreach (Match m in Tag.Matches(name))
        {
            // <#ff0000> is TMP shorthand for a colour, so it is tracked and closed as </color>.
            string kind = m.Groups[2].Value == "#" ? "color" : m.Groups[2].Value.ToLowerInvariant();
            if (!Closable.Contains(kind)) continue;
            bool close = m.Groups[1].Value == "/";
            // Inside <noparse> the only tag TMP still reads is its closer.
            if (noparse && !(close && kind == "noparse")) continue;
            if (close)
            {
                // A closer cancels the latest open tag of its kind. A closer with nothing open is
                // ignored.
                int last = open.LastIndexOf(kind);
                if (last >= 0) open.RemoveAt(last);
            }
            else open.Add(kind);
            // noparse stays on while any noparse is still open, so nested ones need a closer each.
            noparse = open.Contains("noparse");
        }
        var closing = new StringBuilder(name);
        // Tags close in reverse order, so "<b><i>x" becomes "<b><i>x</i></b>".
        for (int i = open.Count - 1; i >= 0; i--) closing.Append("</").Append(open[i]).Append('>');
        return closing.ToString();
    }

    /// The TMP font of the players' name tags, so a mod's own labels can match.
    /// Looked up at most once a second; null until a player is found.
    public static TMP_FontAsset NameTagFont()
    {
        if (_font == null && Time.unscaledTime >= _nextFontLookup)
        {
            // The next lookup time is set before the search, so a failed FindAnyObjectByType is
            // not repeated every frame.
            _nextFontLookup = Time.unscaledTime + 1f;
            PlayerController player = Object.FindAnyObjectByType<PlayerController>();
            if (player != null && player.PlayerNameText != null) _font = player.PlayerNameText.font;
        }
        return _font;
    }

    private static TMP_FontAsset _font;
    private static float _nextFontLookup;

    /// The tags TMP treats as a pair, so one that is still open when a name ends
    /// can be closed (see ForText).
    private static readonly HashSet<string> Closable = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "color", "b", "i", "u", "s", "size", "font", "font-weight", "material", "mark",
        "gradient", "cspace", "mspace", "voffset", "alpha", "indent", "line-height",
        "line-indent", "align", "rotate", "lowercase", "uppercase", "allcaps", "smallcaps",
        "sup", "sub", "width", "margin", "nobr", "link", "style", "noparse",
    };

    /// <summary>
    /// Group 1 is the slash of a closer. Group 2 is the tag name, or '#' for a colour shorthand.
    /// </summary>
    private static readonly Regex Tag = new(@"<(/?)(#|[A-Za-z][\w-]*)[^<>]*>");
}
