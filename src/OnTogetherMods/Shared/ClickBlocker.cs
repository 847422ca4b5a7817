using UnityEngine;
using UnityEngine.UI;

namespace OnTogetherMods.Shared;

/// An invisible uGUI panel laid over an IMGUI area, so clicks there are caught
/// before they reach the game's own UI underneath.
internal sealed class ClickBlocker
{
    private readonly GameObject _root;
    private readonly RectTransform _area;

    public ClickBlocker(string name)
    {
        _root = new GameObject(name);
        // The blocker survives scene loads, so only Destroy removes it.
        Object.DontDestroyOnLoad(_root);
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 32767 is the highest sorting order Unity allows, so this canvas draws and raycasts above
        // the game's own canvases.
        canvas.sortingOrder = 32767;
        _root.AddComponent<GraphicRaycaster>();
        var area = new GameObject("Area", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        area.transform.SetParent(_root.transform, false);
        // The Image is fully transparent but still a raycast target, so the GraphicRaycaster
        // catches clicks while nothing shows.
        area.GetComponent<Image>().color = Color.clear;
        _area = (RectTransform)area.transform;
        // With anchors and pivot at the bottom left, anchoredPosition is a plain pixel offset from
        // the screen corner.
        _area.anchorMin = Vector2.zero;
        _area.anchorMax = Vector2.zero;
        _area.pivot = Vector2.zero;
        _root.SetActive(false);
    }

    /// screenRect is in GUI coordinates, with the origin at the top left.
    public void Update(bool shown, Rect screenRect)
    {
        if (_root == null) return;
        if (shown)
        {
            // GUI y runs down from the top and uGUI y runs up from the bottom. A rect at y 10 with
            // height 50 on a 1080 screen starts at 1080 - 60 = 1020.
            _area.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
            _area.sizeDelta = screenRect.size;
        }
        if (_root.activeSelf != shown) _root.SetActive(shown);
    }

    public void Destroy()
    {
        if (_root != null) Object.Destroy(_root);
    }

    /// Whether the mouse is inside a rect given in GUI coordinates.
    public static bool MouseIn(Rect screenRect)
    {
        Vector3 mouse = Input.mousePosition;
        // Input.mousePosition has its origin at the bottom left, so y is flipped into GUI
        // coordinates.
        return screenRect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
    }
}
