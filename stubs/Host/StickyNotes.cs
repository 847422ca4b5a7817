using System.Collections.Generic;
using BepInEx;
using OnTogetherMods.Shared;
using UnityEngine;

namespace Host;

/// Another mod, as small as one gets: a panel of notes with an icon on the bar, its own key, and a
/// command in the console through ShellLink.
[BepInPlugin("example.host.stickynotes", "Sticky Notes", "1.2.0")]
public sealed class StickyNotes : BaseUnityPlugin
{
    private static readonly string[] Pixels =
    {
        "................", ".KKKKKKKKKKKKK..", ".KWWWWWWWWWWWK..", ".KWNNNNNNNNNWK..",
        ".KWWWWWWWWWWWK..", ".KWNNNNNNNWWWK..", ".KWWWWWWWWWWWK..", ".KWNNNNNNNNNWK..",
        ".KWWWWWWWWWWWK..", ".KWNNNNNWWWWWK..", ".KWWWWWWWWWWKK..", ".KWWWWWWWWWKK...",
        ".KKKKKKKKKKK....", "................", "................", "................",
    };

    private readonly List<string> _notes = new();

    public bool Open { get; private set; }

    private void Awake()
    {
        IconBar.Patch();
        ShellLink.Add("note", "Sticky Notes", "note <text>", "Pins a note on the Sticky Notes board.", Note);
    }

    private string Note(string[] words)
    {
        if (words.Length == 0) return "! Pin what? note <text>";
        _notes.Add(string.Join(" ", words));
        return $"Pinned: {string.Join(" ", words)}\n! Notes are gone when the game closes.\n~ {_notes.Count} on the board; F8 opens it.";
    }

    private void Update()
    {
        // Its own key, held off while the console is being typed in.
        if (Input.GetKeyDown(KeyCode.F8) && !ShellLink.ConsoleTyping) Toggle();
    }

    private void OnGUI()
    {
        if (IconBar.Draw("StickyNotes", 50, Pixels, Open ? IconBar.State.Active : IconBar.State.Available, "Sticky Notes", KeyCode.F8) == IconBar.Click.Left)
            Toggle();
        if (Open) GUI.Box(new Rect(1500, 600, 380, 200), "Sticky Notes: " + (_notes.Count == 0 ? "no notes" : string.Join(" / ", _notes)));
    }

    private void Toggle()
    {
        Open = !Open;
        // Typing goes to this panel now, not the console.
        if (Open) ShellLink.HandBackKeys();
        Logger.LogInfo(Open ? "Panel open." : "Panel closed.");
    }
}
