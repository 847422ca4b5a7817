/*
 * Builds shells directly, without a host run, to pin down the parsing, alias, completion, history,
 * file, dice, name-markup and linking rules that the console commands rely on. Shells are filled
 * by registering the basic and fun commands, and output is checked through the markup-free form of
 * each line. The link tests write into the shared table that other mods use, then sync it into a
 * shell.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BubbleShell;
using OnTogetherMods.Shared;
using Xunit;

namespace BubbleShell.Tests;

/// The rules the jobs rest on, tried on the plug-in's own classes.
public class RuleTests
{
    /// <summary>
    /// Registers the basic and fun command sets, so lookups, completion and suggestions see real
    /// commands.
    /// </summary>
    private static Shell NewShell()
    {
        var shell = new Shell();
        BasicCommands.Register(shell);
        FunCommands.Register(shell);
        return shell;
    }

    /// <summary>
    /// Removes the markup from each output line so the checks compare plain text.
    /// </summary>
    private static string[] Plain(Shell shell) => shell.Lines.Select(Host.HostExample.Plain).ToArray();

    [Fact]
    public void Words_split_on_white_space_and_quotes_keep_a_word_whole()
    {
        // A run of two spaces splits only once, a quoted span keeps its space, a backslash before
        // a quote keeps the quote inside the word, and "" yields one empty word.
        Assert.Equal(new[] { "say", "hello world", "a\"b", "" }, Shell.Tokenize("say  \"hello world\" \"a\\\"b\" \"\""));
        // A quote opens anywhere in a word, and an unclosed one takes the rest.
        Assert.Equal(new[] { "ab c", "open end" }, Shell.Tokenize("a\"b c\" \"open end"));
        // Semicolons inside quotes don't split. The empty statements from ";;" and the trailing
        // ";" drop out, and the space after a split stays on the next statement.
        Assert.Equal(new[] { "echo \"a;b\"", " help" }, Shell.SplitStatements("echo \"a;b\"; help;;"));
        // Quote followed by Tokenize gives back the same single word, whether it holds spaces,
        // quotes, backslashes, semicolons or nothing.
        foreach (var word in new[] { "plain", "two words", "a \"b\"", "back\\slash", "semi;colon", "" })
            Assert.Equal(new[] { word }, Shell.Tokenize(Shell.Quote(word)));
        // A word that needs no quoting is left bare.
        Assert.Equal("plain", Shell.Quote("plain"));
    }

    [Fact]
    public void Aliases_pass_words_to_their_last_statement_and_stop_when_they_run_themselves()
    {
        var shell = NewShell();
        // Words after the alias name go to its last statement only. So greet "big  world" runs
        // echo hi, then echo with "big  world" as one word that keeps both spaces.
        shell.SetAlias("greet", "echo hi; echo");
        shell.Run("greet \"big  world\"");
        Assert.Equal(new[] { "hi", "big  world" }, Plain(shell));
        shell.SetAlias("loop", "echo x; loop");
        // The alias keeps calling itself; x is printed 16 times before the shell stops it with a
        // warning.
        shell.Run("loop");
        Assert.Equal(16, Plain(shell).Count(l => l == "x"));
        Assert.Contains("Alias loop runs itself over and over, so it was stopped.", Plain(shell));
        // An unknown name gets the closest command offered as a suggestion.
        shell.Run("hepl");
        Assert.Equal("No command called hepl. Did you mean help?", Plain(shell).Last());
    }

    [Fact]
    public void Completion_finishes_one_match_fills_the_common_part_and_lists_the_rest()
    {
        var shell = NewShell();
        // A single match is finished with a trailing space and leaves no options.
        Assert.Equal("history ", shell.Complete("hi", out var none));
        Assert.Empty(none);
        // unalias and unbind share "un", so that part is filled in and both are listed.
        Assert.Equal("un", shell.Complete("u", out var options));
        Assert.Equal(new[] { "unalias", "unbind" }, options);
        // The word being typed may be quoted, and only the last statement is completed.
        Assert.Equal("echo x; help echo ", shell.Complete("echo x; help \"ec", out _));
        // A command's own candidates: help offers command names, exec nothing outside its folder.
        Assert.Equal("help fortune ", shell.Complete("help fo", out _));
        // flip offers no candidates, so the line comes back as typed.
        Assert.Equal("flip x", shell.Complete("flip x", out _));
    }

    [Fact]
    public void History_skips_blanks_and_repeats_and_keeps_the_newest_500()
    {
        var shell = new Shell();
        // Blank lines and an entry equal to the one before are skipped, but a repeat further back
        // is kept.
        foreach (var line in new[] { "a", "a", " ", "b", "a" }) shell.AddHistory(line);
        Assert.Equal(new[] { "a", "b", "a" }, shell.History);
        // 3 + 600 = 603 entries, so the oldest 103 are dropped: a, b, a and n0 to n99. That leaves
        // n100 first.
        for (var i = 0; i < 600; i++) shell.AddHistory("n" + i);
        Assert.Equal(500, shell.History.Count);
        Assert.Equal("n100", shell.History[0]);
    }

    [Fact]
    public void Files_are_found_by_name_only_and_written_whole()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var shell = new Shell { Folder = folder };
        // Writing twice leaves the second text and no .tmp file behind.
        Shell.WriteAtomically(Path.Combine(folder, "party.cfg"), "one");
        Shell.WriteAtomically(Path.Combine(folder, "party.cfg"), "two");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "party.cfg")));
        Assert.False(File.Exists(Path.Combine(folder, "party.cfg.tmp")));
        // A bare name finds a file with any extension in the folder.
        Assert.Equal(Path.Combine(folder, "party.cfg"), shell.FindFile("party"));
        Assert.Equal(Path.Combine(folder, "notes.txt"), shell.FindFile("notes"));
        // Names with a path part are refused, and so is a name that matches nothing.
        Assert.Null(shell.FindFile("../party"));
        Assert.Null(shell.FindFile("sub/party"));
        Assert.Null(shell.FindFile("nothing"));
    }

    [Fact]
    public void Roll_reads_counts_sides_and_bonuses()
    {
        var shell = NewShell();
        // Five rolls in one line. A lone number means one die with that many sides, and a missing
        // count also means one die.
        shell.Run("roll 3d8+2; roll 20; roll d4-1; roll 0d6; roll 2x");
        var lines = Plain(shell);
        var three = Regex.Match(lines[0], @"^3d8\+2: (\d) \+ (\d) \+ (\d) \+ 2 = (\d+)$");
        Assert.True(three.Success, lines[0]);
        // The total must equal the three faces plus the bonus of 2.
        Assert.Equal(Enumerable.Range(1, 3).Sum(g => int.Parse(three.Groups[g].Value)) + 2, int.Parse(three.Groups[4].Value));
        Assert.Matches(@"^1d20: ([1-9]|1\d|20)$", lines[1]);
        Assert.Matches(@"^1d4-1: [1-4] - 1 = [0-3]$", lines[2]);
        // 0d6 falls outside the count range and gets the limits message.
        Assert.Equal("1 to 100 dice, with 2 to 1000 sides each.", lines[3]);
        Assert.StartsWith("Usage: roll [dice]", lines[4]);
    }

    [Fact]
    public void Names_get_their_open_tags_closed()
    {
        // Open tags are closed in reverse order.
        Assert.Equal("<b><i>x</i></b>", PlayerNames.ForText("<b><i>x"));
        // A colour tag opened in the short <#...> form is closed with </color>.
        Assert.Equal("<#ff0000>a</color>", PlayerNames.ForText("<#ff0000>a"));
        // Inside noparse tags are text, a closer with nothing open does nothing, unknown tags stay.
        Assert.Equal("<noparse><b>x</noparse>", PlayerNames.ForText("<noparse><b>x</noparse>"));
        Assert.Equal("x</b><foo>", PlayerNames.ForText("x</b><foo>"));
        // The tags are removed and the plain text, symbols included, stays.
        Assert.Equal("Mira ✿", PlayerNames.WithoutTags("<color=#FF88AA>Mira</color> <b>✿"));
    }

    [Fact]
    public void Linked_commands_join_the_shell_from_the_shared_table()
    {
        // Gives the plug-in's static log a source before Sync is called.
        Plugin.Log = new BepInEx.Logging.ManualLogSource("test");
        var shell = NewShell();
        // A line's prefix sets its colour: ! gives the warn colour and ~ the dim colour, and the
        // prefix itself is removed. The second delegate supplies the completion candidates.
        ShellLink.Add("Shout", "Loud Mod", "shout <text>", "Shouts.", words => string.Join(" ", words).ToUpperInvariant() + "\n! loud\n~ hush",
            (words, index) => new[] { "hello", "help" });
        // An entry too short to describe a command is skipped by Sync.
        ShellLink.Table()["broken"] = new object[] { "Broken Mod", "broken" };
        // A linked command whose name clashes with a shell command doesn't replace it.
        ShellLink.Add("echo", "Other Mod", "echo", "Clashes.", words => "never");
        LinkedCommands.Sync(shell);
        Assert.Equal("Loud Mod", shell.Find("shout").Group);
        Assert.Null(shell.Find("broken"));
        Assert.Equal("Shell", shell.Find("echo").Group);
        shell.Run("shout \"a b\" c");
        Assert.Equal(new[] { "A B C", "loud", "hush" }, Plain(shell));
        // The colour code is the seven characters that follow the first seven of each line.
        Assert.Equal(new[] { Shell.TextColor, Shell.WarnColor, Shell.DimColor }, shell.Lines.Select(l => l.Substring(7, 7)));
        // Both candidates start with "hel", so that part is filled in and both are listed.
        Assert.Equal("shout hel", shell.Complete("shout h", out var options));
        Assert.Equal(new[] { "hello", "help" }, options);
    }

    [Fact]
    public void Shell_link_counts_hand_backs_and_typing_frames()
    {
        // The counter is static and shared, so the check is made against its value beforehand.
        var before = ShellLink.HandBackCount;
        ShellLink.HandBackKeys();
        ShellLink.HandBackKeys();
        Assert.Equal(before + 2, ShellLink.HandBackCount);
        // The typing mark holds through the next frame and clears on the one after.
        ShellLink.MarkConsoleTyping();
        Assert.True(ShellLink.ConsoleTyping);
        UnityEngine.EngineLoop.Frame(0.02f);
        Assert.True(ShellLink.ConsoleTyping);
        UnityEngine.EngineLoop.Frame(0.02f);
        Assert.False(ShellLink.ConsoleTyping);
    }
}
