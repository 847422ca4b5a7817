using System;
using System.Collections;
using OnTogetherMods.Shared;

namespace BubbleShell
{
    /// <summary>
    /// Puts the other Dorsavio Scripts' commands in the shell too. They register themselves in
    /// ShellLink (no direct calls, so no file copies and no load-order problems), and every so
    /// often we look for new ones.
    /// </summary>
    internal static class LinkedCommands
    {
        /// <summary>
        /// Starts at -1 so the first Sync always runs, even when the table is empty.
        /// </summary>
        private static int _seen = -1;

        public static void Sync(Shell shell)
        {
            var table = ShellLink.Table();
            // Only the count is compared. If one command is removed and another added, the count
            // is unchanged and the new one isn't picked up.
            if (table.Count == _seen) return;
            _seen = table.Count;

            foreach (DictionaryEntry entry in table)
            {
                // The entry layout is ShellLink's: mod (the group), usage, help, run, complete.
                // Entries that are too short or have no run function are skipped without a
                // message.
                if (!(entry.Key is string name) || !(entry.Value is object[] fields) || fields.Length < ShellLink.Size) continue;
                if (!(fields[ShellLink.RunIndex] is Func<string[], string> run)) continue;

                var existing = shell.Find(name);
                if (existing != null)
                {
                    // If the existing command has the same group, it is taken to be this entry
                    // from an earlier pass and skipped quietly.
                    if (existing.Group != (fields[ShellLink.ModIndex] as string))
                        Plugin.Log.LogWarning($"{fields[ShellLink.ModIndex]} adds a command called {name}, but Bubble Shell has one already, so it's left out.");
                    continue;
                }

                var complete = fields[ShellLink.CompleteIndex] as Func<string[], int, string[]>;
                shell.Register(new Command
                {
                    Name = name,
                    Group = fields[ShellLink.ModIndex] as string ?? "Mods",
                    Usage = fields[ShellLink.UsageIndex] as string ?? name,
                    Help = fields[ShellLink.HelpIndex] as string ?? "",
                    Run = (s, a) => { Show(s, run(Words(a))); return null; },
                    Complete = complete == null ? null : (s, a, i) => complete(Words(a), i),
                });
            }
        }

        /// <summary>
        /// Copies the words into a plain array, because linked commands only see a string[].
        /// </summary>
        private static string[] Words(Args args)
        {
            var words = new string[args.Count];
            for (int i = 0; i < words.Length; i++) words[i] = args[i];
            return words;
        }

        // A leading "! " is a warning, "~ " is a hint; anything else is a plain line.
        private static void Show(Shell shell, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Carriage returns are removed first, so CRLF text splits into clean lines.
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                if (line.StartsWith("! ", StringComparison.Ordinal)) shell.Warn(line.Substring(2));
                else if (line.StartsWith("~ ", StringComparison.Ordinal)) shell.Hint(line.Substring(2));
                else shell.Print(line, LineKind.Normal);
            }
        }
    }
}
