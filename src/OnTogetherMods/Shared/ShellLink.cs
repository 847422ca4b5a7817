using System;
using System.Collections;
using UnityEngine;

namespace OnTogetherMods.Shared;

/// How other mods talk to BubbleShell without a compile-time dependency: paste this file
/// into your mod and call Add. Commands go into a table kept in the AppDomain, which
/// BubbleShell reads.
/// Run gets the command's words and returns a string or null. Complete gets the
/// command's words and the index being finished: return the candidates.
internal static class ShellLink
{
    /// <summary>
    /// The order of entries in each object[] must match the index constants below.
    /// </summary>
    public const string CommandsKey = "OnTogetherMods.BubbleShell.Commands"; // string -> object[] { mod, usage, help, run, complete }
    public const int ModIndex = 0, UsageIndex = 1, HelpIndex = 2, RunIndex = 3, CompleteIndex = 4, Size = 5;

    public static void Add(string name, string mod, string usage, string help,
        Func<string[], string> run, Func<string[], int, string[]> complete = null)
    {
        // Names are stored lowercase. A second Add with the same name replaces the first.
        Table()[name.ToLowerInvariant()] = new object[] { mod, usage, help, run, complete };
    }

    /// A counter kept in the AppDomain; HandBackKeys adds one.
    public const string HandBackKey = "OnTogetherMods.BubbleShell.HandBack"; // int, a count

    /// <summary>
    /// Missing or non-int data counts as 0, so the first call stores 1.
    /// </summary>
    public static void HandBackKeys() =>
        AppDomain.CurrentDomain.SetData(HandBackKey, (AppDomain.CurrentDomain.GetData(HandBackKey) is int n ? n : 0) + 1);

    public static int HandBackCount => AppDomain.CurrentDomain.GetData(HandBackKey) is int n ? n : 0;

    /// BubbleShell stamps this while its console field is focused: a mod can refuse its own
    /// keybinds until the frame after, so typing a letter into console never reaches anything else.
    public const string TypingKey = "OnTogetherMods.BubbleShell.TypingFrame"; // UnityEngine.Time.frameCount, int

    /// <summary>
    /// This is also true on the frame after the stamp, so a mod whose Update runs before this
    /// frame's stamp still sees the last one.
    /// </summary>
    public static bool ConsoleTyping =>
        AppDomain.CurrentDomain.GetData(TypingKey) is int frame && Time.frameCount - frame <= 1;

    public static void MarkConsoleTyping() => AppDomain.CurrentDomain.SetData(TypingKey, Time.frameCount);

    /// The shared table BubbleShell reads, kept in the AppDomain so every plugin sees the same one.
    public static System.Collections.Hashtable Table()
    {
        // Only mscorlib types (Hashtable, object[], Func) go in. Each mod compiles its own copy of
        // this file, so its own types would not match across assemblies.
        var table = AppDomain.CurrentDomain.GetData(CommandsKey) as System.Collections.Hashtable;
        if (table == null)
        {
            // Whichever caller arrives first creates the table, and every later caller gets that
            // same instance.
            table = new System.Collections.Hashtable();
            AppDomain.CurrentDomain.SetData(CommandsKey, table);
        }
        return table;
    }
}
