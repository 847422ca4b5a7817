/*
 * Drives the plug-in through scripted host runs and checks the text each step leaves behind.
 * HostRun.Run takes one step per argument: a step starting with a colon acts on the host (keys,
 * clicks, waits, world dumps), and any other step is a line typed into the console. run[i] holds
 * what step i printed, counting from zero, and run.Start holds what was printed before the first
 * step. Most tests open with the console key so that the later command lines reach the shell.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BubbleShell.Tests;

/// The commands that read and move the game, and what the plug-in does to the game's input.
public class GameJobTests
{
    [Fact]
    public void Where_and_tp_move_you_to_spots_and_players()
    {
        // After tp 10 0 5, the relative form ~ ~2 ~ keeps x and z and adds 2 to y, which gives 10,
        // 2, 5. The ~5004 offset on x is the one that must be refused as off the map.
        var run = HostRun.Run(":key BackQuote", "where", "tp 10 0 5", "tp ~ ~2 ~", ":world", "tp mira", ":world", "tp nobody", "tp 1 2 3x",
            "tp ~5004 0 0", "tp Pip");
        Assert.Contains("output | x 0.0  y 0.0  z 0.0\noutput | facing 0°, standing. Back here later: tp 0.0 0.0 0.0", run[1]);
        Assert.Contains("output | Whoosh! Now at x 10.0  y 2.0  z 5.0.", run[3]);
        Assert.Contains("world: Pip at 10.0 2.0 5.0", run[4]);
        Assert.Contains("output | Whoosh! Now beside Mira ✿.", run[5]);
        // Beside a player, you land on the ground.
        Assert.Contains("world: Pip at -3.0 0.0 -3.0", run[6]);
        // A name that matches no player fails without moving you, and so does a number with
        // trailing letters.
        Assert.Contains("Nobody here is called nobody.", run[7]);
        Assert.Contains("Usage: tp <x y z> (numbers, or ~ for where you are) or tp <player>", run[8]);
        Assert.Contains("That's very far off the map.", run[9]);
        // Naming your own player is refused.
        Assert.Contains("That's you!", run[10]);
    }

    [Fact]
    public void Tp_while_sitting_brings_the_desk_and_tells_the_game_which_areas_you_left()
    {
        // Sits at the desk, moves with it and stands. It then sits on a bench and tries to move,
        // and tries to stand while the swarm flag is on and again after it is switched off.
        var run = HostRun.Run(":key BackQuote", "sit write", "tp 20 0 20", ":world", "stand", ":world", "sit read 1", "tp 0 0 0", ":swarm", "stand",
            ":swarm", "stand", "stand");
        // The desk travels with the player, so both report 20, 0, 20.
        Assert.Contains("world: Pip at 20.0 0.0 20.0, facing 0, head 1, body 1, sitting at the desk", run[3]);
        Assert.Contains("world: desk (Write) at 20.0 0.0 20.0", run[3]);
        // The move out of the reading area is passed to the game's area checker, and the number of
        // areas left is printed.
        Assert.Contains("[Unity] The area checker heard: left Reading Corner", run[4]);
        Assert.Contains("told the game you left 1 area(s) there.", run[4]);
        Assert.Contains("world: Pip at 20.0 0.0 20.0, facing 0, head 1, body 1, standing", run[5]);
        // Seat numbers follow distance from where you stand. From 0, 0, 0 the first read seat is
        // the armchair at 5 m, but from 20, 0, 20 the bench at 17 m comes first.
        Assert.Contains("output | Sitting: read 1 (bench, 17 m).", run[6]);
        // A bench can't come along the way the desk does, so tp refuses.
        Assert.Contains("You're at a seat spot (bench), which can't come along. Stand up first.", run[7]);
        Assert.Contains("You're flying with Desk Swarm. Land first.", run[9]);
        // Once the swarm is off, stand succeeds quietly and only the echoed command appears.
        Assert.Contains("output | o> stand\n", run[11]);
        Assert.Contains("You're already standing.", run[12]);
    }

    [Fact]
    public void Sit_lists_and_picks_activities()
    {
        var run = HostRun.Run(":key BackQuote", "sit list", "sit list read", "sit read", "sit xyz", "sit read 9", "emote 1");
        Assert.Contains("output | write      1 to pick from\noutput | read       2 to pick from\noutput | draw       1 to pick from", run[1]);
        Assert.Contains("output | sit read 1  (armchair, 5 m)\noutput | sit read 2  (bench, 13 m)", run[2]);
        Assert.Contains("Someone is sitting there already.", run[3]);
        Assert.Contains("There's no xyz kind. sit list shows them.", run[4]);
        // Only 2 read seats exist, so 9 is out of range.
        Assert.Contains("Pick a number from 1 to 2.", run[5]);
        // Sitting blocks emotes; this is checked in a separate run after sitting to draw.
        Assert.Contains("Stand up first: emotes play standing.", HostRun.Run(":key BackQuote", "sit draw", "emote 1")[2]);
    }

    [Fact]
    public void Emotes_play_by_number()
    {
        var run = HostRun.Run(":key BackQuote", "emote 3", ":world", "emote 99", "emote x", "emote list");
        // Emote 3 is the clap, and it shows on your own player in the world dump.
        Assert.Contains("world: Pip at 0.0 0.0 0.0, facing 0, head 1, body 1, standing, emote clap", run[2]);
        // A number past 8 and a non-number get the same range message.
        Assert.Contains("Pick a number from 1 to 8.", run[3]);
        Assert.Contains("Pick a number from 1 to 8.", run[4]);
        Assert.Contains("There are 8 emotes: emote 1 to emote 8.", run[5]);
    }

    [Fact]
    public void Say_posts_to_chat_and_keeps_the_draft()
    {
        // Escape closes the chat box without sending it, which leaves "draft" in the box. say then
        // posts to local chat without touching that draft, so the log grows to one message and the
        // box still holds the draft.
        var run = HostRun.Run(":key Return", ":type draft", ":key Escape", ":key BackQuote", "say hello there", ":world", "say");
        Assert.Contains("chat: [Local] Pip: hello there", run[4]);
        Assert.Contains("output | (said in Local chat)", run[4]);
        Assert.Contains("chat log has 1 messages, chat box holds \"draft\"", run[5]);
        // say with no words prints its usage.
        Assert.Contains("Say what? Usage: say <message>", run[6]);
    }

    [Fact]
    public void Players_lists_everyone_in_the_world()
    {
        // Lists the players and then leaves the world, which hides the console. The console key
        // does nothing until the world is joined again and a second has passed.
        var run = HostRun.Run(":key BackQuote", "players", ":leave", ":key BackQuote", ":join", ":wait 1", ":key BackQuote", "players");
        // Each row gives an index, a distance ("you" for yourself), a posture and the name with
        // its markup removed; the host is flagged.
        Assert.Contains("output | 3 here:\noutput |  1     you  up      Pip\noutput |  2     5 m  sitting Mira ✿ (host)\noutput |  3    10 m  up      Juniper", run[1]);
        Assert.Contains("console: hidden", run[2]);
        // Outside a world the console key leaves the console untouched.
        Assert.DoesNotContain("console:", run[3]);
        Assert.Contains("output | 3 here:", run[7]);
    }

    [Fact]
    public void Info_commands_tell_mods_session_net_and_version()
    {
        var run = HostRun.Run(":key BackQuote", "mods", "session", "net", "version");
        Assert.Contains("output | o Bubble Shell 0.1.0\noutput |   Sticky Notes 1.2.0\noutput | 2 mods loaded, 1 of them Dorsavio Scripts.", run[1]);
        Assert.Contains("output | Name: Cozy Study Room\noutput | Players: 3 of 8\noutput | Host: Mira\noutput | In the session list: yes\noutput | Steam lobby 900001", run[2]);
        Assert.Matches("output | You're a guest: the host's game runs the session.\noutput | Ping to the host: 45 ms\noutput | 30 network ticks a second, now at tick [1-9]", run[3]);
        Assert.Contains("output | Bubble Shell 0.1.0\noutput | On-Together host example, Unity stand-in, BepInEx", run[4]);
    }

    [Fact]
    public void The_fps_box_shows_only_while_fps_is_on()
    {
        var run = HostRun.Run(":key BackQuote", "fps", "fps off");
        // The fps box is hidden at start and is not mentioned when the console opens, so it only
        // draws after fps is turned on.
        Assert.Contains("fps box: hidden", run.Start);
        Assert.DoesNotContain("fps box", run[0]);
        // The rate is measured, so the pattern accepts anything from 50 to 69.
        Assert.Matches("fps box: [56][0-9] fps", run[1]);
        Assert.Contains("fps box: hidden", run[2]);
    }

    [Fact]
    public void The_fun_commands_answer_and_the_train_stops_on_Ctrl_C()
    {
        // The train is typed and entered with keys rather than as a command line, so a one-second
        // wait lets it draw before Ctrl+C stops it.
        var run = HostRun.Run(":key BackQuote", "fortune", "roll 2d6", "flip", "8ball will it pass?", "duck it crashes", "sudo rm", "hack",
            ":type train", ":key Return", ":wait 1", ":key Ctrl+C");
        // Fortune and 8ball answer with random text, so only a word character after the echoed
        // command is required.
        Assert.Matches(@"output \| o> fortune\noutput \| \w", run[1]);
        // Each d6 face is 1 to 6, and the sum may be any number.
        Assert.Matches(@"output \| 2d6: [1-6] \+ [1-6] = \d+", run[2]);
        Assert.Matches("output \\| (Heads!|Tails!|It landed on its edge. Spooky.)", run[3]);
        Assert.Matches(@"output \| o> 8ball will it pass\?\noutput \| \w", run[4]);
        Assert.Contains("output |   __( o)>", run[5]);
        Assert.Contains("output | Nice try. This incident will be reported to the duck.", run[6]);
        Assert.Contains("output | ...just kidding. Nothing was hacked. It's a cozy game.", run[7]);
        Assert.Contains("Ctrl+C stops", run[9]);
        Assert.Contains("_||_______", run[10]);
        Assert.Contains("output | ^C (stopped)", run[11]);
    }

    [Fact]
    public void Bighead_and_tiny_scale_and_put_back_exactly()
    {
        // bighead 2.5 enlarges every player's head, while tiny halves only your body. off returns
        // both to exactly 1, and an out-of-range size is refused.
        var run = HostRun.Run(":key BackQuote", "bighead 2.5", "tiny", ":world", "bighead off", "tiny off", "bighead 9", ":world");
        Assert.Contains("world: Pip at 0.0 0.0 0.0, facing 0, head 2.5, body 0.5, standing", run[3]);
        // Another player's head is scaled too, but their body stays at 1.
        Assert.Contains("world: Juniper at -6.0 0.0 8.0, facing 90, head 2.5, body 1, standing", run[3]);
        Assert.Contains("Use on, off, or a size from 1.2 to 3.", run[6]);
        Assert.Contains("world: Pip at 0.0 0.0 0.0, facing 0, head 1, body 1, standing", run[7]);
        Assert.Contains("world: Juniper at -6.0 0.0 8.0, facing 90, head 1, body 1, standing", run[7]);
    }

    [Fact]
    public void Open_lists_and_opens_other_mods_and_lets_go_of_the_keys()
    {
        // open with no word lists the mods and their keys. open STI finds the other mod by the
        // start of its name, ignoring case. open nothing matches no mod.
        var run = HostRun.Run(":key BackQuote", "open", "open STI", "open nothing");
        Assert.Contains("output | Sticky Notes  (F8)", run[1]);
        Assert.Contains("[Info   :Sticky Notes] Panel open.", run[2]);
        // Opening another mod's panel hands the keys back, so the input line shows the idle prompt
        // instead of a caret.
        Assert.Contains("input  | o> click here or press ` to type", run[2]);
        Assert.Contains("gui: box Sticky Notes: no notes", run[2]);
        Assert.DoesNotContain("nothing", run[3]);
    }

    [Fact]
    public void Other_mods_link_commands_and_take_the_keys_back()
    {
        // The other mod's note command shows in help and runs from the console. F8 is pressed
        // while typing, then the other mod's icon is clicked at 1856,1050, which lies inside its
        // 32x32 icon at 1840,1038.
        var run = HostRun.Run(":key BackQuote", "help", "note buy milk", ":key F8", ":click 1856 1050", ":key Escape", ":key F8");
        Assert.Contains("output | Sticky Notes\noutput |   note", run[1]);
        Assert.Contains("output | Pinned: buy milk\noutput | Notes are gone when the game closes.\noutput | 1 on the board; F8 opens it.", run[2]);
        // Typing in the console, the other mod's key is held off.
        Assert.DoesNotContain("Panel", run[3]);
        Assert.Contains("[Info   :Sticky Notes] Panel open.", run[4]);
        Assert.Contains("input  | o> click here or press ` to type", run[4]);
        // The second F8, pressed after Escape, reaches the other mod and closes its panel.
        Assert.Contains("[Info   :Sticky Notes] Panel closed.", run[6]);
    }

    [Fact]
    public void Game_input_is_held_off_while_typing_and_clicks_on_the_console_or_the_bar_paint_nothing()
    {
        // With the console open and the player sitting at the whiteboard desk, one click lands
        // inside the console and one on the icon bar. After Escape, the typing and a click reach
        // the game.
        var run = HostRun.Run(":key BackQuote", "sit write", "echo a b", ":click 500 100", ":click 1875 1075", ":type q", ":key Ctrl+U", ":world",
            ":key Escape", ":type zz", ":click 500 100", ":world");
        // The clicks kept the keys with the console, and painted nothing.
        Assert.Contains("input  | o> q|", run[5]);
        // The player is still sitting, and the clicks added no stroke.
        Assert.Contains("Pip at 3.0 0.0 2.0, facing 0, head 1, body 1, sitting at the desk", run[7]);
        Assert.Contains("the whiteboard has 0 strokes", run[7]);
        // Enter didn't open the chat box, and the game paints again once the console is closed.
        Assert.Contains("chat box holds \"\"", run[11]);
        // The same click at 500,100, made after Escape, paints one stroke.
        Assert.Contains("the whiteboard has 1 strokes", run[11]);
    }

    [Fact]
    public void The_icon_bar_shows_tooltips_toggles_the_console_and_hides_with_the_panels()
    {
        // Hovering over the console's icon shows its tooltip, and two clicks open and then close
        // the console. The first :hide hides the panels, so the typed x goes nowhere; the second
        // :hide brings them back.
        var run = HostRun.Run(":mouse 1894 1050", ":click 1894 1050", ":wait 0.3", ":click 1894 1050", ":wait 0.3", ":key BackQuote", ":wait 0.3",
            ":hide", ":type x", ":hide");
        // The icons sit 38 px apart at 1840 and 1878, each 32 wide, so 1894,1050 falls inside the
        // second one.
        Assert.Contains("gui: texture StickyNotes at 1840,1038 32x32\ngui: texture BubbleShell at 1878,1038 32x32", run.Start);
        Assert.Contains("gui: box Bubble Shell (BackQuote) at 1702,1008 208x24", run[0]);
        // The 0.3 s waits let the slide finish; 432 px is the default Height of 0.4 times 1080.
        Assert.Contains("console: 432 of 432 px shown", run[2]);
        Assert.Contains("console: hidden", run[4]);
        Assert.Contains("console: hidden", run[7]);
        // While the panels are hidden, typing doesn't reach the input line.
        Assert.DoesNotContain("input", run[8]);
        // Back, without the keys until the console key takes them.
        Assert.Contains("console: 432 of 432 px shown", run[9]);
        Assert.Contains("input  | o> click here or press ` to type", run[9]);
    }

    [Fact]
    public void Settings_are_written_at_the_first_start_and_read_within_their_ranges()
    {
        // A fresh root means the settings file starts out missing.
        var root = HostRun.NewRoot();
        var file = Path.Combine(root, "config", "cylatec.ontogether.bubbleshell.cfg");
        HostRun.In(root);
        // The first start writes the defaults, each with its description and range.
        var written = File.ReadAllText(file);
        Assert.StartsWith("[Keys]\n\n## Opens and closes the console.", written);
        Assert.Contains("[Look]\n\n## How far down the console drops, as a part of the screen's height (0.4 = 40%).\n"
            + "# Acceptable value range: From 0.2 to 0.9\nHeight = 0.4\n", written);
        // There are seven settings, one per "key = value" line.
        Assert.Equal(7, Regex.Matches(written, "^\\w+ = ", RegexOptions.Multiline).Count);
        // Every setting is changed; Height 0.95 lies above its 0.9 top.
        File.WriteAllText(file, written.Replace("ConsoleKey = BackQuote", "ConsoleKey = F2").Replace("Height = 0.4", "Height = 0.95")
            .Replace("Opacity = 0.85", "Opacity = 0.5").Replace("TextScale = 0", "TextScale = 3").Replace("PixelFont = true", "PixelFont = false")
            .Replace("Bubbles = true", "Bubbles = false").Replace("ShowIcon = true", "ShowIcon = false"));
        // F2 now opens the console, while BackQuote does nothing.
        var run = HostRun.In(root, ":key BackQuote", ":key F2", ":wait 0.3");
        Assert.Contains("Press F2 (or click the bubble icon)", run.Start);
        // With ShowIcon false, no bubble icon texture is drawn, either at start or when the
        // console is open.
        Assert.DoesNotContain("BubbleShell", Regex.Match(run.Start, "gui: .*").Value + run[2]);
        Assert.DoesNotContain("console:", run[0]);
        // Height is clamped to 0.9, and 0.9 × 1080 = 972 px. Bubbles false gives 0 bubbles, and
        // PixelFont false leaves only the game font.
        Assert.Contains("console: 972 of 972 px shown, opacity 0.50, 0 bubbles, font Game Font at 27", run[2]);
    }

    [Fact]
    public void The_pixel_font_loads_from_beside_the_dll_and_falls_back_to_the_games()
    {
        var run = HostRun.Run(":key BackQuote", ":wait 0.3");
        // The pixel font is found beside the plug-in and loaded with smoothed edges. The console
        // asks for it first and keeps the game font as the fallback.
        Assert.Contains("Loaded the Monogram pixel font (smooth edges).", run[0]);
        Assert.Contains("font BubbleShell Monogram then Game Font at 32", run[1]);
    }
}
