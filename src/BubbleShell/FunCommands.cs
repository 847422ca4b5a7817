/*
 * Registers the joke commands in the "Laughs" group. Most print a random pick from one of the
 * static string arrays, using a single shared System.Random. roll parses a dice spec with a regex
 * and prints each die and the total. hack and train are coroutines that yield float values between
 * steps. They record NextLineNumber before printing and then call SetLine on those lines, so their
 * progress bars and moving train redraw in place instead of adding new lines.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BubbleShell;

/// The silly ones: fortune, roll, flip, 8ball, duck, sudo, hack, train.
internal static class FunCommands
{
    public const string Group = "Laughs";
    /// <summary>
    /// One System.Random shared by every command here, not UnityEngine.Random.
    /// </summary>
    private static readonly System.Random Dice = new();

    public static void Register(Shell shell)
    {
        shell.Register(new Command
        {
            Name = "fortune", Group = Group,
            Usage = "fortune",
            Help = "A little fortune for your day.",
            Run = (s, a) => { s.Print(Fortunes[Dice.Next(Fortunes.Length)]); return null; },
        });
        shell.Register(new Command
        {
            Name = "roll", Group = Group,
            Usage = "roll [dice]",
            Help = "Rolls dice: roll, roll 20, roll 2d6, roll 3d8+2.",
            Run = Roll,
        });
        shell.Register(new Command
        {
            Name = "flip", Group = Group,
            Usage = "flip",
            Help = "Flips a coin.",
            Run = (s, a) =>
            {
                // Next(201) returns 0 to 200. Only 200 lands on the edge, a 1-in-201 chance. Of
                // the other 200 values, 100 are even (heads) and 100 are odd (tails).
                int r = Dice.Next(201);
                s.Print(r == 200 ? "It landed on its edge. Spooky." : r % 2 == 0 ? "Heads!" : "Tails!");
                return null;
            },
        });
        shell.Register(new Command
        {
            Name = "8ball", Group = Group,
            Usage = "8ball <question>",
            Help = "Asks the magic bubble a yes-or-no question.",
            Run = (s, a) =>
            {
                if (a.Count == 0) s.Hint("Ask it something: 8ball will the build pass?");
                else s.Print(Answers[Dice.Next(Answers.Length)]);
                return null;
            },
        });
        shell.Register(new Command
        {
            Name = "duck", Group = Group,
            Usage = "duck [your bug]",
            Help = "Rubber duck debugging: explain your bug to the duck. It listens.",
            Run = (s, a) =>
            {
                // The duck art always prints. The random reply is chosen only when some words were
                // given, and what they say is never read.
                foreach (string l in Duck) s.Print(l);
                s.Print(a.Count == 0
                    ? "quack. (tell me your bug: duck it crashes when I click twice)"
                    : DuckReplies[Dice.Next(DuckReplies.Length)]);
                return null;
            },
        });
        shell.Register(new Command
        {
            Name = "sudo", Group = Group,
            Usage = "sudo <anything>",
            Help = "Does anything you say. Probably.",
            Run = (s, a) =>
            {
                // The arguments are ignored and the same line always prints.
                s.Print("Nice try. This incident will be reported to the duck.");
                return null;
            },
        });
        // Unlike the other commands, Run returns a live coroutine here. The target is the rest of
        // the line, or "the mainframe" when none is given.
        shell.Register(new Command
        {
            Name = "hack", Group = Group,
            Usage = "hack [target]",
            Help = "Hacks the mainframe. (It doesn't. Nothing is hacked, sent or changed.)",
            Run = (s, a) => Hack(s, a.Count > 0 ? a.Rest() : "the mainframe"),
        });
        // Run hands back the train animation coroutine.
        shell.Register(new Command
        {
            Name = "train", Aliases = new[] { "sl" }, Group = Group,
            Usage = "train",
            Help = "Choo choo. Ctrl+C if you're in a hurry.",
            Run = (s, a) => RunTrain(s),
        });
    }

    private static IEnumerator Roll(Shell shell, Args args)
    {
        // With no argument the spec is "1d6". Spaces are removed and the text is lowercased, so
        // "3D8 + 2" becomes "3d8+2".
        string spec = (args.Count > 0 ? args.Rest() : "1d6").Replace(" ", "").ToLowerInvariant();
        // Groups are an optional count, an optional d, the sides, and an optional signed bonus.
        // Without a d, the greedy \d* takes all but the last digit: "20" gives group 1 = "2" and
        // group 2 = "0".
        Match m = Regex.Match(spec, @"^(\d*)d?(\d+)([+-]\d+)?$");
        if (!m.Success) { shell.Warn("Usage: roll [dice], like roll 20, roll 2d6 or roll 3d8+2"); return null; }
        bool withD = spec.Contains("d");
        // With a d and no count ("d6"), one die is rolled.
        int count = withD && m.Groups[1].Value.Length > 0 ? int.Parse(m.Groups[1].Value) : 1;
        // A plain number like "20" is one die, even though group 1 matched digits.
        if (!withD && m.Groups[1].Value.Length > 0) count = 1;
        // Without a d, the two groups are rejoined into the number of sides: "2" + "0" makes 20.
        int sides = withD ? int.Parse(m.Groups[2].Value) : int.Parse(m.Groups[1].Value + m.Groups[2].Value);
        int bonus = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        // Out-of-range specs such as "0d6", "101d6" or "1d1" are refused before anything is
        // rolled.
        if (count < 1 || count > 100 || sides < 2 || sides > 1000)
        { shell.Warn("1 to 100 dice, with 2 to 1000 sides each."); return null; }
        var results = new System.Collections.Generic.List<int>();
        // The upper bound of Next is exclusive, so each die gives 1 to sides.
        for (int i = 0; i < count; i++) results.Add(Dice.Next(1, sides + 1));
        int total = results.Sum() + bonus;
        // Example: "2d6-1" rolling 3 and 5 prints "2d6-1: 3 + 5 - 1 = 7". "3d8+2" rolling 4, 7 and
        // 1 prints "3d8+2: 4 + 7 + 1 + 2 = 14".
        string mods = bonus > 0 ? string.Format(" + {0}", bonus) : bonus < 0 ? string.Format(" - {0}", -bonus) : "";
        string label = string.Format("{0}d{1}{2}", count, sides, bonus > 0 ? "+" + bonus : bonus < 0 ? bonus.ToString() : "");
        // A single die with no bonus prints only the total, like "1d20: 13".
        if (count == 1 && bonus == 0) shell.Print(string.Format("{0}: {1}", label, total));
        else shell.Print(string.Format("{0}: {1}{2} = {3}", label, string.Join(" + ", results), mods, total));
        return null;
    }

    /// <summary>
    /// Prints a heading, then six progress bars that fill one step at a time, then the reveal
    /// lines.
    /// </summary>
    private static IEnumerator Hack(Shell shell, string target)
    {
        string[] steps =
        {
            "Connecting to " + target,
            "Bypassing the firewall (it was a sticky note)",
            "Downloading more RAM",
            "Decrypting cat pictures",
            "Reticulating splines",
            "Asking nicely",
        };
        shell.Print("Hacking " + target + "...");
        // The float yielded between steps sets the pacing of the sequence.
        yield return 0.4f;
        foreach (string step in steps)
        {
            // The number is read before Print so that SetLine then targets this step's own bar.
            long line = shell.NextLineNumber;
            shell.Print(Bar(step, 0));
            for (int filled = 1; filled <= 10; filled++)
            {
                // Dice.Next(8) gives 0 to 7, so each of the ten fills waits between 0.04 and 0.11.
                yield return 0.04f + Dice.Next(8) * 0.01f;
                // The line is escaped and wrapped in TextColor, because SetLine is given markup
                // here, the same way PrintRich is.
                shell.SetLine(line, Shell.Colored(Shell.TextColor, Shell.Escape(Bar(step, filled))));
            }
        }
        yield return 0.3f;
        shell.PrintRich(Shell.Colored(Shell.BrightColor, "ACCESS GRANTED"));
        yield return 0.8f;
        shell.Hint("...just kidding. Nothing was hacked. It's a cozy game.");
    }

    /// <summary>
    /// Example: filled = 3 gives "[###.......] step...", and filled = 10 gives "[##########] step -
    /// done".
    /// </summary>
    private static string Bar(string step, int filled) =>
        "[" + new string('#', filled) + new string('.', 10 - filled) + "] " + step + (filled == 10 ? " - done" : "...");

    private static IEnumerator RunTrain(Shell shell)
    {
        // The widest row decides how far left the train must go before it has fully left the
        // screen.
        int width = Train.Max(l => l.Length);
        // Uses at least 20 columns, even when the shell reports fewer.
        int columns = Math.Max(20, shell.Columns);
        long top = shell.NextLineNumber;
        // One entry of Length - 1 newlines leaves Length blank lines starting at top, which
        // SetLine redraws as the train's rows.
        shell.PrintRich(new string('\n', Train.Length - 1));
        // x is the train's left edge. It starts at the right margin and stops once every row has
        // moved past column 0.
        for (int x = columns; x > -width; x--)
        {
            for (int i = 0; i < Train.Length; i++)
                shell.SetLine(top + i, Shell.Colored(Shell.TextColor, Shell.Escape(Place(Train[i], x, columns))));
            yield return 0.035f;
        }
        // Blanks the rows afterwards so no piece of the train is left behind.
        for (int i = 0; i < Train.Length; i++) shell.SetLine(top + i, "");
    }

    /// <summary>
    /// Draws one train row as seen with its left edge at column x. Screen column c shows character
    /// c - x, across columns - 1 positions. Example: x = 3 puts three spaces before the row, and a
    /// negative x cuts off its start. Trailing spaces are trimmed.
    /// </summary>
    private static string Place(string line, int x, int columns)
    {
        var row = new System.Text.StringBuilder();
        for (int c = 0; c < columns - 1; c++)
        {
            int i = c - x;
            row.Append(i >= 0 && i < line.Length ? line[i] : ' ');
        }
        return row.ToString().TrimEnd();
    }

    /// <summary>
    /// fortune prints one of these at random.
    /// </summary>
    private static readonly string[] Fortunes =
    {
        "A clean desk is a sign of a full drawer.",
        "Your next bug will be a missing semicolon. Your next one after that will be two.",
        "It works on my machine. Ship the machine.",
        "Take a break. The code will still be broken when you come back.",
        "Today's focus streak brought to you by: not opening that other tab.",
        "The best time to start was an hour ago. The second best time is after this snack.",
        "There are two hard things: naming things, cache invalidation, and off-by-one errors.",
        "Somewhere, a rubber duck believes in you.",
        "You will find what you are looking for in the last place you look. Obviously.",
        "Drink some water. Your plants did.",
        "A watched progress bar never fills.",
        "Every expert was once a beginner who refused to read the error message.",
        "The bug is not in the line you're staring at. It's one line up.",
        "Small steps still go somewhere.",
        "Your pomodoro is proud of you.",
        "Rest is also productive. Tell your to-do list it said so.",
        "If at first you don't succeed, call it version 0.1.0.",
        "A friend nearby makes the work feel lighter.",
        "Comment your code. Future you is a stranger with your face.",
        "Today is a good day to finally close that one tab.",
        "The fish are biting. The deadlines are too.",
        "You can't spell 'focus' without 'u'.",
        "Have you tried turning it off and on again? No? Try it on yourself: stretch.",
        "Great things are built one tiny commit at a time.",
        "Somebody in this session is quietly rooting for you.",
        "The answer is in the documentation. The documentation is in your other window.",
        "Undo is a superpower. Use it wisely.",
        "Bubbles always float up. So can your mood.",
        "One more level? One more level.",
        "Nothing compiles like a fresh cup of tea.",
    };

    /// <summary>
    /// 8ball answers with one of these at random.
    /// </summary>
    private static readonly string[] Answers =
    {
        "Yes, definitely.", "It is certain.", "Without a doubt.", "The bubbles say yes.",
        "Most likely.", "Signs point to yes.", "Ask again after a snack.",
        "Can't tell right now. The fish are distracting me.", "Better not tell you now.",
        "Concentrate and ask again.", "Don't count on it.", "The bubbles say no.",
        "Very doubtful.", "My sources say nope.", "Only on a Tuesday.",
        "Yes, but write a test first.",
    };

    /// <summary>
    /// duck's reply when words follow the command.
    /// </summary>
    private static readonly string[] DuckReplies =
    {
        "quack. (have you printed what the value really is?)",
        "quack quack. (which line runs right before it breaks?)",
        "quack? (what did you change last?)",
        "quack. (read the error message again, slowly, out loud.)",
        "...quack. (is it maybe a typo?)",
        "QUACK. (you just explained it. did you hear yourself?)",
        "quack. (try the smallest case that still breaks.)",
        "quack quack quack. (take a short walk. it'll still be here.)",
    };

    /// <summary>
    /// Printed line by line before every duck reply.
    /// </summary>
    private static readonly string[] Duck = { "     __", "  __( o)>", "  \\ <_ )", "   `---'" };

    /// <summary>
    /// The rows differ in length, and RunTrain uses the longest one as the train's width.
    /// </summary>
    private static readonly string[] Train =
    {
        "      o  O  o",
        "     _||_______   __________   __________",
        "    |  []  |  ||_|  []  []  |_|  []  []  |",
        "  _/_______|__||_|__________|_|__________|",
        "  `-O--O--O--O-'  `-O------O-'  `-O------O-'",
    };
}
