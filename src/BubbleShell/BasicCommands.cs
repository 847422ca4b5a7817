/*
 * Registers the shell's own commands (help, clear, echo, history, alias, unalias, bind, unbind,
 * binds, exec) on a Shell, each as a Command with its name, group, usage text, a Run handler and
 * sometimes a Complete handler for tab completion. Every Run handler here does its work at once
 * through Print, Hint and Warn and returns a null IEnumerator. The handlers read and change state
 * the Shell owns: History, Aliases, Binds and Folder. Help uses GroupOrder to order its listing,
 * and Bind reports through the optional KeyWarning hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BubbleShell;

/// help, history, clear, echo, alias, bind, exec.
internal static class BasicCommands
{
    /// <summary>
    /// Every command registered here goes under this group, which is also first in GroupOrder, so
    /// help lists it first.
    /// </summary>
    public const string Group = "Shell";

    /// Given a key just bound, returns a warning to show, or null.
    public static Func<string, string> KeyWarning;

    /// <summary>
    /// Must run on a Shell before its commands can be found. In each Complete lambda, i is the
    /// index of the word being completed, and returning null offers nothing for that word.
    /// </summary>
    public static void Register(Shell shell)
    {
        // Only the first argument completes, and the candidates are every registered command name.
        shell.Register(new Command
        {
            Name = "help", Aliases = new[] { "?" }, Group = Group,
            Usage = "help [command]",
            Help = "Lists every command, or tells you about one.",
            Run = Help,
            Complete = (s, a, i) => i != 0 ? null : s.Commands.Select(c => c.Name),
        });
        shell.Register(new Command
        {
            Name = "clear", Aliases = new[] { "cls" }, Group = Group,
            Usage = "clear",
            Help = "Wipes the console clean. (Ctrl+L does it too.)",
            Run = (s, a) => { s.Clear(); return null; },
        });
        shell.Register(new Command
        {
            Name = "echo", Group = Group,
            Usage = "echo <text>",
            Help = "Prints the text. Handy in aliases and autoexec.",
            Run = (s, a) => { s.Print(a.Rest()); return null; },
        });
        shell.Register(new Command
        {
            Name = "history", Group = Group,
            Usage = "history [how many]",
            Help = "Shows the lines you typed last (20 unless you say). ↑ and ↓ go through them too.",
            Run = History,
        });
        shell.Register(new Command
        {
            Name = "alias", Group = Group,
            Usage = "alias [name] [\"commands\"]",
            Help = "Makes a new command out of others: alias hi \"emote 1; say hello!\". " +
                "Words typed after an alias go on the end (alias e \"emote\", then e 3). " +
                "Just alias lists them; alias name shows one.",
            Run = Alias,
            Complete = (s, a, i) => i == 0 ? s.Aliases.Keys : null,
        });
        shell.Register(new Command
        {
            Name = "unalias", Group = Group,
            Usage = "unalias <name>",
            Help = "Forgets an alias.",
            Run = (s, a) =>
            {
                // With no argument nothing changes. RemoveAlias's result picks between the success
                // message and the "no alias" warning.
                if (a.Count == 0) s.Warn("Which alias? Usage: unalias <name>");
                else if (s.RemoveAlias(a[0])) s.Print("Forgot alias " + a[0] + ".");
                else s.Warn("There's no alias called " + a[0] + ".");
                return null;
            },
            Complete = (s, a, i) => i == 0 ? s.Aliases.Keys : null,
        });
        shell.Register(new Command
        {
            Name = "bind", Group = Group,
            Usage = "bind [key] [\"commands\"]",
            Help = "Runs commands when you press a key in the game (not while typing): " +
                "bind g \"emote 3\". Just bind lists them; bind key shows one. Keys go by " +
                "Unity's names: g, keypad1, f6, leftbracket...",
            Run = Bind,
            Complete = (s, a, i) => i == 0 ? s.Binds.Keys : null,
        });
        shell.Register(new Command
        {
            Name = "unbind", Group = Group,
            Usage = "unbind <key>",
            Help = "Takes a key's commands off it.",
            Run = (s, a) =>
            {
                // If KeyName can't resolve the word, the raw word is used instead, so a bind
                // stored under that exact text can still be removed.
                string key = a.Count > 0 ? (s.KeyName(a[0]) ?? a[0]) : null;
                if (key == null) s.Warn("Which key? Usage: unbind <key>");
                else if (s.RemoveBind(key)) s.Print(key + " does nothing now.");
                else s.Warn(key + " isn't bound.");
                return null;
            },
            Complete = (s, a, i) => i == 0 ? s.Binds.Keys : null,
        });
        shell.Register(new Command
        {
            Name = "binds", Group = Group,
            Usage = "binds",
            Help = "Lists your binds.",
            Run = (s, a) => { ListBinds(s); return null; },
        });
        // Completion offers the .cfg file names found by Files, without their extension.
        shell.Register(new Command
        {
            Name = "exec", Group = Group,
            Usage = "exec <file>",
            Help = "Runs every line of a file in BepInEx/config/BubbleShell (exec party runs party.cfg).",
            Run = Exec,
            Complete = (s, a, i) => i == 0 ? Files(s) : null,
        });
    }

    /// <summary>
    /// With an argument, real commands are checked before aliases. Without one, commands are
    /// printed group by group, then the user's aliases, then a hint.
    /// </summary>
    private static IEnumerator Help(Shell shell, Args args)
    {
        if (args.Count > 0)
        {
            Command c = shell.Find(args[0]);
            if (c != null)
            {
                shell.Print(c.Usage);
                shell.Hint("  " + c.Help);
                if (c.Aliases.Length > 0) shell.Hint("  Also: " + string.Join(", ", c.Aliases));
            }
            else if (shell.Aliases.TryGetValue(args[0], out string stored))
                shell.Print(args[0] + " is your alias for: " + stored);
            else shell.Warn("No command called " + args[0] + ".");
            return null;
        }
        // GroupOrder comes first and Distinct keeps the first occurrence, so known groups print in
        // that fixed order. Any other group follows in the order its first command was registered.
        foreach (string group in GroupOrder.Concat(shell.Commands.Select(c => c.Group)).Distinct())
        {
            List<Command> cmds = shell.Commands.Where(c => c.Group == group).ToList();
            // Groups listed in GroupOrder that have no registered commands are skipped instead of
            // printing an empty heading.
            if (cmds.Count == 0) continue;
            shell.PrintRich(Shell.Colored(Shell.BrightColor, Shell.Escape(group)));
            shell.Print("  " + string.Join("  ", cmds.Select(c => c.Name)));
        }
        if (shell.Aliases.Count > 0)
        {
            shell.PrintRich(Shell.Colored(Shell.BrightColor, "Your aliases"));
            shell.Print("  " + string.Join("  ", shell.Aliases.Keys));
        }
        shell.Hint("help <command> tells you more. Tab finishes words, ↑ ↓ go through what you typed, Ctrl+C stops things.");
        return null;
    }

    private static IEnumerator History(Shell shell, Args args)
    {
        int lines = 20;
        // TryParse overwrites lines even on failure, but that path warns and returns, so "history
        // x" and "history 0" both show usage instead of listing anything.
        if (args.Count > 0 && (!int.TryParse(args[0], out lines) || lines < 1))
        { shell.Warn("Usage: history [how many]"); return null; }
        List<string> all = shell.History;
        // The newest entry is left out when it starts with "history" (ignoring case and leading
        // spaces), so the list ends before it.
        int last = all.Count > 0 && all[all.Count - 1].TrimStart()
            .StartsWith("history", StringComparison.OrdinalIgnoreCase)
            ? all.Count - 1 : all.Count;
        // Example: 30 entries whose last is "history 5" gives last = 29 and first = 24, which
        // prints entries 25 through 29.
        int first = Math.Max(0, last - lines);
        if (first >= last) shell.Hint("Nothing typed yet.");
        for (int i = first; i < last; i++)
            shell.Print(string.Format("{0,4}  {1}", i + 1, all[i]));
        return null;
    }

    /// <summary>
    /// Behaviour depends on the argument count: none lists all aliases, one shows a single alias,
    /// and two or more define one.
    /// </summary>
    private static IEnumerator Alias(Shell shell, Args args)
    {
        if (args.Count == 0)
        {
            if (shell.Aliases.Count == 0) shell.Hint("No aliases yet. Try: alias hi \"emote 1; say hello!\"");
            foreach (KeyValuePair<string, string> pair in shell.Aliases)
                shell.Print(pair.Key + " = " + pair.Value);
            return null;
        }
        string name = args[0];
        if (args.Count == 1)
        {
            if (shell.Aliases.TryGetValue(name, out string value)) shell.Print(name + " = " + value);
            else shell.Warn("There's no alias called " + name + ".");
            return null;
        }
        // A name that Find already resolves to a command is refused, so an alias never hides a
        // command.
        if (shell.Find(name) != null) { shell.Warn(name + " is already a command, so it can't be an alias too."); return null; }
        // Spaces, quotes and semicolons are the characters that split words and commands in alias
        // text (as in the usage example), so a name containing them couldn't be typed as one word.
        if (name.Any(c => char.IsWhiteSpace(c) || c == ';' || c == '"'))
        { shell.Warn("An alias's name can't have spaces, quotes or semicolons in it."); return null; }
        // Everything from the second argument on becomes the alias text, so alias e "emote" stores
        // emote.
        string commands = args.Line(1);
        shell.SetAlias(name, commands);
        shell.Print(name + " = " + commands);
        return null;
    }

    /// <summary>
    /// The key name is checked before anything is looked up or stored. An unknown name is rejected,
    /// and binds are kept under KeyName's normalized form.
    /// </summary>
    private static IEnumerator Bind(Shell shell, Args args)
    {
        if (args.Count == 0) { ListBinds(shell); return null; }
        string key = shell.KeyName(args[0]);
        if (key == null)
        { shell.Warn("There's no key called " + args[0] + ". Keys go by Unity's names: a, g, keypad1, f6, alpha1 (the 1 above the letters)..."); return null; }
        if (args.Count == 1)
        {
            if (shell.Binds.TryGetValue(key, out string value)) shell.Print(key + " = " + value);
            else shell.Hint(key + " isn't bound.");
            return null;
        }
        string commands = args.Line(1);
        shell.SetBind(key, commands);
        shell.Print(key + " = " + commands);
        // With no KeyWarning hook assigned, the null-conditional call gives null and nothing is
        // warned.
        string warning = KeyWarning?.Invoke(key);
        if (warning != null) shell.Warn(warning);
        return null;
    }

    private static void ListBinds(Shell shell)
    {
        if (shell.Binds.Count == 0) shell.Hint("No binds yet. Try: bind g \"emote 3\"");
        foreach (KeyValuePair<string, string> pair in shell.Binds) shell.Print(pair.Key + " = " + pair.Value);
    }

    /// <summary>
    /// FindFile turns the argument into a path or returns null. The whole file text goes to RunText
    /// in one call.
    /// </summary>
    private static IEnumerator Exec(Shell shell, Args args)
    {
        if (args.Count == 0) { shell.Warn("Which file? Usage: exec <file>"); return null; }
        string path = shell.FindFile(args[0]);
        if (path == null) { shell.Warn("There's no " + args[0] + " in BepInEx/config/BubbleShell."); return null; }
        shell.Hint("Running " + Path.GetFileName(path) + "...");
        shell.RunText(File.ReadAllText(path), false);
        return null;
    }

    /// <summary>
    /// Feeds exec's completion with the .cfg names in the shell's folder. A missing folder or any
    /// file-system exception gives an empty list, so completion never throws.
    /// </summary>
    private static IEnumerable<string> Files(Shell shell)
    {
        try
        {
            return Directory.Exists(shell.Folder)
                ? Directory.GetFiles(shell.Folder, "*.cfg").Select(Path.GetFileNameWithoutExtension)
                : Enumerable.Empty<string>();
        }
        catch (Exception) { return Enumerable.Empty<string>(); }
    }

    /// <summary>
    /// The order in which help lists known groups. Groups not named here are listed after these.
    /// </summary>
    public static readonly string[] GroupOrder = { "Shell", "You", "Mods", "Info", "Laughs", "Looks" };
}
