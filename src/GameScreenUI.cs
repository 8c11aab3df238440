using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds the full-screen menus in code: an overlay canvas, centred labels and buttons.
/// </summary>
public static class GameScreenUI
{
    /// <summary>
    /// A screen-space overlay canvas drawn above the HUD, with a dark image over the whole screen
    /// and a raycaster, so that its buttons take mouse clicks.
    /// </summary>
    public static GameObject Overlay(string name)
    {
        GameObject overlay = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Image));
        Canvas canvas = overlay.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The HUD canvas keeps the default order 0, so any higher order draws on top of it.
        canvas.sortingOrder = 100;
        overlay.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.03f, 0.9f);
        return overlay;
    }

    /// <summary>A centred label in the built-in font, placed by its anchored position and size.</summary>
    public static Text Text(Transform parent, string text, int fontSize, Vector2 position, Vector2 size)
    {
        Text label = Child(parent, "Text", position, size).AddComponent<Text>();
        label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        label.text = text;
        label.fontSize = fontSize;
        label.alignment = TextAnchor.MiddleCenter;
        label.color = Color.white;
        return label;
    }

    /// <summary>A button object called name, with an image, the click action and a label child.</summary>
    public static Button Button(Transform parent, string name, string label, Vector2 position, UnityAction onClick)
    {
        GameObject item = Child(parent, name, position, new Vector2(320, 64));
        item.AddComponent<Image>().color = new Color(.15f, .18f, .17f);
        Button button = item.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        Text(item.transform, label, 24, Vector2.zero, new Vector2(310, 64));
        return button;
    }

    private static GameObject Child(Transform parent, string name, Vector2 position, Vector2 size)
    {
        GameObject item = new GameObject(name, typeof(RectTransform));
        RectTransform rect = item.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return item;
    }
}
