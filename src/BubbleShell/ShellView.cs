/*
 * Builds and drives a screen-overlay shell made of TextMeshPro texts on one canvas: a panel that
 * slides down from the top edge holding the output, title, input line with caret, a bottom edge
 * line and drifting bubble sprites, plus a separate fps box. The constructor creates the whole
 * hierarchy once and leaves it inactive. Show must be called every frame the shell is visible: it
 * restyles when font, scale or height change, positions the panel for the slide amount, moves
 * bubbles and updates the fps text. The Set methods only push changed strings into the texts, and
 * Destroy releases the hierarchy, sprite and texture.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BubbleShell
{
    // The drop-down shell panel with its bubbles and the fps box.
    internal sealed class ShellView
    {
        // The color flag that all color render modes share.
        private const UnityEngine.TextCore.LowLevel.GlyphRenderMode ColorGlyphs =
            (UnityEngine.TextCore.LowLevel.GlyphRenderMode)0x10000;

        /// <summary>
        /// Runs before each text mesh is drawn. For visible glyphs whose font atlas carries the
        /// color flag, it writes the character's color into all four quad vertices, in linear space
        /// when the text's private linear flag is set, while keeping the alpha already in the mesh.
        /// Glyphs with bad material or vertex indices are skipped instead of throwing.
        /// </summary>
        static void Recolor(TMPro.TMP_TextInfo info)
        {
            if (info == null || info.characterInfo == null || info.meshInfo == null) return;
            var linear = info.textComponent != null && LinearColors(info.textComponent);
            for (var i = 0; i < info.characterCount && i < info.characterInfo.Length; i++)
            {
                var character = info.characterInfo[i];
                if (!character.isVisible || character.fontAsset == null) continue;
                if ((character.fontAsset.atlasRenderMode & ColorGlyphs) == 0) continue;
                var materialIndex = character.materialReferenceIndex;
                if (materialIndex < 0 || materialIndex >= info.meshInfo.Length) continue;
                var colors = info.meshInfo[materialIndex].colors32;
                var vertex = character.vertexIndex;
                if (colors == null || vertex < 0 || vertex + 3 >= colors.Length) continue;
                var color = character.color;
                if (linear) color = ((Color)color).linear;
                color.a = colors[vertex].a;
                colors[vertex] = color;
                colors[vertex + 1] = color;
                colors[vertex + 2] = color;
                colors[vertex + 3] = color;
            }
        }

        /// <summary>
        /// Harmony field reference that reads TMP_Text's private m_ConvertToLinearSpace flag, which
        /// Recolor uses to choose between raw and linear vertex colors.
        /// </summary>
        static readonly AccessTools.FieldRef<TMPro.TMP_Text, bool> LinearColors =
            AccessTools.FieldRefAccess<TMPro.TMP_Text, bool>("m_ConvertToLinearSpace");

        /// <summary>
        /// 8x8 sprite mask: 'L' and 'W' cells become opaque white pixels and '.' cells become
        /// transparent, so the bubble color comes only from each Image's tint.
        /// </summary>
        static readonly string[] BubblePixels =
        {
            "..LLLL..",
            ".L....L.",
            "L.W....L",
            "L.W....L",
            "L......L",
            "L......L",
            ".L....L.",
            "..LLLL..",
        };

        static readonly Color PanelColor = new Color(0.035f, 0.075f, 0.085f);
        static readonly Color EdgeColor = new Color(0.56f, 0.89f, 0.85f, 0.8f);
        static readonly Color CaretColor = new Color(0.56f, 0.89f, 0.85f, 0.9f);
        static readonly Color FpsBack = new Color(0.035f, 0.075f, 0.085f, 0.7f);
        static readonly Color[] BubbleColors =
        {
            new Color(0.72f, 0.95f, 0.93f),
            new Color(1f, 0.78f, 0.87f),
            new Color(0.85f, 0.79f, 1f),
        };

        /// <summary>
        /// Fixed pool size; bubbles are reused by respawning, never added or removed after
        /// construction.
        /// </summary>
        const int BubbleCount = 14;

        readonly GameObject _root;
        readonly RectTransform _panel;
        readonly Image _panelImage;
        readonly RectTransform _edge;
        readonly RectTransform _bubbleLayer;
        readonly RectTransform _outputArea;
        readonly TMPro.TextMeshProUGUI _output;
        readonly TMPro.TextMeshProUGUI _input;
        readonly TMPro.TextMeshProUGUI _title;
        readonly RectTransform _fpsBox;
        readonly TMPro.TextMeshProUGUI _fps;
        readonly RectTransform _caret;
        readonly Image _caretImage;
        readonly Texture2D _bubbleTexture;
        readonly Sprite _bubbleSprite;

        TMPro.TMP_FontAsset _font;
        string _outputText;
        string _inputText;
        string _titleText;
        string _fpsText;
        /// <summary>
        /// Both start at -1 so the first Show always sees a change and runs Restyle before anything
        /// is drawn.
        /// </summary>
        int _scale = -1;
        float _panelHeight = -1;

        readonly List<Bubble> _bubbles = new List<Bubble>();

        /// <summary>
        /// Builds every object up front and caches references, so later frames only move and retext
        /// them and never create objects.
        /// </summary>
        public ShellView()
        {
            _root = new GameObject("OnTogetherMods BubbleShell");
            // Keeps the shell alive across scene loads; it is only removed by Destroy.
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high overlay sorting order so the shell draws above canvases with lower order.
            canvas.sortingOrder = 32766;

            _panel = NewRect("Panel", _root.transform);
            _panel.anchorMin = new Vector2(0, 1);
            _panel.anchorMax = new Vector2(1, 1);
            _panel.pivot = new Vector2(0.5f, 1);
            _panelImage = _panel.gameObject.AddComponent<Image>();
            _panelImage.raycastTarget = false;
            // Clips the bubbles and all panel children to the panel rect, so bubbles leaving the
            // top and the slid-up part of the panel stay hidden.
            _panel.gameObject.AddComponent<RectMask2D>();

            _bubbleTexture = MakeBubbleTexture();
            _bubbleSprite = Sprite.Create(_bubbleTexture, new Rect(0, 0, _bubbleTexture.width, _bubbleTexture.height),
                                          new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect);
            _bubbleLayer = NewRect("Bubbles", _panel);
            Stretch(_bubbleLayer);
            for (var i = 0; i < BubbleCount; i++)
            {
                var rect = NewRect("Bubble", _bubbleLayer);
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
                var image = rect.gameObject.AddComponent<Image>();
                image.sprite = _bubbleSprite;
                image.raycastTarget = false;
                // Y = -1 with Speed 0 marks a bubble as never spawned, so the first MoveBubbles
                // scatters it at a random height instead of starting all of them at the bottom.
                _bubbles.Add(new Bubble { Rect = rect, Image = image, Y = -1 });
            }

            // The output clips to its own area so the prompt at the bottom edge stays put.
            _outputArea = NewRect("OutputArea", _panel);
            _outputArea.gameObject.AddComponent<RectMask2D>();
            _output = NewText("Output", _outputArea);
            _output.alignment = TMPro.TextAlignmentOptions.BottomLeft;
            _output.textWrappingMode = TMPro.TextWrappingModes.Normal;
            Stretch(_output.rectTransform);
            _title = NewText("Title", _panel);
            _title.alignment = TMPro.TextAlignmentOptions.TopRight;
            _title.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            _input = NewText("Input", _panel);
            _input.alignment = TMPro.TextAlignmentOptions.Left;
            _input.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            var inputRect = _input.rectTransform;
            inputRect.anchorMin = new Vector2(0, 0);
            inputRect.anchorMax = new Vector2(1, 0);
            inputRect.pivot = new Vector2(0, 0.5f);
            _caret = NewRect("Caret", inputRect);
            _caret.anchorMin = _caret.anchorMax = new Vector2(0, 0.5f);
            _caret.pivot = new Vector2(0, 0.5f);
            _caretImage = _caret.gameObject.AddComponent<Image>();
            _caretImage.color = CaretColor;
            _caretImage.raycastTarget = false;
            _edge = NewRect("Edge", _panel);
            _edge.anchorMin = new Vector2(0, 0);
            _edge.anchorMax = new Vector2(1, 0);
            _edge.pivot = new Vector2(0.5f, 0);
            var edgeImage = _edge.gameObject.AddComponent<Image>();
            edgeImage.color = EdgeColor;
            edgeImage.raycastTarget = false;

            _fpsBox = NewRect("FpsBox", _root.transform);
            _fpsBox.anchorMin = _fpsBox.anchorMax = _fpsBox.pivot = new Vector2(0, 1);
            var fpsBackground = _fpsBox.gameObject.AddComponent<Image>();
            fpsBackground.color = FpsBack;
            fpsBackground.raycastTarget = false;
            _fps = NewText("Fps", _fpsBox);
            _fps.alignment = TMPro.TextAlignmentOptions.Center;
            _fps.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            Stretch(_fps.rectTransform);
            // Hidden until Show has an fps text for it.
            _fpsBox.gameObject.SetActive(false);

            _root.SetActive(false);
        }

        /// <summary>
        /// Clamped to 1 so metrics stay positive before the first Show, while _scale is still -1.
        /// </summary>
        public int Scale => Mathf.Max(1, _scale);
        public float CharWidth => ShellFont.IsPixelFont ? 6 * Scale : FontSize * 0.55f;
        public float LineHeight => ShellFont.IsPixelFont ? 7 * 2 * Scale : FontSize * 1.25f;
        /// <summary>
        /// Example at scale 2: a pixel font gives FontSize 32, CharWidth 12 and LineHeight 28;
        /// another font gives FontSize 18, CharWidth 9.9 and LineHeight 22.5. Margin is 12 either
        /// way.
        /// </summary>
        float FontSize => ShellFont.IsPixelFont ? 8 * 2 * Scale : 9 * Scale;
        float Margin => 3 * 2 * Scale;
        /// <summary>
        /// Example: a 1920 px screen with pixel font at scale 2 gives (1920 - 24) / 12 = 158
        /// columns; never fewer than 10.
        /// </summary>
        public int Columns => Mathf.Max(10, Mathf.FloorToInt((Screen.width - 2 * Margin) / CharWidth));
        /// <summary>
        /// Leaves room for the title and input lines and four margins. Example: a 540 px panel at
        /// scale 2 with the pixel font gives (540 - 56 - 48) / 28 = 15 rows. Before the first Show,
        /// _panelHeight is -1, so this is 1.
        /// </summary>
        public int Rows => Mathf.Max(1, Mathf.FloorToInt((_panelHeight - LineHeight * 2 - 4 * Margin) / LineHeight));

        // Screen-space rect of the visible panel, or empty when closed.
        public Rect ScreenRect { get; private set; }

        public void Hide()
        {
            if (_root.activeSelf) _root.SetActive(false);
        }

        public void Show(float slide, float heightPart, float opacity, int scale, bool bubbles, float fps)
        {
            if (!_root.activeSelf) _root.SetActive(true);
            var font = ShellFont.Get();
            var settingsChanged = font != _font || scale != _scale;
            _font = font;
            _scale = scale;
            // Height is a fraction of screen height, rounded to whole pixels so the panel and text
            // stay on the pixel grid.
            var height = Mathf.Round(Screen.height * heightPart);
            if (settingsChanged || !Mathf.Approximately(height, _panelHeight))
            {
                _panelHeight = height;
                Restyle();
            }

            // Slide runs from closed near 0 to fully open at 1. The panel hides only when slide is
            // at most 0.001; the fps box lives outside the panel and stays unaffected.
            var open = slide > 0.001f;
            _panel.gameObject.SetActive(open);
            // The panel is anchored and pivoted at the top, so a positive shift moves it upward
            // off screen. Example: height 540 and slide 0.25 give shift 405, leaving 135 px
            // visible, which is also the ScreenRect height.
            var shift = Mathf.Round((1 - slide) * height);
            _panel.anchoredPosition = new Vector2(0, shift);
            _panel.sizeDelta = new Vector2(0, height);
            _panelImage.color = new Color(PanelColor.r, PanelColor.g, PanelColor.b, opacity);
            ScreenRect = open ? new Rect(0, 0, Screen.width, height - shift) : Rect.zero;

            _bubbleLayer.gameObject.SetActive(bubbles && open);
            if (bubbles && open) MoveBubbles(height);

            // Null when fps is zero or negative, which hides the box; the box is touched only when
            // the formatted string changes.
            var fpsText = fps > 0 ? Shell.Colored(Shell.TextColor, string.Format("{0:0} fps", fps)) : null;
            if (fpsText != _fpsText)
            {
                _fpsText = fpsText;
                _fpsBox.gameObject.SetActive(fpsText != null);
                if (fpsText != null) _fps.text = fpsText;
            }
        }

        // Only the fps box, for when the shell itself is off.
        public void ShowFpsOnly(int scale, float fps)
        {
            // Slide 0 keeps the panel hidden and bubbles off, but the root is still activated so
            // the fps box can draw.
            Show(0, Plugin.Settings.Height.Value, 0, scale, false, fps);
        }

        public void SetOutput(string text)
        {
            // Skipping equal strings avoids making TextMeshPro re-layout unchanged text every
            // frame.
            if (text == _outputText) return;
            _outputText = text;
            _output.text = text;
        }

        public void SetTitle(string text)
        {
            if (text == _titleText) return;
            _titleText = text;
            _title.text = text;
        }

        // Also positions the caret.
        public void SetInput(string text, int caret, bool caretOn)
        {
            // ForceMeshUpdate refreshes textInfo at once, so the caret position below reads glyph
            // data for the new text rather than the last rendered one.
            if (text != _inputText)
            {
                _inputText = text;
                _input.text = text;
                _input.ForceMeshUpdate();
            }

            var info = _input.textInfo;
            var left = 0f;
            // A caret inside the text sits at that character's origin; at or past the end it sits
            // at the last character's advance; with no characters it sits at 0.
            if (info != null && info.characterCount > 0)
                left = caret < info.characterCount ? info.characterInfo[caret].origin : info.characterInfo[info.characterCount - 1].xAdvance;
            _caret.anchoredPosition = new Vector2(Mathf.Round(left), 0);
            _caretImage.enabled = caretOn;
        }

        public void Destroy()
        {
            // Destroying the root takes all child objects with it. The sprite and texture are
            // separate assets outside the hierarchy and are destroyed by hand.
            if (_root != null) Object.Destroy(_root);
            if (_bubbleSprite != null) Object.Destroy(_bubbleSprite);
            if (_bubbleTexture != null) Object.Destroy(_bubbleTexture);
        }

        /// <summary>
        /// Reapplies every size that depends on font, scale or panel height; Show calls it only
        /// when one of those changes.
        /// </summary>
        void Restyle()
        {
            var scale = Scale;
            var line = LineHeight;
            TMPro.TextMeshProUGUI[] texts = { _output, _input, _title, _fps };
            foreach (var text in texts)
            {
                if (_font != null) text.font = _font;
                text.fontSize = FontSize;
                // For pixel fonts, sets extra line spacing so lines land exactly LineHeight apart:
                // it subtracts the font's natural line height scaled to FontSize, then expresses
                // the gap in hundredths of the font size. Example: FontSize 32, LineHeight 28 and
                // a face with line height 10 at point size 8 give a natural 40 px, so (28 - 40) *
                // 100 / 32 = -37.5.
                text.lineSpacing = ShellFont.IsPixelFont && _font != null
                    ? (LineHeight - _font.faceInfo.lineHeight * FontSize / Mathf.Max(1, _font.faceInfo.pointSize)) * 100 / FontSize : 0;
            }

            Stretch(_outputArea);
            // The bottom inset leaves room for the input line and the margins around it, and the
            // top inset leaves room for the title row.
            _outputArea.offsetMin = new Vector2(Margin, line + 3 * Margin);
            _outputArea.offsetMax = new Vector2(-Margin, -(line + Margin));
            var title = _title.rectTransform;
            title.anchorMin = new Vector2(0, 1);
            title.anchorMax = new Vector2(1, 1);
            title.pivot = new Vector2(0.5f, 1);
            title.anchoredPosition = new Vector2(0, -Margin * 0.5f);
            title.sizeDelta = new Vector2(-2 * Margin, line);
            var input = _input.rectTransform;
            // The input's vertical pivot is its middle, so this places the centre of the input
            // line half a line above the bottom margin, lifted by one scaled pixel.
            input.anchoredPosition = new Vector2(Margin, Margin + line * 0.5f + scale);
            input.sizeDelta = new Vector2(-2 * Margin, line);
            // The caret is one character wide and one scaled pixel shorter than the line at top
            // and bottom.
            _caret.sizeDelta = new Vector2(CharWidth, line - 2 * scale);
            _edge.sizeDelta = new Vector2(0, scale);
            _fpsBox.anchoredPosition = new Vector2(Margin, -Margin * 0.5f);
            _fpsBox.sizeDelta = new Vector2(9 * CharWidth, line + 2 * scale);
            // Clearing the cached input makes the next SetInput reassign the text and force a mesh
            // update, so caret positions use the new font size.
            _inputText = null;
        }

        /// <summary>
        /// Moves bubbles by real time, so they drift even while the game's time scale is paused or
        /// slowed.
        /// </summary>
        void MoveBubbles(float height)
        {
            // Capping the step at 0.1 s keeps one long frame from jumping bubbles far up.
            var delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var width = Screen.width;
            foreach (var bubble in _bubbles)
            {
                // Respawns a bubble that was never spawned or that has risen 16 scaled pixels past
                // the panel top, enough for a size-2 bubble to leave fully.
                if (bubble.Y < 0 || bubble.Y > height + 16 * Scale)
                {
                    bubble.Size = Random.value < 0.3f ? 2 : 1;
                    bubble.X = Random.Range(0f, width);
                    // Only the very first spawn picks a random height. Later respawns start at
                    // 0.01, just above 0, so the Y < 0 test does not fire again on the next frame.
                    bubble.Y = bubble.Y < 0 && bubble.Speed == 0 ? Random.Range(0f, height) : 0.01f;
                    // Example at scale 2: speed is 12 to 30 px per second, and large bubbles move
                    // at 0.8 of that, 9.6 to 24.
                    bubble.Speed = Random.Range(12f, 30f) * Scale / 2 * (bubble.Size == 2 ? 0.8f : 1f);
                    bubble.Phase = Random.Range(0f, 6.28f);
                    var color = BubbleColors[Random.Range(0, BubbleColors.Length)];
                    bubble.Image.color = new Color(color.r, color.g, color.b, Random.Range(0.14f, 0.3f));
                    var size = 8f * Scale * bubble.Size;
                    bubble.Rect.sizeDelta = new Vector2(size, size);
                }

                bubble.Y += bubble.Speed * delta;
                var sway = Mathf.Sin(Time.unscaledTime * 1.3f + bubble.Phase) * 3 * Scale;
                var pixel = Scale;
                // Drawing at Y minus one bubble size starts each bubble below the bottom edge.
                // Both coordinates are snapped to multiples of Scale so the sprite's pixels line
                // up with the scaled pixel grid.
                bubble.Rect.anchoredPosition = new Vector2(
                    Mathf.Round((bubble.X + sway) / pixel) * pixel,
                    Mathf.Round((bubble.Y - 8f * Scale) / pixel) * pixel);
            }
        }

        /// <summary>
        /// Mutable state for one pooled bubble: its UI objects, position, rise speed, sway phase
        /// and size factor of 1 or 2.
        /// </summary>
        sealed class Bubble
        {
            public RectTransform Rect;
            public Image Image;
            public float X, Y, Speed, Phase;
            public int Size;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of adjusting them
            // to hold its world position under the parent.
            gameObject.transform.SetParent(parent, false);
            return (RectTransform)gameObject.transform;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, from corner to corner with zero offsets.
        /// </summary>
        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        static TMPro.TextMeshProUGUI NewText(string name, Transform parent)
        {
            var rect = NewRect(name, parent);
            rect.gameObject.AddComponent<CanvasRenderer>();
            var text = rect.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            text.raycastTarget = false;
            text.richText = true;
            // Color glyphs keep their vertex colors as they are, so Recolor converts
            // them when the text works in linear space.
            text.color = Color.white;
            // Every shell text gets the color hook, so color glyphs render consistently in all
            // four texts.
            text.OnPreRenderText += Recolor;
            // Overflow mode never truncates text; the output area's RectMask2D does the clipping
            // instead, and bottom-left alignment shows the newest lines.
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
            text.extraPadding = false;
            return text;
        }

        static Texture2D MakeBubbleTexture()
        {
            var size = BubblePixels.Length;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Marked so the texture is neither saved nor unloaded with scenes, which is why
            // Destroy must free it explicitly.
            texture.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                // Texture rows run from the bottom up, so the array is read back to front to keep
                // its first string as the top row.
                var row = BubblePixels[size - 1 - y];
                for (var x = 0; x < size; x++)
                {
                    var c = row[x];
                    pixels[y * size + x] = c == 'W' || c == 'L'
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(255, 255, 255, 0);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
