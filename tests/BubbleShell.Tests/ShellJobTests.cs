/*
 * Runs the plug-in through scripted host sessions and checks the console's own behaviour: loading,
 * opening and closing, line editing, history, completion, scrolling, and the help, alias, bind and
 * exec commands. A step starting with a colon acts on the host, and any other step is a line typed
 * into the console. run[i] is what step i printed, counting from zero. Tests that need files kept
 * across sessions share one root between HostRun.In calls.
 */
using System.IO;
using Xunit;

namespace BubbleShell.Tests;

/// The console itself: starting, opening, typing, history, completion, scrolling and its own commands.
public class ShellJobTests
{
    [Fact]
    public void The_plugin_loads_and_draws_its_icon()
    {
        // With no steps, only the start-up output is checked.
        var run = HostRun.Run();
        Assert.Contains("[Info   :Bubble Shell] Bubble Shell 0.1.0 loaded. Press BackQuote (or click the bubble icon) for the console.", run.Start);
        Assert.Contains("console: hidden", run.Start);
        Assert.Contains("gui: texture BubbleShell at 1878,1038 32x32", run.Start);
    }

    [Fact]
    public void The_console_opens_by_key_and_icon_and_closes_by_Escape_but_not_outside_a_world_or_in_chat()
    {
        // Opens by key and closes by Escape, then opens and closes by clicking the icon at
        // 1894,1050. Next, Enter opens chat and the console key is ignored, and after :leave it is
        // ignored again. The 0.3 s waits let the slide finish.
        var run = HostRun.Run(":key BackQuote", ":wait 0.3", ":key Escape", ":wait 0.3", ":click 1894 1050", ":wait 0.3",
            ":click 1894 1050", ":wait 0.3", ":key Return", ":key BackQuote", ":wait 0.3", ":key Escape", ":leave", ":key BackQuote", ":wait 0.3");
        Assert.Contains("console: 432 of 432 px shown", run[1]);
        Assert.Contains("console: hidden", run[3]);
        Assert.Contains("console: 432 of 432 px shown", run[5]);
        Assert.Contains("console: hidden", run[7]);
        // With the chat box open, the console key doesn't toggle the console.
        Assert.DoesNotContain("console:", run[9] + run[10]);
        Assert.DoesNotContain("console:", run[13] + run[14]);
    }

    [Fact]
    public void Typing_edits_the_line()
    {
        var run = HostRun.Run(":key BackQuote", ":type say hello world", ":key LeftArrow LeftArrow", ":key Ctrl+LeftArrow", ":key Ctrl+RightArrow",
            ":key Home", ":key Delete", ":key End", ":key Backspace", ":paste x\ty", ":key Ctrl+V", ":key Ctrl+C", ":type abc", ":key Ctrl+U",
            "echo hi", ":key Ctrl+L");
        // The bar marks the caret; two left arrows from the end put it before "ld".
        Assert.Contains("input  | o> say hello wor|ld", run[2]);
        // Ctrl+LeftArrow jumps to the start of the current word.
        Assert.Contains("input  | o> say hello |world", run[3]);
        Assert.Contains("input  | o> say hello world|", run[4]);
        Assert.Contains("input  | o> |say hello world", run[5]);
        // Delete at the start removes the s.
        Assert.Contains("input  | o> |ay hello world", run[6]);
        Assert.Contains("input  | o> ay hello worl|", run[8]);
        // The tab in the pasted text becomes a space, so "x\ty" arrives as "x y".
        Assert.Contains("input  | o> ay hello worlx y|", run[10]);
        // Ctrl+C on a non-empty line echoes it with ^C and empties it.
        Assert.Contains("output | o> ay hello worlx y^C", run[11]);
        Assert.Contains("input  | o> |", run[13]);
        Assert.Contains("output | hi", run[14]);
        // Ctrl+L clears the output, so hi is gone.
        Assert.DoesNotContain("hi", run[15]);
    }

    [Fact]
    public void History_comes_back_with_arrows_and_in_the_next_session()
    {
        var root = HostRun.NewRoot();
        // UpArrow from a draft shows the newest entry and then older ones. DownArrow walks back,
        // and going past the newest restores the draft.
        var run = HostRun.In(root, ":key BackQuote", "echo one", "echo two", ":type dra", ":key UpArrow", ":key UpArrow", ":key DownArrow",
            ":key DownArrow", ":key Ctrl+U", "history");
        Assert.Contains("input  | o> echo two|", run[4]);
        Assert.Contains("input  | o> echo one|", run[5]);
        Assert.Contains("input  | o> echo two|", run[6]);
        Assert.Contains("input  | o> dra|", run[7]);
        // history numbers its entries from the oldest, starting at 1.
        Assert.Contains("output |    1  echo one\noutput |    2  echo two\n", run[9]);
        // The history file holds every entered line, history included, one per line.
        Assert.Equal("echo one\necho two\nhistory\n", File.ReadAllText(Path.Combine(root, "config", "BubbleShell", "history.txt")));
        // A new session on the same root reads the file back, so UpArrow brings up history.
        Assert.Contains("input  | o> history|", HostRun.In(root, ":key BackQuote", ":key UpArrow")[1]);
    }

    [Fact]
    public void Tab_finishes_commands_arguments_and_names_and_lists_options()
    {
        var run = HostRun.Run(":key BackQuote", ":type hel", ":key Tab", ":key Ctrl+U", ":type tp M", ":key Tab", ":key Ctrl+U", ":type s", ":key Tab",
            ":key Ctrl+U", ":type sit list r", ":key Tab");
        Assert.Contains("input  | o> help |", run[2]);
        // A name containing a space is completed in quotes, with its markup removed.
        Assert.Contains("input  | o> tp \"Mira ✿\" |", run[5]);
        // The several commands matching s are listed in columns.
        Assert.Contains("output | say      session  sit      stand    sudo", run[8]);
        // The word after sit list is completed from the activity kinds.
        Assert.Contains("input  | o> sit list read |", run[11]);
    }

    [Fact]
    public void Scroll_back_by_page_and_wheel_is_counted_in_the_title()
    {
        // help prints more lines than the console shows, which leaves something to scroll.
        var run = HostRun.Run(":key BackQuote", "help", ":key PageUp", ":key PageDown", ":mouse 500 100", ":wheel 1", ":wheel -1");
        // PageUp moves back 5 lines here, and the title counts the lines newer than the view.
        Assert.Contains("title  | ↓ 5 newer (PageDown)   Bubble Shell 0.1.0", run[2]);
        Assert.Contains("title  | Bubble Shell 0.1.0", run[3]);
        // One wheel notch up moves 3 lines, with the mouse over the console.
        Assert.Contains("title  | ↓ 3 newer (PageDown)   Bubble Shell 0.1.0", run[5]);
        Assert.Contains("title  | Bubble Shell 0.1.0", run[6]);
    }

    [Fact]
    public void Help_clear_and_echo()
    {
        var run = HostRun.Run(":key BackQuote", "help", "help tp", "echo a   \"b  c\"", "clear");
        // help groups commands by who added them, with the other mod's group last, and ends with a
        // hint.
        Assert.Contains("output | Sticky Notes\noutput |   note\noutput | help <command> tells you more.", run[1]);
        Assert.Contains("output | tp <x y z> | tp <player>\noutput |   Moves you to a spot", run[2]);
        Assert.Contains("output |   Also: teleport", run[2]);
        // Unquoted runs of spaces only separate words, while the quoted pair keeps its two spaces.
        Assert.Contains("output | a b  c", run[3]);
        Assert.Contains("output | \n", run[4]);
        // clear wipes the output, including its own echoed command.
        Assert.DoesNotContain("output | o>", run[4]);
    }

    [Fact]
    public void Aliases_are_kept_pass_words_on_and_stop_running_themselves()
    {
        var root = HostRun.NewRoot();
        // Aliases are saved to config.cfg and read back in a second session.
        var run = HostRun.In(root, ":key BackQuote", "alias hi \"echo hello; echo\"", "hi there \"big world\"", "alias loop loop", "loop",
            "alias help x", "alias gone echo", "unalias gone", "unalias gone");
        // The words after hi, the quoted one kept whole, are appended to the last statement, echo.
        Assert.Contains("output | hello\noutput | there big world", run[2]);
        Assert.Contains("Alias loop runs itself over and over, so it was stopped.", run[4]);
        // An alias may not share a command's name.
        Assert.Contains("help is already a command, so it can't be an alias too.", run[5]);
        Assert.Contains("Forgot alias gone.", run[7]);
        // A second unalias finds nothing to forget.
        Assert.Contains("There's no alias called gone.", run[8]);
        Assert.Contains("alias hi \"echo hello; echo\"\nalias loop loop\n", File.ReadAllText(Path.Combine(root, "config", "BubbleShell", "config.cfg")));
        Assert.Contains("output | hi = echo hello; echo\noutput | loop = loop", HostRun.In(root, ":key BackQuote", "alias")[1]);
    }

    [Fact]
    public void Bound_keys_fire_in_the_game_with_warnings_but_not_while_chatting_or_in_a_menu()
    {
        // Binds are made, then Escape closes the console so keys reach the game. E is pressed with
        // chat open, with the menu open, and after the menu closes.
        var run = HostRun.Run(":key BackQuote", "bind g \"emote 3\"", "bind e echo interact", "bind BackQuote echo x", ":key Escape",
            ":key G", ":world", ":key Return", ":key E", ":key Escape", ":menu", ":key E", ":menu", ":key E", ":key BackQuote", "unbind e", "binds");
        Assert.Contains("output | g = emote 3", run[1]);
        Assert.Contains("The game uses e too (Interact), so both happen.", run[2]);
        Assert.Contains("That's the console's own key, so the bind won't run.", run[3]);
        // G with the console closed plays emote 3, the clap.
        Assert.Contains("Pip at 0.0 0.0 0.0, facing 0, head 1, body 1, standing, emote clap", run[6]);
        Assert.Contains("output | interact\n", run[14]);
        // E fired only once, after the menu closed, and its output shows when the console opens
        // again.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(run.All, "output \\| interact"));
        Assert.Contains("output | e does nothing now.", run[15]);
        // binds lists keys by their lower-case names in alphabetical order.
        Assert.Contains("output | backquote = echo x\noutput | g = emote 3", run[16]);
    }

    [Fact]
    public void Key_names_take_digits_words_and_punctuation()
    {
        // Key names ignore case. A digit maps to its alpha key, Enter to return, ctrl to
        // leftcontrol and [ to leftbracket; a bare 300 and a trailing + are refused.
        var run = HostRun.Run(":key BackQuote", "bind 5 x", "bind Enter x", "bind ctrl x", "bind [ x", "bind KEYPAD1 x", "bind 300 x", "bind f2+ x");
        Assert.Contains("output | alpha5 = x", run[1]);
        Assert.Contains("output | return = x", run[2]);
        Assert.Contains("output | leftcontrol = x", run[3]);
        Assert.Contains("output | leftbracket = x", run[4]);
        Assert.Contains("output | keypad1 = x", run[5]);
        Assert.Contains("There's no key called 300.", run[6]);
        Assert.Contains("There's no key called f2+.", run[7]);
    }

    [Fact]
    public void Exec_autoexec_reload_and_motd_run_their_files()
    {
        var root = HostRun.NewRoot();
        // The first time in the world a commented template is written, and nothing runs.
        HostRun.In(root);
        // A run with no steps is enough to write the commented template.
        Assert.StartsWith("// Bubble Shell runs these commands", File.ReadAllText(Path.Combine(HostRun.Config(root), "autoexec.cfg")));
        File.WriteAllText(Path.Combine(HostRun.Config(root), "autoexec.cfg"), "echo welcome back!\n");
        File.WriteAllText(Path.Combine(HostRun.Config(root), "party.cfg"), "# party\necho party time\n");
        File.WriteAllText(Path.Combine(HostRun.Config(root), "motd.txt"), "Welcome to the study!\n");
        var run = HostRun.In(root, ":key BackQuote", "exec party", "exec ../party", "motd", "reload");
        // On opening, the motd is shown, then a blank line, then autoexec runs.
        Assert.Contains("output | Welcome to the study!\noutput | \noutput | welcome back!", run[0]);
        Assert.Contains("output | Running party.cfg...\noutput | party time", run[1]);
        // exec takes only a name inside the config folder, so a relative path is refused.
        Assert.Contains("There's no ../party in BepInEx/config/BubbleShell.", run[2]);
        Assert.Contains("output | Welcome to the study!", run[3]);
        // reload reads config.cfg again, reports its counts and runs autoexec again.
        Assert.Contains("output | Read config.cfg again: 0 aliases, 0 binds.\noutput | Running autoexec.cfg...\noutput | welcome back!", run[4]);
    }
}
