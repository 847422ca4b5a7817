using System;

namespace OnTogetherMods.Shared;

/// The mods' panels, as one stack that a mod can hide all at once. Kept in the AppDomain, so every
/// mod's copy of this file reads the same flag.
internal static class PanelStack
{
    public const string HiddenKey = "OnTogetherMods.PanelStack.Hidden"; // bool

    /// True while a mod has hidden every mod's panels.
    public static bool Hidden => AppDomain.CurrentDomain.GetData(HiddenKey) is bool hidden && hidden;
}
