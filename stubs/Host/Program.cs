/*
 * Lets the plug-ins be driven from text lines. Start points BepInEx's paths at a root, builds
 * World, adds every plug-in class of BubbleShell.Plugin's assembly and of this one to one manager
 * object, and runs 0.1 s of frames. It must come before Step, and because Unity's state here is
 * static it runs once per process. Step turns a plain line into key presses: each character is
 * held down for one frame with inputString set, then released for one. It then presses Return and
 * runs half-second batches until the Title text no longer contains "Ctrl+C stops" or 30 s have
 * passed; a line starting with ':' runs a directive instead. Changes builds Screen's sections by
 * finding text and image objects by name, and uses _shown and _chatShown to report only sections
 * that differ from the last report, only rows that scrolled into the output, and only chat
 * messages not yet shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host;

/// The host example: does BepInEx's, Unity's and the game's part. It loads the plug-ins as BepInEx
/// would, builds a small world, and runs frames from typed steps, then tells what changed on screen.
public sealed class HostExample
{
    public const float FrameSeconds = 1f / 60f;

    private readonly Dictionary<string, string> _shown = new();
    private int _chatShown;

    /// Unity's world is one per process, and so is the host.
    public static HostExample Start(string root)
    {
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        UnityEngine.Screen.width = 1920;
        UnityEngine.Screen.height = 1080;
        Application.version = "host example";
        Application.unityVersion = "stand-in";
        World.Build();
        Chainloader.LoadPlugins(new[] { typeof(BubbleShell.Plugin).Assembly, typeof(HostExample).Assembly });
        var host = new HostExample();
        host.Frames(0.1f);
        return host;
    }

    public static int Main(string[] args)
    {
        var at = Array.IndexOf(args, "--root");
        var host = Start(at >= 0 && at + 1 < args.Length ? args[at + 1] : "BepInEx");
        Console.Write(host.Changes());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Console.Write(host.Step(line));
        }
        return 0;
    }

    /// One step: a plain line is typed and entered, a line starting with ':' is a directive.
    /// Returns what changed on screen.
    public string Step(string line)
    {
        if (!line.StartsWith(":"))
        {
            Type(line);
            Press(KeyCode.Return, "\n");
            // Frames run until no command is running, at most 30 s of game time.
            var waited = 0f;
            do { Frames(0.5f); waited += 0.5f; }
            while (waited < 30f && (Read("Title") ?? "").Contains("Ctrl+C stops"));
            return Changes();
        }
        var space = line.IndexOf(' ');
        var directive = space < 0 ? line : line.Substring(0, space);
        var rest = space < 0 ? "" : line.Substring(space + 1);
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var extra = "";
        switch (directive)
        {
            case ":type": Type(rest); break;
            case ":key":
                foreach (var word in words) extra += KeyCombo(word);
                break;
            case ":wait": Frames(float.Parse(rest, CultureInfo.InvariantCulture)); break;
            case ":mouse": Mouse(words); break;
            case ":click":
                // The mouse comes to rest there a frame before the button goes down, as a hand does.
                Mouse(words);
                Frames(FrameSeconds);
                Press(KeyCode.Mouse0, "");
                break;
            case ":wheel":
                Input.mouseScrollDelta = new Vector2(0, float.Parse(rest, CultureInfo.InvariantCulture));
                Frames(FrameSeconds);
                break;
            case ":paste": GUIUtility.systemCopyBuffer = rest; break;
            case ":menu":
                var ui = MonoSingleton<UIManager>.I;
                if (ui == null) return "(no game menus outside a world)\n";
                ui.IsMenuOpen = !ui.IsMenuOpen;
                extra = $"(a game menu: {(ui.IsMenuOpen ? "open" : "closed")})\n";
                break;
            case ":leave": World.Leave(); break;
            case ":join": World.Build(); break;
            case ":hide": extra = Flag("OnTogetherMods.PanelStack.Hidden", "the mods' panels hidden"); break;
            case ":swarm": extra = Flag("OnTogetherMods.DeskSwarm.Piloting", "Desk Swarm piloting"); break;
            case ":world": extra = Describe(); break;
            default: return "(no directive " + directive + ")\n";
        }
        Frames(FrameSeconds);
        return extra + Changes();
    }

    private void Type(string text)
    {
        foreach (var c in text)
        {
            var shift = char.IsUpper(c);
            var key = Enum.IsDefined(typeof(KeyCode), (int)char.ToLowerInvariant(c)) ? (KeyCode)char.ToLowerInvariant(c) : KeyCode.None;
            if (shift) Input.SetKey(KeyCode.LeftShift, true);
            Press(key, c.ToString());
            if (shift) Input.SetKey(KeyCode.LeftShift, false);
        }
    }

    /// A key down for one frame and up for the next; text is what it types.
    private void Press(KeyCode key, string text)
    {
        if (key != KeyCode.None) Input.SetKey(key, true);
        Input.inputString = text;
        Frames(FrameSeconds);
        if (key != KeyCode.None) Input.SetKey(key, false);
        Frames(FrameSeconds);
    }

    /// A KeyCode by Unity's name, with held modifiers before it: Ctrl+C, Shift+Tab.
    private string KeyCombo(string combo)
    {
        var parts = combo.Split('+');
        var held = new List<KeyCode>();
        foreach (var modifier in parts.Take(parts.Length - 1))
        {
            var code = modifier.ToLowerInvariant() switch
            {
                "ctrl" or "control" => KeyCode.LeftControl,
                "shift" => KeyCode.LeftShift,
                "alt" => KeyCode.LeftAlt,
                "cmd" or "command" => KeyCode.LeftCommand,
                _ => KeyCode.None,
            };
            if (code == KeyCode.None) return $"(no modifier {modifier})\n";
            held.Add(code);
        }
        if (!Enum.TryParse(parts[parts.Length - 1], true, out KeyCode key) || int.TryParse(parts[parts.Length - 1], out _))
            return $"(no key {parts[parts.Length - 1]})\n";
        foreach (var code in held) Input.SetKey(code, true);
        Press(key, key == KeyCode.Return ? "\n" : key == KeyCode.Backspace ? "\b" : "");
        foreach (var code in held) Input.SetKey(code, false);
        return "";
    }

    /// X and Y as the screen shows them, from the top-left.
    private static void Mouse(string[] words) =>
        Input.mousePosition = new Vector3(float.Parse(words[0], CultureInfo.InvariantCulture),
            UnityEngine.Screen.height - float.Parse(words[1], CultureInfo.InvariantCulture), 0);

    private static string Flag(string key, string what)
    {
        var on = !(AppDomain.CurrentDomain.GetData(key) is bool b && b);
        AppDomain.CurrentDomain.SetData(key, on);
        return $"({what}: {(on ? "on" : "off")})\n";
    }

    public void Frames(float seconds)
    {
        for (var t = 0f; t < seconds - 0.0001f; t += FrameSeconds) EngineLoop.Frame(FrameSeconds);
    }

    // Reading the screen -------------------------------------------------------------------

    /// The text a console text object shows, tags stripped; null when it isn't shown.
    public string Read(string name)
    {
        var text = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name);
        return text != null ? Plain(text.text ?? "") : null;
    }

    /// Everything the screen shows, a section at a time.
    public Dictionary<string, string> Screen()
    {
        var screen = new Dictionary<string, string>();
        var images = Object.FindObjectsByType<Image>(FindObjectsSortMode.None);
        var panel = images.FirstOrDefault(i => i.name == "Panel");
        if (panel == null) screen["console"] = "console: hidden";
        else
        {
            var rect = (RectTransform)panel.transform;
            screen["console"] = $"console: {rect.sizeDelta.y - rect.anchoredPosition.y:0} of {rect.sizeDelta.y:0} px shown, opacity {panel.color.a:0.00}, "
                                + $"{images.Count(i => i.name == "Bubble")} bubbles, {Font()}";
            screen["title"] = "title  | " + Read("Title");
            screen["output"] = string.Concat((Read("Output") ?? "").Split('\n').Select(row => "output | " + row + "\n")).TrimEnd('\n');
            screen["input"] = "input  | " + InputLine();
        }
        screen["fps"] = Read("Fps") is string fps ? "fps box: " + fps : "fps box: hidden";
        screen["gui"] = string.Join("\n", GUI.Items.Select(i =>
            $"gui: {i.Kind} {i.Text} at {i.Rect.x:0},{i.Rect.y:0} {i.Rect.width:0}x{i.Rect.height:0}"));
        return screen;
    }

    /// The output's font and size, and the font it falls back to.
    private static string Font()
    {
        var output = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).First(t => t.name == "Output");
        var font = output.font;
        var fallback = font != null ? font.fallbackFontAssetTable.FirstOrDefault() : null;
        return $"font {(font != null ? font.name : "(none)")}{(fallback != null ? " then " + fallback.name : "")} at {output.fontSize:0}";
    }

    /// The input line, with | where the caret is while it is drawn.
    private string InputLine()
    {
        var input = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).First(t => t.name == "Input");
        var line = Plain(input.text ?? "");
        var caret = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).FirstOrDefault(i => i.name == "Caret");
        if (caret == null || !caret.enabled) return line;
        var x = ((RectTransform)caret.transform).anchoredPosition.x;
        var info = input.textInfo;
        var at = Enumerable.Range(0, info.characterCount).FirstOrDefault(i => Mathf.Round(info.characterInfo[i].origin) >= x - 0.5f, info.characterCount);
        return at <= line.Length ? line.Insert(at, "|") : line;
    }

    /// What changed since the last time, and new chat.
    public string Changes()
    {
        var changes = new StringBuilder();
        foreach (var section in Screen())
        {
            if (_shown.TryGetValue(section.Key, out var before) && before == section.Value) continue;
            _shown[section.Key] = section.Value;
            var shown = section.Key == "output" && before != null ? NewRows(before.Split('\n'), section.Value.Split('\n')) : section.Value;
            if (shown.Length > 0) changes.Append(shown).Append('\n');
        }
        var chat = Object.FindAnyObjectByType<ChatChannel>();
        if (chat != null)
        {
            foreach (var message in chat.Messages.Skip(_chatShown)) changes.Append("chat: ").Append(Plain(message)).Append('\n');
            _chatShown = chat.Messages.Count;
        }
        return changes.ToString();
    }

    /// The rows that scrolled in at the bottom, or all of them when the old ones changed.
    private static string NewRows(string[] before, string[] now)
    {
        for (var kept = Math.Min(before.Length, now.Length); kept > 0; kept--)
            if (before.Skip(before.Length - kept).SequenceEqual(now.Take(kept)))
                return string.Join("\n", now.Skip(kept));
        return string.Join("\n", now);
    }

    /// Each player, the activities and the chat log.
    public static string Describe()
    {
        var world = new StringBuilder();
        foreach (var p in Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
        {
            var at = p.transform.position;
            var focus = p.GetComponent<PlayerFocusController>();
            var head = p.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
            var body = p.GetComponentsInChildren<Transform>(true).First(t => t.name == "Model");
            var emotes = p.GetComponent<EmoteController>();
            world.Append(string.Format(CultureInfo.InvariantCulture, "world: {0} at {1:0.0} {2:0.0} {3:0.0}, facing {4:0}, head {5:0.##}, body {6:0.##}, {7}{8}\n",
                Plain(p.PlayerNameText.text), at.x, at.y, at.z, p.transform.eulerAngles.y, head.localScale.x, body.localScale.x,
                focus.IsFocus ? "sitting at the " + focus.Current.name.ToLowerInvariant() : "standing",
                emotes != null && emotes.Playing >= 0 ? ", emote " + emotes.Emotes[emotes.Playing] : ""));
        }
        foreach (var a in Object.FindObjectsByType<FocusActivity>(FindObjectsSortMode.None))
            world.Append(string.Format(CultureInfo.InvariantCulture, "world: {0} ({1}) at {2:0.0} {3:0.0} {4:0.0}\n",
                a.name.ToLowerInvariant(), a.Type, a.transform.position.x, a.transform.position.y, a.transform.position.z));
        var painter = Object.FindAnyObjectByType<QuadPainterGPU>();
        if (painter != null) world.Append($"world: the whiteboard has {painter.Strokes} strokes\n");
        var chat = Object.FindAnyObjectByType<ChatChannel>();
        if (chat != null) world.Append($"world: chat log has {chat.Messages.Count} messages, chat box holds \"{MonoSingleton<UIManager>.I.MessageInput.text}\"\n");
        if (world.Length == 0) world.Append("world: nobody (not in a world)\n");
        return world.ToString();
    }

    /// Rich text as it reads: tags dropped, and what <noparse> holds kept as it is.
    public static string Plain(string rich)
    {
        var plain = new StringBuilder();
        var noparse = false;
        for (var i = 0; i < rich.Length; i++)
        {
            var end = rich[i] == '<' ? rich.IndexOf('>', i) : -1;
            if (end > i)
            {
                var tag = rich.Substring(i + 1, end - i - 1).ToLowerInvariant();
                if (noparse ? tag == "/noparse" : !tag.Contains('<'))
                {
                    noparse = !noparse && tag == "noparse";
                    i = end;
                    continue;
                }
            }
            plain.Append(rich[i]);
        }
        return plain.ToString();
    }
}
