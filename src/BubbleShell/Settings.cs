/*
 * Binds each of the mod's options to the given ConfigFile under a section and key. Bind returns
 * the value already saved in the file when there is one, and otherwise the default. Entries with
 * an AcceptableValueRange are held within that range by BepInEx, so for example a Height of 1.5
 * ends up at 0.9. Plugin creates a single instance in Awake and shares it through a static field.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BubbleShell
{
    internal sealed class Settings
    {
        public readonly ConfigEntry<KeyCode> ConsoleKey;
        public readonly ConfigEntry<float> Height;
        public readonly ConfigEntry<float> Opacity;
        public readonly ConfigEntry<int> TextScale;
        public readonly ConfigEntry<bool> PixelFont;
        public readonly ConfigEntry<bool> Bubbles;
        public readonly ConfigEntry<bool> ShowIcon;

        public Settings(ConfigFile config)
        {
            // The KeyCode is saved in the file by its enum name.
            ConsoleKey = config.Bind("Keys", "ConsoleKey", KeyCode.BackQuote,
                "Opens and closes the console. BackQuote is the ` key (left of 1 on US keyboards). " +
                "If your keyboard has no such key, pick another here, or click the bubble icon.");
            Height = config.Bind("Look", "Height", 0.4f,
                new ConfigDescription("How far down the console drops, as a part of the screen's height (0.4 = 40%).",
                    new AcceptableValueRange<float>(0.2f, 0.9f)));
            Opacity = config.Bind("Look", "Opacity", 0.85f,
                new ConfigDescription("How dark the console's background is: 1 hides the game behind it, 0.3 barely shades it.",
                    new AcceptableValueRange<float>(0.3f, 1f)));
            // 0 is a valid value meaning automatic, so the range starts at 0 rather than 1. The
            // automatic choice is made where the text is drawn, not here.
            TextScale = config.Bind("Look", "TextScale", 0,
                new ConfigDescription("How big the text is: screen pixels per pixel of the font. 0 picks one by itself " +
                    "(2 on a 1080p screen, 3 at 1440p). Whole numbers keep the pixels crisp.",
                    new AcceptableValueRange<int>(0, 8)));
            PixelFont = config.Bind("Look", "PixelFont", true,
                "Use the Monogram pixel font that comes with the mod. Off uses the game's own font instead.");
            Bubbles = config.Bind("Look", "Bubbles", true,
                "Little bubbles drift up behind the text.");
            ShowIcon = config.Bind("Look", "ShowIcon", true,
                "Show a bubble icon in the row of mod icons at the bottom-right. Clicking it opens and closes the console.");
        }

        /// <summary>
        /// Only builds the path, a BubbleShell folder inside BepInEx's config folder. Nothing here
        /// creates it.
        /// </summary>
        public static string DataFolder() => Path.Combine(Paths.ConfigPath, "BubbleShell");
    }
}
