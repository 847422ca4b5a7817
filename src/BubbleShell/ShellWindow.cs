/*
 * A Unity component that hosts a text console. Awake builds a Shell, registers the command sets,
 * then loads config.cfg and the history. Each frame, Update decides whether the keyboard belongs
 * to the console or the game, feeds keys into an editable input line, fires key binds, keeps the
 * scroll position and steps the shell; LateUpdate then draws it all through ShellView with a
 * slide-in animation. A static _instance lets HoldsKeys and LetGoOfKeys reach the live window.
 * Alias and bind changes rewrite config.cfg through the ConfigChanged callback, except while that
 * file is being replayed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OnTogetherMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BubbleShell;

/// <summary>The console: a bar that slides up from where the other mods' drawers slide down.</summary>
internal sealed class ShellWindow : MonoBehaviour
{
    /// <summary>
    /// Draw moves _slide by unscaledDeltaTime / SlideSeconds each frame, so at 60 fps each frame
    /// moves it about 0.11 and a full slide takes 0.15 s.
    /// </summary>
    private const float SlideSeconds = 0.15f;
    /// <summary>
    /// Holding an arrow key steps once on the press, again 0.4 s later, then every 0.035 s (about
    /// 28 steps a second), as HeldOrRepeating schedules it.
    /// </summary>
    private const float RepeatDelay = 0.4f;
    private const float RepeatRate = 0.035f;
    /// <summary>
    /// These file names are joined to _shell.Folder wherever they are used.
    /// </summary>
    private const string ConfigFile = "config.cfg";
    private const string AutoexecFile = "autoexec.cfg";
    private const string HistoryFile = "history.txt";
    private const string MotdFile = "motd.txt";

    /// <summary>
    /// Motd picks one tip at random each time, and passes it through Shell.Escape before it goes
    /// into the colored line.
    /// </summary>
    private static readonly string[] Tips =
    {
        "bind g \"emote 3\" makes G play emote 3.",
        "alias hi \"emote 1; say hello!\" makes your own command.",
        "Tab finishes commands and player names.",
        "↑ brings back what you typed before.",
        "tp ~ ~3 ~ hops you 3 up.",
        "sit list shows every kind of activity.",
        "Put commands in autoexec.cfg to run them every time you join.",
        "open lists every mod you can open from here.",
        "Ctrl+C stops the train. If you must.",
        "players shows who's here and how far away.",
        "duck <your bug> asks the duck for help.",
        "bighead. You know you want to.",
        "PageUp (or the mouse wheel) scrolls back.",
        "Your own message goes in motd.txt, beside autoexec.cfg.",
        "where tells you where you are, and how to come back.",
        "Several commands on one line: emote 1; say hi",
    };

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only when it still points at this object, so HoldsKeys
    /// and LetGoOfKeys act on the current window.
    /// </summary>
    private static ShellWindow _instance;

    private Shell _shell;
    private ShellView _view;
    private ClickBlocker _blocker;

    /// <summary>
    /// _open means the bar is shown; _hasKeys can be false while it is open, leaving the keyboard
    /// to the game. KeysToShell needs both, plus being in the world with panels showing.
    /// </summary>
    private bool _open;
    private bool _hasKeys;             // true: keystrokes go to the console rather than the game
    private float _slide;              // 0 hidden ... 1 fully shown
    private bool _iconClicked;
    private bool _ranAutoexec;

    private string _input = "";
    /// <summary>
    /// Index into _input, from 0 to _input.Length; InputText clamps it again before drawing.
    /// </summary>
    private int _caret;
    private int _shift;                // first character of the input shown on the one input line
    /// <summary>
    /// Equal to History.Count when the line being edited is the draft rather than a recalled entry.
    /// </summary>
    private int _historyIndex;
    /// <summary>
    /// What was typed before stepping into history, restored when Down steps back past the newest
    /// entry.
    /// </summary>
    private string _draft = "";
    private float _typedAt;            // caret blinks over from here on (Time.unscaledTime)
    private int _scroll;               // output lines above the bottom you're looking back at
    /// <summary>
    /// The shell's NextLineNumber as of the last Scrolling call; the difference from the current
    /// value is the number of lines printed since then.
    /// </summary>
    private long _seenNext;
    /// <summary>
    /// Starts at the current count so hand-backs made before this window existed don't take the
    /// keys away on the first frame.
    /// </summary>
    private int _handBacks = ShellLink.HandBackCount;

    /// <summary>
    /// Key to the unscaledTime of its next repeat. Cleared whenever keys stop going to the console,
    /// so a key still held across the switch doesn't repeat until it is pressed again.
    /// </summary>
    private readonly Dictionary<KeyCode, float> _repeatAt = new();

    /// <summary>
    /// Bind name to KeyCode, only for names TryKey resolves; a bind whose name doesn't resolve
    /// stays in _shell.Binds but never fires. Rebuilt after loading and after every config change.
    /// </summary>
    private readonly Dictionary<string, KeyCode> _bindKeys = new();

    /// <summary>True while the console is taking the keyboard (typing, bound keys held off).</summary>
    internal static bool HoldsKeys => _instance != null && _instance.KeysToShell;

    /// <summary>True while the mouse is over the console.</summary>
    internal static bool IsMouseOver { get; private set; }

    private static Settings S => Plugin.Settings;
    /// <summary>
    /// Created on first use.
    /// </summary>
    private ShellView View => _view ??= new ShellView();

    /// <summary>True when keys are on their way into the input line right now.</summary>
    private bool KeysToShell => _open && _hasKeys && Game.InWorld && !PanelStack.Hidden;

    // World -----------------------------------------------------------------

    private void Awake()
    {
        // Set before anything else so the static members work as soon as the component exists.
        _instance = this;
        _blocker = new ClickBlocker("OnTogetherMods BubbleShell ClickBlocker");
        // With ConfigChanged set to SaveConfig, every alias or bind change rewrites config.cfg;
        // LoadConfig switches this off while it reads.
        _shell = new Shell
        {
            // unscaledTime keeps counting even while the game's time is paused.
            Clock = () => Time.unscaledTimeAsDouble,
            KeyName = KeyName,
            Folder = Settings.DataFolder(),
            LogError = error => Plugin.Log.LogError(error),
            ConfigChanged = SaveConfig,
        };
        // The warning callback is handed over before BasicCommands registers its commands.
        BasicCommands.KeyWarning = KeyWarning;
        BasicCommands.Register(_shell);
        // Registered here rather than in a command set because they call this window's Motd and
        // Reload.
        _shell.Register(new Command
        {
            Name = "motd", Aliases = new[] { "welcome" }, Group = "Shell",
            Usage = "motd",
            Help = "Shows the welcome message again, with a new tip. Your own message can go "
                   + "in motd.txt in BepInEx/config/BubbleShell: it shows under the welcome.",
            Run = (shell, args) => { Motd(); return null; },
        });
        _shell.Register(new Command
        {
            Name = "reload", Group = "Shell",
            Usage = "reload",
            Help = "Reads config.cfg (your aliases and binds) and autoexec.cfg again, after "
                   + "you've changed them in a text editor.",
            Run = (shell, args) => { Reload(); return null; },
        });
        MeCommands.Register(_shell);
        ModCommands.Register(_shell);
        InfoCommands.Register(_shell);
        FunCommands.Register(_shell);
        LookCommands.Register(_shell);
        // The files are read only after every command is registered, so lines in config.cfg find
        // their commands. Any failure is logged as a warning, and the console starts with whatever
        // was loaded before it.
        try
        {
            Directory.CreateDirectory(_shell.Folder);
            LoadConfig();
            _shell.LoadHistory(Path.Combine(_shell.Folder, HistoryFile));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't read Bubble Shell's files: " + exception.Message);
        }
        // Starts at the end of history, on an empty draft.
        _historyIndex = _shell.History.Count;
        Motd();
    }

    private void Motd()
    {
        // Random.Range with int bounds excludes the upper bound, so any index from 0 to
        // Tips.Length - 1 can come up.
        var tip = Tips[UnityEngine.Random.Range(0, Tips.Length)];
        // The three banner lines are built with PrintRich and colors; the user's motd.txt lines go
        // through Print instead.
        _shell.PrintRich(Shell.Colored(Shell.DimColor, "  o   O  °") + "      " + Shell.Colored(Shell.BrightColor, "Bubble Shell 0.1.0"));
        _shell.PrintRich(Shell.Colored(Shell.DimColor, " °  o    O") + "      " + Shell.Colored(Shell.TextColor, "type help to see what it can do"));
        _shell.PrintRich(Shell.Colored(Shell.DimColor, "  O   °  o") + "      " + Shell.Colored(Shell.DimColor, "tip: " + Shell.Escape(tip)));
        try
        {
            var path = Path.Combine(_shell.Folder, MotdFile);
            if (File.Exists(path))
            {
                _shell.PrintRich("");
                // At most the first 20 lines of motd.txt are printed, however long the file is.
                foreach (var line in File.ReadAllLines(path).Take(20))
                {
                    _shell.Print(line);
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't read motd.txt: " + exception.Message);
        }
        _shell.PrintRich("");
    }

    /// <summary>
    /// config.cfg: what 'alias' and 'bind' say gets written here. Not saved while it's being
    /// read, or the file would be rewritten word for word just by starting the game.
    /// </summary>
    private void LoadConfig()
    {
        var path = Path.Combine(_shell.Folder, ConfigFile);
        // With the callback removed, replaying alias and bind lines doesn't trigger SaveConfig.
        // The finally block puts it back and rebuilds the bind keys once, even when RunText
        // throws.
        _shell.ConfigChanged = null;
        try
        {
            if (File.Exists(path))
            {
                _shell.RunText(File.ReadAllText(path));
            }
        }
        finally
        {
            _shell.ConfigChanged = SaveConfig;
            RebuildBinds();
        }
    }

    /// <summary>
    /// reload: config.cfg and autoexec.cfg again, by hand. config.cfg is in full, so the
    /// file stays what it says; autoexec runs on top of whatever's already running.
    /// </summary>
    private void Reload()
    {
        // Clearing first drops aliases and binds that were deleted from the file; without it they
        // would stay and be written back on the next save.
        _shell.Aliases.Clear();
        _shell.Binds.Clear();
        try
        {
            LoadConfig();
        }
        catch (Exception exception)
        {
            // LoadConfig lets exceptions through after its finally block, so the error lands here
            // and the counts below still print.
            _shell.Error("Couldn't read config.cfg: " + exception.Message);
        }
        _shell.Print($"Read {ConfigFile} again: {_shell.Aliases.Count} aliases, {_shell.Binds.Count} binds.");
        // Only an existing autoexec.cfg is run; RunAutoexec would otherwise create the template
        // file.
        if (File.Exists(Path.Combine(_shell.Folder, AutoexecFile)))
        {
            _shell.Print("Running autoexec.cfg...");
            RunAutoexec();
        }
    }

    /// <summary>Called when you open a mod's panel: let go of the keyboard so you can type there.</summary>
    internal static void LetGoOfKeys()
    {
        if (_instance != null)
        {
            // The console stays open; only the keyboard goes back to the game.
            _instance._hasKeys = false;
        }
    }

    private void OnDestroy()
    {
        // A newer instance that has already replaced _instance is left alone.
        if (_instance == this)
        {
            _instance = null;
            IsMouseOver = false;
        }
        // History is saved on every close and submit, and once more here.
        SaveHistory();
        _view?.Destroy();
        _blocker?.Destroy();
        ShellFont.Destroy();
    }

    private void Update()
    {
        var toggle = false;
        try
        {
            // Runs before any key handling, every frame, whether or not the console is open.
            LinkedCommands.Sync(_shell);
            SeatedMoves.Update();

            // Another mod took the keyboard through the shared link: give the keys back.
            var handBacks = ShellLink.HandBackCount;
            // A change in the shared count since the last frame means another mod took the
            // keyboard.
            if (handBacks != _handBacks)
            {
                _handBacks = handBacks;
                _hasKeys = false;
            }

            var playing = Game.InWorld;
            // OnGUI only sets the flag; it is read and cleared here, so one click toggles once.
            var clicked = _iconClicked;
            _iconClicked = false;

            // Read once: the press that toggles the console doesn't also get typed below.
            var consoleKey = S.ConsoleKey.Value;
            toggle = consoleKey != KeyCode.None && Input.GetKeyDown(consoleKey);
            // An icon click wins over the key in the same frame, and toggles without checking for
            // focused text fields.
            if (playing && clicked)
            {
                if (_open)
                {
                    Close();
                }
                else
                {
                    Open();
                }
            }
            else if (playing && toggle)
            {
                // The key acts only when the console already has the keys or nothing else is
                // typing. Trace: closed opens; open with keys closes; open without keys takes the
                // keys back rather than closing.
                if (KeysToShell || (!Game.IsTyping() && !OtherTextFocused()))
                {
                    if (!_open)
                    {
                        Open();
                    }
                    else if (KeysToShell)
                    {
                        Close();
                    }
                    else
                    {
                        _hasKeys = true;
                    }
                }
            }
            // Leaving the world closes the console, which also saves history.
            if (!playing && _open)
            {
                Close();
            }

            // The flag is set before running and cleared outside a world, so autoexec runs once each
            // time you join, after the player's movement exists.
            if (!playing) _ranAutoexec = false;
            // Autoexec waits until Game.MyMovement exists, so it can run several frames after
            // entering the world.
            if (playing && !_ranAutoexec && Game.MyMovement != null)
            {
                _ranAutoexec = true;
                RunAutoexec();
            }

            UpdateKeyboardOwner();
            // Marks typing on the shared link every frame the keys are on their way in.
            if (KeysToShell)
            {
                ShellLink.MarkConsoleTyping();
            }
            // On the frame the key opens the console, Typing is skipped, so the key's own
            // character isn't typed into the line.
            if (KeysToShell && !toggle)
            {
                Typing();
            }
            RunBinds();
            Scrolling();

            // Keeps the shell's column count in step with the view before the shell steps.
            if (_view != null)
            {
                _shell.Columns = _view.Columns;
            }
            // The shell advances once per frame, after input and binds have queued their work.
            _shell.Step();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError(exception);
        }
        // Outside the try, so the frame rate keeps counting even on frames whose work threw.
        CountFps();
    }

    private void LateUpdate()
    {
        try
        {
            // Runs after every Update, so it draws the state this frame has settled.
            Looks.LateUpdate();
            Draw();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError(exception);
        }
    }

    // The small round button between the other mods' icons: the shared rail, no work of its own.
    private void OnGUI()
    {
        if (S.ShowIcon.Value)
        {
            var state = _open ? IconBar.State.Active : IconBar.State.Available;
            // Only a left click sets the flag; the toggle itself happens in the next Update.
            if (IconBar.Draw("BubbleShell", 93, Icon.Pixels, state, "Bubble Shell", S.ConsoleKey.Value) == IconBar.Click.Left)
            {
                _iconClicked = true;
            }
        }
    }

    // Opening and closing ---------------------------------------------------

    private void Open()
    {
        _open = true;
        _hasKeys = true;
        // Resetting _typedAt shows the caret solid for the first 0.55 s, before it starts
        // blinking.
        _typedAt = Time.unscaledTime;
    }

    private void Close()
    {
        _open = false;
        _hasKeys = false;
        // Pending repeats are dropped so a key held while closing doesn't repeat after reopening.
        _repeatAt.Clear();
        SaveHistory();
    }

    private void UpdateKeyboardOwner()
    {
        // A click inside the bar takes the keys, but only once it is more than half slid in. A
        // click elsewhere gives them to the game, unless it lands on the icon bar, whose own
        // toggle handles it.
        if (_open && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)))
        {
            if (_slide > 0.5f && ClickBlocker.MouseIn(View.ScreenRect))
            {
                _hasKeys = true;
                _typedAt = Time.unscaledTime;
            }
            else if (!IconBar.MouseOver)
            {
                _hasKeys = false;
            }
        }
        // The game typing, a game menu, or hidden panels always take the keys away from the
        // console.
        if (_hasKeys && (Game.IsTyping() || Game.MenuOpen() || PanelStack.Hidden))
        {
            _hasKeys = false;
        }
        if (!KeysToShell)
        {
            _repeatAt.Clear();
        }
    }

    // Keys ------------------------------------------------------------------

    private void Typing()
    {
        // The Command keys count as Control, so the same shortcuts work with either.
        var control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                      || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);

        // Everything that came in as text since the last frame, in order (backspace, enter
        // and the printable characters all arrive as text).
        foreach (var c in Input.inputString)
        {
            // Backspace at caret 0 does nothing.
            if (c == '\b')
            {
                if (_caret > 0)
                {
                    _input = _input.Remove(_caret - 1, 1);
                    _caret--;
                }
            }
            else if (c == '\n' || c == '\r')
            {
                // Submit runs inside the loop, so characters that arrived after Enter in the same
                // frame go into the new, empty line.
                Submit();
            }
            else if (c >= ' ' && c != '\u007f' && !control)
            {
                _input = _input.Insert(_caret, c.ToString());
                _caret++;
            }
            Typed();
        }

        if (HeldOrRepeating(KeyCode.LeftArrow))
        {
            // With Control held, the caret jumps by words using WordLeft and WordRight.
            _caret = control ? WordLeft() : Math.Max(0, _caret - 1);
            Typed();
        }
        if (HeldOrRepeating(KeyCode.RightArrow))
        {
            _caret = control ? WordRight() : Math.Min(_input.Length, _caret + 1);
            Typed();
        }
        if (Input.GetKeyDown(KeyCode.Home))
        {
            _caret = 0;
            Typed();
        }
        if (Input.GetKeyDown(KeyCode.End))
        {
            _caret = _input.Length;
            Typed();
        }
        // Delete removes the character at the caret and does nothing at the end of the line.
        if (HeldOrRepeating(KeyCode.Delete) && _caret < _input.Length)
        {
            _input = _input.Remove(_caret, 1);
            Typed();
        }
        if (HeldOrRepeating(KeyCode.UpArrow))
        {
            Recall(-1);
        }
        if (HeldOrRepeating(KeyCode.DownArrow))
        {
            Recall(1);
        }
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            Complete();
        }
        if (HeldOrRepeating(KeyCode.PageUp))
        {
            // Scrolls by half the visible rows, at least 1: with 20 rows that is 10 lines.
            // Scrolling clamps the result later in the frame.
            _scroll += Math.Max(1, View.Rows / 2);
        }
        if (HeldOrRepeating(KeyCode.PageDown))
        {
            _scroll -= Math.Max(1, View.Rows / 2);
        }
        if (control && Input.GetKeyDown(KeyCode.V))
        {
            // Line breaks and tabs become spaces so a paste stays on the one input line. CRLF is
            // replaced first, so "a\r\nb" becomes "a b" rather than "a  b".
            var pasted = (GUIUtility.systemCopyBuffer ?? "")
                .Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
            _input = _input.Insert(_caret, pasted);
            _caret += pasted.Length;
            Typed();
        }
        if (control && Input.GetKeyDown(KeyCode.C))
        {
            // Ctrl+C stops running commands first, and drops the typed line only when nothing runs.
            if (_shell.StopJobs() > 0)
            {
                _shell.Hint("^C (stopped)");
            }
            else if (_input.Length > 0)
            {
                // The abandoned line is echoed with ^C before it is cleared, so it stays visible
                // in the output.
                _shell.PrintRich(Shell.Colored(Shell.DimColor, Shell.Prompt) + Shell.Colored(Shell.BrightColor, Shell.Escape(_input))
                                 + Shell.Colored(Shell.DimColor, "^C"));
                SetInput("");
            }
            Typed();
        }
        if (control && Input.GetKeyDown(KeyCode.L))
        {
            // Ctrl+L empties the output and returns to the bottom; Ctrl+U below only empties the
            // input.
            _shell.Clear();
            _scroll = 0;
        }
        if (control && Input.GetKeyDown(KeyCode.U))
        {
            SetInput("");
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Returns right away, since the console no longer has the keys.
            Close();
            return;
        }
    }

    private void Typed() => _typedAt = Time.unscaledTime;

    private void SetInput(string text)
    {
        // A null becomes an empty line; the caret moves to the end.
        _input = text ?? "";
        _caret = _input.Length;
        Typed();
    }

    private void Submit()
    {
        // The editing state is reset before the shell runs the line. The history index is read
        // afterwards, since Submit may add an entry.
        var line = _input;
        _input = "";
        _caret = 0;
        _shift = 0;
        _scroll = 0;
        _draft = "";
        _shell.Submit(line);
        _historyIndex = _shell.History.Count;
        SaveHistory();
    }

    private void Recall(int step)
    {
        // Step -1 goes older. With history ["a","b"], index 2 and "x" typed, Up saves "x" as the
        // draft and shows "b", then Up shows "a", and Up again clamps at 0 and returns. Down twice
        // brings back "x".
        var history = _shell.History;
        if (_historyIndex == history.Count)
        {
            _draft = _input;
        }
        var moved = Mathf.Clamp(_historyIndex + step, 0, history.Count);
        if (moved == _historyIndex)
        {
            return;
        }
        _historyIndex = moved;
        SetInput(moved == history.Count ? _draft : history[moved]);
    }

    private void Complete()
    {
        // Only the text before the caret is completed; the text after it is put back unchanged and
        // the caret lands just after the completion.
        var before = _input.Substring(0, _caret);
        var rest = _input.Substring(_caret);
        var completed = _shell.Complete(before, out var options);
        if (options.Count > 0)
        {
            PrintOptions(options);
        }
        _input = completed + rest;
        _caret = completed.Length;
        Typed();
    }

    private void PrintOptions(List<string> options)
    {
        // Columns are as wide as the longest option plus 2. Longest 8 gives a cell of 10; with 80
        // columns that fits 8 per row, so 20 options print as 3 hint lines. TrimEnd removes the
        // padding after the last cell.
        var cell = 0;
        foreach (var o in options)
        {
            cell = Math.Max(cell, o.Length);
        }

        cell += 2;

        var fits = Math.Max(1, View.Columns / cell);

        for (var i = 0; i < options.Count; i += fits)
        {
            var line = new StringBuilder();
            for (var j = i; j < i + fits && j < options.Count; j++)
            {
                line.Append(options[j].PadRight(cell));
            }
            _shell.Hint(line.ToString().TrimEnd());
        }
    }

    private int WordLeft()
    {
        // Skips the spaces to the left, then the word: in "say hello" with the caret at 9 the
        // result is 4.
        var at = _caret;
        while (at > 0 && _input[at - 1] == ' ')
        {
            at--;
        }
        while (at > 0 && _input[at - 1] != ' ')
        {
            at--;
        }
        return at;
    }

    private int WordRight()
    {
        // Skips the rest of the word, then the spaces after it: in "say hello" with the caret at 0
        // the result is 4.
        var at = _caret;
        while (at < _input.Length && _input[at] != ' ')
        {
            at++;
        }
        while (at < _input.Length && _input[at] == ' ')
        {
            at++;
        }
        return at;
    }

    /// <summary>Key repeat: a pause, then steady steps.</summary>
    private bool HeldOrRepeating(KeyCode key)
    {
        // A press returns true and schedules the first repeat. A held key with a due entry returns
        // true and schedules the next one. A released key loses its entry. A key held without an
        // entry never repeats.
        var now = Time.unscaledTime;
        if (Input.GetKeyDown(key))
        {
            _repeatAt[key] = now + RepeatDelay;
            return true;
        }
        if (Input.GetKey(key) && _repeatAt.TryGetValue(key, out var next) && now >= next)
        {
            _repeatAt[key] = now + RepeatRate;
            return true;
        }
        if (!Input.GetKey(key))
        {
            _repeatAt.Remove(key);
        }
        return false;
    }

    private void Scrolling()
    {
        // Stay where you're reading while new lines keep coming in: the bottom moves up
        // with the output instead of out from under you.
        var next = _shell.NextLineNumber;
        // While scrolled back, each new line adds one to _scroll, so the same text stays in view:
        // at _scroll 5 with 3 new lines it becomes 8. At the bottom (_scroll 0) new lines simply
        // scroll in.
        if (_scroll > 0 && next > _seenNext)
        {
            _scroll += (int)(next - _seenNext);
        }
        _seenNext = next;

        // A wheel flick over the console scrolls the console.
        if (_open && _slide > 0.5f && ClickBlocker.MouseIn(View.ScreenRect))
        {
            // Each wheel notch moves 3 lines, only while the pointer is over a bar that is more
            // than half shown.
            var wheel = Input.mouseScrollDelta.y;
            if (wheel > 0.01f)
            {
                _scroll += 3;
            }
            else if (wheel < -0.01f)
            {
                _scroll -= 3;
            }
        }
        // Clamping to Lines.Count - 1 keeps at least one line in the window that OutputText shows.
        _scroll = Mathf.Clamp(_scroll, 0, Math.Max(0, _shell.Lines.Count - 1));
    }

    // Binds -----------------------------------------------------------------

    /// <summary>Runs each bind's command when its key is pressed.</summary>
    private void RunBinds()
    {
        // Binds stay quiet while the console or any other text field has the keys, or the game
        // reports its keys busy.
        if (_bindKeys.Count == 0 || !Game.InWorld || KeysToShell || Game.KeysBusy() || OtherTextFocused())
        {
            return;
        }
        var toggle = S.ConsoleKey.Value;
        foreach (var bind in _bindKeys)
        {
            // A bind on the console key never runs. GetKeyDown fires once per press, so a held key
            // runs its command only once.
            if (bind.Value != toggle && Input.GetKeyDown(bind.Value) && _shell.Binds.TryGetValue(bind.Key, out var command))
            {
                _shell.Run(command);
            }
        }
    }

    private void RebuildBinds()
    {
        // Rebuilt from scratch, so names removed from _shell.Binds lose their keys.
        _bindKeys.Clear();
        foreach (var name in _shell.Binds.Keys)
        {
            if (TryKey(name, out var code))
            {
                _bindKeys[name] = code;
            }
        }
    }

    /// <summary>
    /// True while anything else has a text box focused: an IMGUI field, or a TextMeshPro or
    /// uGUI input field.
    /// </summary>
    private static bool OtherTextFocused()
    {
        // A nonzero IMGUI keyboard control means some OnGUI text field has focus.
        if (GUIUtility.keyboardControl != 0)
        {
            return true;
        }

        var system = EventSystem.current;
        var selected = system != null ? system.currentSelectedGameObject : null;
        if (selected == null)
        {
            return false;
        }
        var tmp = selected.GetComponent<TMP_InputField>();
        if (tmp != null && tmp.isFocused)
        {
            return true;
        }
        var ui = selected.GetComponent<InputField>();
        return ui != null && ui.isFocused;
    }

    // config.cfg and history.txt ---------------------------------------------

    /// <summary>The single lowercase name TryKey understands for a key.</summary>
    private static string KeyName(string typed)
    {
        // Turns any accepted spelling into one name: "enter" becomes "return" and "1" becomes
        // "alpha1". Null when TryKey rejects the text.
        return TryKey(typed, out var code) ? code.ToString().ToLowerInvariant() : null;
    }

    /// <summary>A key's name: any digit, a letter, a 'F2' ..., or: enter, shift, ctrl, alt, esc, space, tab.</summary>
    private static bool TryKey(string typed, out KeyCode code)
    {
        code = KeyCode.None;
        if (string.IsNullOrWhiteSpace(typed))
        {
            return false;
        }
        var text = typed.Trim();
        // A single digit maps onto the top-row keys: "7" gives Alpha0 + 7, which is Alpha7.
        if (text.Length == 1 && char.IsDigit(text[0]))
        {
            code = KeyCode.Alpha0 + (text[0] - '0');
            return true;
        }
        // Covers words and punctuation that aren't KeyCode names. Names such as "space", "tab",
        // "f2" or "a" fall through to the case-insensitive enum parse below.
        switch (text.ToLowerInvariant())
        {
            case "enter":
                code = KeyCode.Return;
                return true;
            case "shift":
                code = KeyCode.LeftShift;
                return true;
            case "ctrl":
                code = KeyCode.LeftControl;
                return true;
            case "alt":
                code = KeyCode.LeftAlt;
                return true;
            case "esc":
                code = KeyCode.Escape;
                return true;
            case "`":
                code = KeyCode.BackQuote;
                return true;
            case "-":
                code = KeyCode.Minus;
                return true;
            case "=":
                code = KeyCode.Equals;
                return true;
            case "[":
                code = KeyCode.LeftBracket;
                return true;
            case "]":
                code = KeyCode.RightBracket;
                return true;
            case "'":
                code = KeyCode.Quote;
                return true;
            case ",":
                code = KeyCode.Comma;
                return true;
            case ".":
                code = KeyCode.Period;
                return true;
            case "/":
                code = KeyCode.Slash;
                return true;
            case "\\":
                code = KeyCode.Backslash;
                return true;
        }
        // Numbers are refused before Enum.TryParse, which would accept "12" as a raw enum value.
        // IsDefined and the None check reject anything left over.
        return int.TryParse(text, out _)
            ? false
            : Enum.TryParse(text, true, out code) && Enum.IsDefined(typeof(KeyCode), code) && code != KeyCode.None;
    }

    /// <summary>
    /// What else a bind fights. Binds and a mod's own keys run side by side, so this is a
    /// heads-up rather than a refusal: the key still binds.
    /// </summary>
    private static string KeyWarning(string key)
    {
        // Text that isn't a key gets no warning.
        if (!TryKey(key, out var code))
        {
            return null;
        }
        if (code == S.ConsoleKey.Value)
        {
            return "That's the console's own key, so the bind won't run.";
        }
        try
        {
            // The game's own key settings.
            var manager = Game.InWorld ? MonoSingleton<DataManager>.I : null;
            // The game's key settings are only looked at in the world; any exception while reading
            // them is swallowed.
            if (manager != null && manager.SettingsData?.Keys != null)
            {
                foreach (var setting in manager.SettingsData.Keys)
                {
                    if (setting.Value.Item1 == code)
                    {
                        return $"The game uses {key} too ({setting.Key}), so both happen.";
                    }
                }
            }
        }
        catch (Exception)
        {
            // The game's settings aren't reachable: only the other mods' keys are checked below.
        }
        // Otherwise falls back to a fixed table of function keys that other tools may also react
        // to; any other key gets null.
        return code switch
        {
            KeyCode.F1 or KeyCode.F9 => "Photo Mode may use that key too.",
            KeyCode.F2 => "Outfit Slots may use that key too.",
            KeyCode.F3 => "Desk Snap may use that key too.",
            KeyCode.F4 => "Name Designer may use that key too.",
            KeyCode.F5 => "Teleport Spots may use that key too.",
            KeyCode.F6 or KeyCode.F7 => "Emote Sync may use that key too.",
            KeyCode.F8 => "RiverFox's mod may use that key too.",
            KeyCode.F10 => "Quick Hide may use that key too.",
            KeyCode.F11 => "Desk Swarm may use that key too.",
            KeyCode.F12 => "Steam takes screenshots with that key too.",
            _ => null,
        };
    }

    private void SaveConfig()
    {
        // Binds are rebuilt before the file is written, so a new bind works even if saving fails.
        RebuildBinds();
        try
        {
            // The whole config is regenerated from the shell's current aliases and binds each
            // time, not appended to.
            Shell.WriteAtomically(Path.Combine(_shell.Folder, ConfigFile), _shell.ConfigText());
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't save config.cfg: " + exception.Message);
        }
    }

    private void SaveHistory()
    {
        try
        {
            // When _shell is null, the null-conditional call skips the whole call, arguments
            // included.
            _shell?.SaveHistory(Path.Combine(_shell.Folder, HistoryFile));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't save history.txt: " + exception.Message);
        }
    }

    private void RunAutoexec()
    {
        var path = Path.Combine(_shell.Folder, AutoexecFile);
        try
        {
            // On the first run a commented template is written and nothing is executed; the next
            // join runs whatever the user has added.
            if (!File.Exists(path))
            {
                File.WriteAllText(path,
                    "// Bubble Shell runs these commands every time you enter the world.\n"
                    + "// One command per line; lines starting with // are skipped. For example:\n"
                    + "// fps on\n"
                    + "// bighead on\n"
                    + "// echo welcome back!\n");
                return;
            }
            // Run as exec runs a file: not quietly, so what the commands print shows.
            _shell.RunText(File.ReadAllText(path), false);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't run autoexec.cfg: " + exception.Message);
        }
    }

    // Drawing ---------------------------------------------------------------

    private float _fps;
    /// <summary>
    /// The frame count and the time the current half-second window started; CountFps turns them
    /// into _fps.
    /// </summary>
    private int _fpsFrames;
    private float _fpsSince;

    private void Draw()
    {
        var playing = Game.InWorld;
        // _slide heads toward 1 while open in the world and toward 0 otherwise.
        _slide = Mathf.MoveTowards(_slide, _open && playing ? 1f : 0f, Time.unscaledDeltaTime / SlideSeconds);

        var fps = InfoCommands.ShowFps && playing ? Mathf.Max(_fps, 0.5f) : 0f;
        // Without a TextScale setting, the scale follows screen height: 1080 gives 2, 720 gives 1
        // (1.33 rounded), 2160 gives 4, never below 1.
        var scale = S.TextScale.Value > 0 ? S.TextScale.Value : Mathf.Max(1, Mathf.RoundToInt(2f * Screen.height / 1080f));
        // The view stays shown while the frame rate display is on, even with the bar slid away;
        // the 0.5 minimum on fps keeps that reading above zero.
        if (!playing || PanelStack.Hidden || (_slide <= 0f && fps <= 0f))
        {
            _view?.Hide();
            IsMouseOver = false;
            _blocker.Update(false, Rect.zero);
            return;
        }

        View.Show(_slide, S.Height.Value, S.Opacity.Value, scale, S.Bubbles.Value, fps);
        // Text is only rebuilt while some of the bar is showing.
        if (_slide > 0f)
        {
            View.SetOutput(OutputText());
            View.SetTitle(TitleText());
            var line = InputText(out var caret);
            // The caret shows for the first 0.55 s of each second after the last edit.
            var blink = (Time.unscaledTime - _typedAt) % 1f < 0.55f;
            View.SetInput(line, caret, KeysToShell && blink);
        }

        var claims = _slide > 0f;
        IsMouseOver = claims && ClickBlocker.MouseIn(View.ScreenRect);
        // The blocker takes the bar's screen rect while any of it is showing, and nothing when it
        // is hidden.
        _blocker.Update(claims, View.ScreenRect);
    }

    /// <summary>The latest Rows lines, newest at the bottom; PageUp moves up from there.</summary>
    private string OutputText()
    {
        var lines = _shell.Lines;
        var end = Math.Max(0, lines.Count - _scroll);
        var start = Math.Max(0, end - View.Rows);
        var output = new StringBuilder();
        for (var i = start; i < end; i++)
        {
            if (i > start)
            {
                output.Append('\n');
            }
            output.Append(lines[i]);
        }
        return output.ToString();
    }

    private string TitleText()
    {
        // The title shows how far back you are and whether jobs are running.
        var back = _scroll > 0 ? $"↓ {_scroll} newer (PageDown)   " : "";
        var stop = _shell.RunningJobs > 0 ? "Ctrl+C stops   " : "";
        return Shell.Colored(Shell.DimColor, Shell.Escape(back + stop + "Bubble Shell 0.1.0"));
    }

    /// <summary>The input line, scrolled so the caret stays on it; caret gets the character position.</summary>
    private string InputText(out int caret)
    {
        // With no keys and nothing typed, a hint replaces the line. The back-quote key shows as
        // "`", other keys by their enum name, and with no key only the click is mentioned.
        if (!KeysToShell && _input.Length == 0)
        {
            caret = Shell.Prompt.Length;
            var key = S.ConsoleKey.Value switch
            {
                KeyCode.BackQuote => "`",
                KeyCode.None => null,
                var other => other.ToString(),
            };
            return Shell.Colored(Shell.DimColor, Shell.Escape(Shell.Prompt +
                (key != null ? "click here or press " + key + " to type" : "click here to type")));
        }

        // _shift keeps the caret between _shift and _shift + fits. With fits 10, a 30-character
        // line and the caret at 25, _shift becomes 15, characters 15 to 25 show, and the caret
        // sits at prompt length + 10.
        var fits = Math.Max(4, View.Columns - Shell.Prompt.Length - 1);
        _caret = Mathf.Clamp(_caret, 0, _input.Length);
        if (_caret < _shift)
        {
            _shift = _caret;
        }
        if (_caret > _shift + fits)
        {
            _shift = _caret - fits;
        }
        // _shift stays inside the line, and drops to 0 whenever the whole line fits.
        _shift = Mathf.Clamp(_shift, 0, Math.Max(0, _input.Length - 1));
        if (_input.Length <= fits)
        {
            _shift = 0;
        }

        var visible = _input.Substring(_shift, Math.Min(fits + 1, _input.Length - _shift));
        caret = Shell.Prompt.Length + _caret - _shift;
        var ink = KeysToShell ? Shell.BrightColor : Shell.DimColor;
        return Shell.Colored(Shell.DimColor, Shell.Prompt) + Shell.Colored(ink, Shell.Escape(visible));
    }

    private void CountFps()
    {
        _fpsFrames++;
        var now = Time.unscaledTime;
        // Every half second or more, frames are divided by the time elapsed: 30 frames over 0.5 s
        // gives 60.
        if (now - _fpsSince >= 0.5f)
        {
            _fps = _fpsFrames / (now - _fpsSince);
            _fpsFrames = 0;
            _fpsSince = now;
        }
    }
}
