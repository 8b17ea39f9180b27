/*
 * Shows a blocking loading overlay while a menu scene load is in progress. Show creates at most
 * one instance on a top-sorted canvas, with a translucent full-screen image that absorbs input.
 * Each frame the overlay updates a percentage and removes itself once loading ends.
 */
using UnityEngine;
using UnityEngine.UI;
using Solnorel.Features;
namespace Solnorel.Launcher
{
public sealed class MenuLoadingIndicator : MonoBehaviour
{
    private Text label;
    public static void Show(Font font)
    {
        if (FindFirstObjectByType<MenuLoadingIndicator>()) return;
        Canvas canvas = UiKit.OverlayCanvas("Loading", 1200);
        RectTransform blocker = UiKit.Stretch(UiKit.Box("Input blocker", canvas.transform), 0f);
        blocker.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.18f);
        MenuLoadingIndicator indicator = canvas.gameObject.AddComponent<MenuLoadingIndicator>();
        indicator.label = UiKit.Label("Progress", canvas.transform, font ? font : UiKit.FontFrom(null),
            "Загрузка…", 32, UiKit.Cream, TextAnchor.MiddleCenter);
        UiKit.Place(indicator.label.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(600f, 80f));
    }
    private void Update()
    {
        if (!MenuScenes.Loading) { Destroy(gameObject); return; }
        // Capped at 99, so a progress of 0.996, which rounds to 100, still shows 99% until the
        // scene takes over.
        if (label) label.text = $"Загрузка… {Mathf.Min(99, Mathf.RoundToInt(MenuScenes.Pending.Progress * 100f))}%";
    }
}
}
