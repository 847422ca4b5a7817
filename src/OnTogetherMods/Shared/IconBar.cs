using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OnTogetherMods.Shared;

/// The row of mod icons at the bottom-right of the screen. Paste this file (with IconBarHost.cs)
/// into your mod and call Draw from OnGUI every frame. The icons go into a table kept in the
/// AppDomain, so every mod's copy of this file shares one bar, and one host object draws it.
internal static class IconBar
{
    public enum State { Available, Active }
    public enum Click { None, Left }

    // Only mscorlib types go into the AppDomain (and the host GameObject), since each mod compiles
    // its own copy of this file.
    public const string IconsKey = "OnTogetherMods.IconBar.Icons"; // string -> object[] { order, pixels, state, tooltip, key, frame }
    public const int OrderIndex = 0, PixelsIndex = 1, StateIndex = 2, TooltipIndex = 3, KeyIndex = 4, FrameIndex = 5;
    public const string ClicksKey = "OnTogetherMods.IconBar.Clicks"; // string -> int, a Click waiting for that icon
    public const string HostKey = "OnTogetherMods.IconBar.Host"; // the GameObject whose IconBarHost draws the bar
    public const string PatchedKey = "OnTogetherMods.IconBar.Patched"; // bool

    /// Each letter of an icon is a 2x2 block of screen pixels.
    private const int Size = 32, Gap = 6, Margin = 10;

    internal sealed class Icon
    {
        public string Id;
        public int Order;
        public string[] Pixels;
        public State State;
        public string Tooltip;
        public string Key;
    }

    private static readonly Dictionary<string, Texture2D> Textures = new();

    /// Puts the icon on the bar for this frame and returns a click waiting for it.
    public static Click Draw(string id, int order, string[] pixels, State state, string tooltip, KeyCode key)
    {
        Table(IconsKey)[id] = new object[] { order, pixels, (int)state, tooltip, key == KeyCode.None ? null : key.ToString(), Time.frameCount };
        if (!(AppDomain.CurrentDomain.GetData(HostKey) is GameObject host) || host == null)
        {
            host = new GameObject("OnTogetherMods IconBar");
            UnityEngine.Object.DontDestroyOnLoad(host);
            AppDomain.CurrentDomain.SetData(HostKey, host);
            host.AddComponent<IconBarHost>();
        }
        var clicks = Table(ClicksKey);
        if (!(clicks[id] is int click)) return Click.None;
        clicks.Remove(id);
        return (Click)click;
    }

    /// The icons drawn this frame or the last, by order; an icon no mod draws any more is gone.
    public static List<Icon> Icons() =>
        Table(IconsKey).Cast<DictionaryEntry>()
            .Where(e => e.Value is object[] o && o.Length > FrameIndex && o[FrameIndex] is int frame && Time.frameCount - frame <= 1)
            .Select(e => (Id: (string)e.Key, Data: (object[])e.Value))
            .Select(e => new Icon
            {
                Id = e.Id, Order = e.Data[OrderIndex] is int order ? order : 0, Pixels = e.Data[PixelsIndex] as string[] ?? new string[0],
                State = e.Data[StateIndex] is int state ? (State)state : State.Available,
                Tooltip = e.Data[TooltipIndex] as string ?? e.Id, Key = e.Data[KeyIndex] as string,
            })
            .OrderBy(i => i.Order).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();

    /// A click on an icon, as if the mouse had clicked it: its mod sees it at its next Draw.
    public static void ClickIcon(string id) => Table(ClicksKey)[id] = (int)Click.Left;

    /// True while the mouse is over the bar.
    public static bool MouseOver
    {
        get
        {
            var count = Icons().Count;
            if (count == 0) return false;
            var first = IconRect(0, count);
            return new Rect(first.x, first.y, Screen.width - first.x, Screen.height - first.y).Contains(MouseGui());
        }
    }

    /// Draws the bar, its hovered icon's tooltip, and records a left click on an icon.
    public static void HostGUI(GameObject host)
    {
        var icons = Icons();
        var e = Event.current;
        for (var i = 0; i < icons.Count; i++)
        {
            var rect = IconRect(i, icons.Count);
            var icon = icons[i];
            if (e != null && rect.Contains(e.mousePosition))
            {
                if (e.type == EventType.MouseDown && e.button == 0)
                {
                    ClickIcon(icon.Id);
                    e.Use();
                }
                var tip = icon.Key != null ? icon.Tooltip + " (" + icon.Key + ")" : icon.Tooltip;
                GUI.Box(new Rect(Screen.width - Margin - 8 * tip.Length - 16, rect.y - 30, 8 * tip.Length + 16, 24), tip);
            }
            GUI.DrawTexture(rect, TextureOf(icon));
        }
    }

    /// The host object is gone (a scene change, or its mod unloaded): the next Draw makes another.
    public static void HostDestroyed() => AppDomain.CurrentDomain.SetData(HostKey, null);

    /// Makes the game drop the left click while the mouse is over the bar. Whichever mod calls
    /// this first patches, once for the AppDomain.
    public static void Patch()
    {
        if (AppDomain.CurrentDomain.GetData(PatchedKey) is bool patched && patched) return;
        AppDomain.CurrentDomain.SetData(PatchedKey, true);
        new Harmony("OnTogetherMods.IconBar").Patch(AccessTools.Method(typeof(InputManager), "Update"),
            postfix: new HarmonyMethod(typeof(IconBar), nameof(DropClickOverBar)));
    }

    private static readonly Action<InputManager, bool> SetMouse0Down = (Action<InputManager, bool>)Delegate.CreateDelegate(
        typeof(Action<InputManager, bool>), AccessTools.PropertySetter(typeof(InputManager), "IsMouseButton0Down"));

    private static void DropClickOverBar(InputManager __instance)
    {
        if (MouseOver) SetMouse0Down(__instance, false);
    }

    /// Icons sit in a row from the bottom-right corner, the lowest order leftmost.
    private static Rect IconRect(int index, int count) =>
        new(Screen.width - Margin - (count - index) * (Size + Gap) + Gap, Screen.height - Margin - Size, Size, Size);

    /// The mouse in GUI coordinates, with y running down from the top.
    private static Vector2 MouseGui() => new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

    private static Texture2D TextureOf(Icon icon)
    {
        var key = icon.Id + "/" + icon.State;
        if (Textures.TryGetValue(key, out var texture) && texture != null) return texture;
        var height = icon.Pixels.Length;
        var width = height > 0 ? icon.Pixels.Max(row => row.Length) : 0;
        texture = new Texture2D(Math.Max(1, width), Math.Max(1, height), TextureFormat.RGBA32, false)
        {
            name = icon.Id,
            filterMode = FilterMode.Point,
            hideFlags = HideFlags.HideAndDontSave,
        };
        var colors = new Color32[texture.width * texture.height];
        for (var y = 0; y < height; y++)
        {
            // Texture rows start at the bottom.
            var row = icon.Pixels[height - 1 - y];
            for (var x = 0; x < row.Length; x++)
            {
                var color = ColorOf(row[x]);
                // An open panel's icon is lit up.
                if (icon.State == State.Active && color.a > 0)
                    color = new Color(color.r + (1 - color.r) * 0.3f, color.g + (1 - color.g) * 0.3f, color.b + (1 - color.b) * 0.3f);
                colors[y * texture.width + x] = color;
            }
        }
        texture.SetPixels32(colors);
        texture.Apply();
        Textures[key] = texture;
        return texture;
    }

    /// '.' is empty, K the border, L the outline, W a shine; D, S and V the shades; N what is drawn on.
    private static Color ColorOf(char letter) => letter switch
    {
        '.' => Color.clear,
        'K' => new Color(0.10f, 0.16f, 0.18f),
        'L' => new Color(0.56f, 0.89f, 0.85f),
        'W' => Color.white,
        'D' => new Color(0.30f, 0.62f, 0.66f),
        'S' => new Color(0.20f, 0.45f, 0.50f),
        'V' => new Color(0.15f, 0.33f, 0.38f),
        'N' => new Color(0.88f, 1f, 0.98f),
        _ => new Color(0.6f, 0.6f, 0.6f),
    };

    private static Hashtable Table(string key)
    {
        if (!(AppDomain.CurrentDomain.GetData(key) is Hashtable table))
        {
            table = new Hashtable();
            AppDomain.CurrentDomain.SetData(key, table);
        }
        return table;
    }
}
