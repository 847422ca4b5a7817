using System;
using System.Collections;
using System.Linq;
using OnTogetherMods.Shared;

namespace BubbleShell
{
    /// <summary>
    /// open: the other mods' panels, reached through their icons on the icon bar, so any mod with
    /// an icon can be opened from here without knowing about Bubble Shell.
    /// </summary>
    internal static class ModCommands
    {
        public const string Group = "Mods";

        // The id ShellWindow draws the bubble icon under; the console doesn't open itself.
        private const string OwnIcon = "BubbleShell";

        public static void Register(Shell shell)
        {
            shell.Register(new Command { Name = "open", Group = Group, Usage = "open [mod]",
                Help = "Opens another mod's panel, as clicking its icon does, and lets go of the keys so "
                     + "you can type there. Just open lists every mod you can open.",
                Run = Open,
                Complete = (s, a, i) => i == 0 ? Others().Select(icon => icon.Tooltip) : null });
        }

        private static System.Collections.Generic.List<IconBar.Icon> Others() =>
            IconBar.Icons().Where(icon => icon.Id != OwnIcon).ToList();

        private static IEnumerator Open(Shell shell, Args args)
        {
            var icons = Others();
            if (args.Count == 0)
            {
                if (icons.Count == 0) shell.Hint("No other mod has an icon on the bar.");
                foreach (var icon in icons) shell.Print(icon.Key != null ? $"{icon.Tooltip}  ({icon.Key})" : icon.Tooltip);
                return null;
            }

            // The whole name first, then the start of one, case ignored.
            var name = args.Rest();
            var found = icons.FirstOrDefault(icon => string.Equals(icon.Tooltip, name, StringComparison.OrdinalIgnoreCase))
                        ?? icons.FirstOrDefault(icon => icon.Tooltip.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            if (found == null) { shell.Warn($"There's no mod called {name} on the icon bar. open lists them."); return null; }

            IconBar.ClickIcon(found.Id);
            ShellWindow.LetGoOfKeys();
            shell.Print($"Opened {found.Tooltip}.");
            return null;
        }
    }
}
