/*
 * Shows a banner at the top of the screen that counts down a raid once per second, then shows the
 * breach text for 1.5 seconds before hiding. Each Countdown call bumps a shared run number and
 * starts a coroutine that keeps its own copy. A coroutine stops touching the banner as soon as a
 * newer call changes that number, so only the latest countdown drives it. The canvas is built on
 * first use and kept across scene loads.
 */
using System.Collections;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BrineRo;

using S1API.UI;

/// <summary>A screen-top countdown so a raid's warning holds where the game's own notifications can't.</summary>
internal static class Hud
{
    static readonly Color Banner = new(0.08f, 0.08f, 0.09f, 0.7f);

    private static GameObject _root;
    private static Text _label;
    /// <summary>
    /// Run number of the newest countdown; older coroutines compare against it to see that they
    /// have been replaced.
    /// </summary>
    private static int _run;

    /// <summary>Counts down visibly, then lingers on a warning as the doors open.</summary>
    public static void Countdown(string property, int seconds)
    {
        MelonCoroutines.Start(Run(property, seconds, ++_run));
    }

    private static IEnumerator Run(string property, int seconds, int run)
    {
        Ensure();
        _root.SetActive(true);

        int remaining = seconds;
        // With seconds = 3, the label shows 3, 2 and 1, one second each, before the breach text.
        while (remaining > 0 && run == _run)
        {
            _label.text = Strings.RaidCountdown(property, remaining);
            yield return new WaitForSeconds(1f);
            remaining--;
        }

        // A replaced run leaves the banner alone, because the newer run now owns it.
        if (run != _run) yield break;

        _label.text = Strings.RaidBreach;
        yield return new WaitForSeconds(1.5f);
        if (run == _run) _root.SetActive(false);
    }

    private static void Ensure()
    {
        // Built only once; later calls reuse the same canvas and label.
        if (_root != null) return;

        _root = new GameObject("BrineRoHud");
        UnityEngine.Object.DontDestroyOnLoad(_root);

        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;

        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new(1920f, 1080f);
        canvas.sortingOrder = 500;

        var panel = UIFactory.Panel("Banner", _root.transform, Banner, new(0.38f, 0.91f), new(0.62f, 0.95f));
        Stretch(panel.GetComponent<RectTransform>());

        _label = UIFactory.Text("Label", "", panel.transform, 20, TextAnchor.MiddleCenter);
        _label.color = new(1f, 0.55f, 0.5f);
        var text = _label.GetComponent<RectTransform>();
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        Stretch(text);
    }

    /// <summary>
    /// Zero offsets make the rect fill exactly the area its anchors span.
    /// </summary>
    private static void Stretch(RectTransform rect)
    {
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
