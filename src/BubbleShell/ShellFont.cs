using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace BubbleShell
{
    /// <summary>
    /// The console's own font: the Monogram pixel face, read from monogram-extended.ttf beside the
    /// DLL and turned into a TextMesh Pro font at runtime.
    ///
    /// A crisp, point-sampled face is tried first and kept only if its atlas looks right; otherwise
    /// a smooth distance-field face is made. If neither can be made, the console keeps the game's font.
    /// </summary>
    internal static class ShellFont
    {
        public const string FileName = "monogram-extended.ttf";

        /// <summary>The size the crisp face is baked at.</summary>
        public const float PixelsPerEm = 16f;

        public const float Advance = 6f;

        /// <summary>
        /// Together with _tried, a failed load is never retried, and Destroy leaves Get returning
        /// null from then on.
        /// </summary>
        private static TMP_FontAsset _font;
        private static bool _tried;

        // The fallback is the game's name tag font, added once it is there.
        private static bool _fallbackAdded;

        public static bool IsPixelFont => _font != null;

        /// <summary>The baked font, or null to let the console keep the game's own.</summary>
        public static TMP_FontAsset Get()
        {
            if (!_tried)
            {
                _tried = true;
                // The setting is read only on the first call, so later changes to it have no
                // effect here.
                if (Plugin.Settings.PixelFont.Value) Load();
            }

            // Added when the font is asked for rather than when the file is read, since the game's
            // own fonts may not be there yet at that point.
            if (_font != null && !_fallbackAdded)
            {
                // The fallback lets characters Monogram lacks draw in the game's font. The flag is
                // set only once that font exists, so each call tries again until it does.
                var nameTagFont = OnTogetherMods.Shared.PlayerNames.NameTagFont();
                if (nameTagFont != null) { _fallbackAdded = true; _font.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset> { nameTagFont }; }
            }

            // The crisp face wants point sampling on its atlases. Reset only when it changed.
            if (_font != null && Crisp)
            {
                // Atlases can be added as new characters are drawn, so every call checks them all.
                foreach (var atlas in _font.atlasTextures)
                    if (atlas != null && atlas.filterMode != FilterMode.Point) atlas.filterMode = FilterMode.Point;
            }

            return _font;
        }

        /// <summary>True when the crisp, point-sampled face was made.</summary>
        public static bool Crisp { get; private set; }

        private static void Load()
        {
            var file = Path.Combine(Plugin.ModFolder, FileName);
            if (!File.Exists(file))
            {
                Plugin.Log.LogWarning("monogram-extended.ttf isn't beside the DLL, so the console uses the game's font.");
                return;
            }

            try
            {
                // The crisp face: glyphs drawn as colour bitmaps, kept only if the atlas check passes.
                if (Shader.Find("TextMeshPro/Sprite") is Shader pixel)
                {
                    // The size rounds PixelsPerEm to 16, with 2 pixels of padding on a 512 by 512
                    // atlas.
                    var font = TMP_FontAsset.CreateFontAsset(file, 0, (int)(PixelsPerEm + 0.5f), 2, GlyphRenderMode.COLOR_HINTED, 512, 512);
                    if (font != null && LooksRight(font))
                    {
                        _font = font;
                        Crisp = true;
                        Name("crisp pixels");
                        return;
                    }

                    // A face that failed the check is destroyed so its atlas isn't left behind.
                    if (font != null) UnityEngine.Object.Destroy(font);
                }

                // The smooth face: a distance-field font drawn by the mobile distance field shader.
                if (Shader.Find("TextMeshPro/Mobile/Distance Field") is Shader sdf)
                {
                    // Sampled at 64 points with 6 pixels of padding, since a distance field needs
                    // room around each glyph.
                    var font = TMP_FontAsset.CreateFontAsset(file, 0, 64, 6, GlyphRenderMode.SDFAA, 1024, 1024);
                    if (font != null)
                    {
                        _font = font;
                        Name("smooth edges");
                        return;
                    }
                }

                Plugin.Log.LogWarning("Couldn't make the pixel font, so the console uses the game's font.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't load the pixel font (" + ex.Message + "), so the console uses the game's font.");
                // Leaves Get returning null even if the exception came after a face was stored.
                _font = null;
            }
        }

        private static void Name(string how)
        {
            _font.name = "BubbleShell Monogram";
            Plugin.Log.LogInfo("Loaded the Monogram pixel font (" + how + ").");
        }

        // Draws one letter into the atlas and counts the inked pixels and the white ones.
        private static bool LooksRight(TMP_FontAsset font)
        {
            try
            {
                // Drawing one glyph is what puts pixels in the atlas to count. "M" has plenty of
                // ink.
                if (!font.TryAddCharacters("M", out var lost, false) || !string.IsNullOrEmpty(lost))
                {
                    Plugin.Log.LogInfo("Crisp pixel font: couldn't draw a letter.");
                    return false;
                }

                var atlas = font.atlasTextures != null && font.atlasTextures.Length > 0 ? font.atlasTextures[0] : null;
                // GetPixels32 needs a readable texture, so an unreadable atlas fails the check
                // rather than throwing.
                if (atlas == null || !atlas.isReadable) { Plugin.Log.LogInfo("Crisp pixel font: can't read its atlas."); return false; }

                var inked = 0;
                var white = 0;
                var pixels = atlas.GetPixels32();
                foreach (var p in pixels)
                {
                    if (p.a <= 128) continue;
                    inked++;
                    // White means all three channels above 200. With 200 inked pixels, at least
                    // 180 must be white for the check below to pass.
                    if (p.r > 200 && p.g > 200 && p.b > 200) white++;
                }

                Plugin.Log.LogInfo(string.Format("Crisp pixel font check: {0} inked pixels, {1} white.", inked, white));

                // At least nine in ten inked pixels must be white.
                return inked > 0 && white * 100 >= inked * 90;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("Crisp pixel font check failed: " + ex.Message);
                return false;
            }
        }

        public static void Destroy()
        {
            if (_font != null)
            {
                // _tried and Crisp are not reset, so the font is not made again after this.
                UnityEngine.Object.Destroy(_font);
                _font = null;
            }
        }
    }
}
