/*
 * Runs the phone app: two scrolling columns sit side by side on a dark root panel, with status on
 * the left and actions on the right. Refresh clears both columns and rebuilds them from Heat's
 * current values. It runs when the UI is created, on each Heat.Changed event, when the phone
 * closes, and after every button press. Each button runs a Func<string>, stores the returned text
 * in _note and redraws, so the result shows under the buttons. The icon is painted in code once
 * and kept in a static field. ApplyVisibility separately shows or hides the home-screen icon to
 * match Heat.Active.
 */
using System;
using System.Collections.Generic;
using S1API.Money;
using System.Linq;
using S1API.Law;
using S1API.PhoneApp;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BrineRo
{
    /// <summary>
    /// Vance's phone app. Everything it shows, RENRENIA Heat already keeps track of;
    /// this is just the place to deal with it.
    /// </summary>
    public class HeatApp : PhoneApp
    {
        private static readonly Color Background = new Color(0.08f, 0.08f, 0.09f);
        private static readonly Color Accent = new Color(0.78f, 0.30f, 0.14f);
        private static readonly Color Subtle = new Color(0.62f, 0.62f, 0.66f);
        private static readonly Color BarBack = new Color(0.20f, 0.20f, 0.22f);
        /// <summary>
        /// Cool and Hot are the ends of the colour ramp in Bar and HistoryChart, which lerp by
        /// fill: 0 gives Cool, 1 gives Hot, 0.5 an even mix.
        /// </summary>
        private static readonly Color Cool = new Color(0.30f, 0.62f, 0.85f);
        private static readonly Color Hot = new Color(0.92f, 0.26f, 0.12f);

        /// <summary>
        /// Holds the text returned by the last action. When it is empty, Refresh draws no note
        /// line.
        /// </summary>
        private string _note = "";
        /// <summary>
        /// Both stay null until OnCreatedUI runs, and Refresh does nothing while either is null.
        /// </summary>
        private RectTransform _status;
        private RectTransform _actions;

        protected override string AppName
        {
            get { return "BrineRo"; }
        }

        protected override string AppTitle
        {
            get { return Strings.AppTitle; }
        }

        protected override string IconLabel
        {
            get { return Strings.AppTitle; }
        }

        protected override string IconFileName
        {
            get { return "BrineRo.png"; }
        }

        /// <summary>
        /// Static, so every app instance shares one sprite and BuildIcon runs once per process
        /// unless the sprite is destroyed.
        /// </summary>
        private static Sprite _icon;

        protected override void OnCreated()
        {
            base.OnCreated();

            if (_icon == null)
            {
                _icon = BuildIcon();
            }

            SetIconSprite(_icon);
        }

        protected override void OnCreatedUI(GameObject container)
        {
            // Both columns have a flexible width of 1 and the layout forces children to expand, so
            // the two columns split the space evenly.
            GameObject root = UIFactory.Panel("Root", container.transform, Background, null, null, true);
            HorizontalLayoutGroup layout = root.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(36, 36, 28, 28);
            layout.spacing = 36f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;

            _status = Column("Status", root.transform);
            _actions = Column("Actions", root.transform);

            // Paired with the removal in OnDestroyed. Without that removal the static event would
            // keep calling Refresh on a destroyed app.
            Heat.Changed += Refresh;
            Refresh();
        }

        protected override void OnDestroyed()
        {
            Heat.Changed -= Refresh;
            base.OnDestroyed();
        }

        protected override void OnPhoneClosed()
        {
            // The note from the last action lasts only until the phone closes, so an old result is
            // not shown the next time it opens. The redraw takes it off the screen.
            _note = "";
            Refresh();
        }

        // ---------------------------------------------------------------------

        private void Refresh()
        {
            if (_status == null || _actions == null)
            {
                return;
            }

            // Everything is rebuilt from scratch, and the order of the calls below is the
            // top-to-bottom order on screen.
            UIFactory.ClearChildren(_status);
            UIFactory.ClearChildren(_actions);

            Label(_status, Strings.AppTitle, 26, FontStyle.Bold, Color.white);
            Label(_status, Strings.HeatLine(Heat.Value), 18, FontStyle.Normal, Color.white);
            // The bar's width is the fraction Value / Max. For example, a Value of 60 against a
            // Max of 100 fills 0.6 of the bar, coloured 60% of the way from Cool to Hot.
            Bar(_status, Heat.Value / Heat.Max);
            Label(_status, Strings.PersonalLine(Heat.PersonalValue), 15, FontStyle.Normal, Color.white);
            Bar(_status, Heat.PersonalValue / Heat.Max);
            Label(_status, Strings.HistoryLine, 13, FontStyle.Normal, Subtle);
            // LINQ Append returns a new sequence and leaves Heat.History as it is. The current
            // value becomes the last, rightmost column.
            HistoryChart(_status, Heat.History.Append(Heat.Value).ToList());
            Label(_status, Strings.InformantsLine(Heat.Informants.Count), 15, FontStyle.Normal, Subtle);
            Label(_status, Strings.EvidenceLine(Heat.EvidenceCount), 15, FontStyle.Normal, Subtle);
            Label(_status, Strings.TrustLine(Heat.Trust), 15, FontStyle.Normal, Subtle);

            if (Heat.SnitchingCount > 0)
            {
                Label(_status, Strings.SnitchingLine(Heat.SnitchingCount), 15, FontStyle.Normal, Hot);
            }

            if (Heat.DetainedCount > 0)
            {
                Label(_status, Strings.DetainedLine(Heat.DetainedCount), 15, FontStyle.Normal, Subtle);
            }

            if (Heat.HeldDealers.Count > 0)
            {
                Label(_status, Strings.HeldLine(Heat.HeldDealers.Count), 15, FontStyle.Normal, Hot);
            }

            if (Heat.WantedLevel != PursuitLevel.None)
            {
                Label(_status, Strings.WantedLine(Heat.WantedLevel.ToString()), 15, FontStyle.Bold, Hot);
            }

            Raid raid = Heat.KnownRaid;
            if (raid != null)
            {
                Label(_status, Strings.RaidLine(raid), 15, FontStyle.Bold, Hot);
            }

            if (Sync.IsClient)
            {
                Label(_status, Strings.SyncedLine, 13, FontStyle.Italic, Subtle);
            }

            Label(_actions, Strings.VanceTitle, 26, FontStyle.Bold, Color.white);
            Label(_actions, Strings.CashLine(Money.GetCashBalance()), 15, FontStyle.Normal, Subtle);

            // The bribe button appears only while a wanted level is active. The lose-file button
            // below is always offered.
            if (Heat.WantedLevel != PursuitLevel.None)
            {
                Action(Strings.GoAwayButton(Heat.BribeCost), Heat.MakeItGoAway);
            }

            Action(Strings.LoseFileButton(Settings.LoseFileCost), Heat.LoseFile);

            if (Heat.EvidenceCount > 0)
            {
                Action(Strings.CleanerButton(Heat.CleanupCost), Heat.CallCleaner);
            }

            if (Heat.TipOffReady)
            {
                Action(Strings.TipOffButton(Settings.TipOffCost), Heat.TipOff);
            }

            if (Heat.FavourPending)
            {
                Action(Strings.FavourButton(Settings.FavourCost), Heat.DoFavour);
            }

            // Dealers already seized get no bail button, but they still count in the held line
            // drawn above.
            foreach (ArrestedDealer arrested in Heat.HeldDealers.Where(d => !d.Seized))
            {
                // Each lambda captures its own copy of the id, so every button bails the dealer it
                // is labelled with.
                string id = arrested.NpcId;
                Action(Strings.BailButton(arrested.Name, Settings.BailCost), () => Heat.Bail(id));
            }

            foreach (Informant informant in Heat.Informants)
            {
                string id = informant.NpcId;
                Action(Strings.PayOffButton(informant.Name, Settings.PayOffCost), () => Heat.PayOff(id));
            }

            if (_note.Length > 0)
            {
                Label(_actions, _note, 15, FontStyle.Italic, Color.white);
            }

            // Content groups do not size themselves: without this they keep a
            // zero height, and the text inside them lands on top of itself.
            UIFactory.FitContentHeight(_status);
            // Runs after every child is added, so the fitted height includes the note.
            UIFactory.FitContentHeight(_actions);
        }

        /// <summary>
        /// Adds a 300 by 42 button to the actions column. Refresh clears that column, so a click
        /// destroys the pressed button and builds a new set.
        /// </summary>
        private void Action(string label, Func<string> action)
        {
            var (go, button, _) = UIFactory.RoundedButtonWithLabel(
                "Action", label, _actions, Accent, 300f, 42f, 16, Color.white);
            Size(go, 42f);

            S1API.Utils.ButtonUtils.AddListener(button, delegate
            {
                _note = action();
                Refresh();
            });
        }

        // ---------------------------------------------------------------------

        private static RectTransform Column(string name, Transform parent)
        {
            // Only vertical scrolling is enabled. The scroll view's LayoutElement is reused if
            // present and made flexible in both directions, so it fills its half of the root.
            RectTransform column = UIFactory.ScrollableVerticalList(name, parent, out ScrollRect scroll);
            scroll.horizontal = false;
            scroll.vertical = true;
            LayoutElement pane = scroll.gameObject.GetComponent<LayoutElement>();
            if (pane == null)
            {
                pane = scroll.gameObject.AddComponent<LayoutElement>();
            }
            pane.flexibleWidth = 1f;
            pane.flexibleHeight = 1f;

            VerticalLayoutGroup group = column.GetComponent<VerticalLayoutGroup>();
            if (group == null)
            {
                group = column.gameObject.AddComponent<VerticalLayoutGroup>();
            }
            group.spacing = 10f;
            // The 14-unit right and bottom padding keeps content clear of the column's edge.
            group.padding = new RectOffset(0, 14, 0, 14);
            group.childAlignment = TextAnchor.UpperLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            // Height is not forced, so each child keeps its own preferred height, which Size sets
            // for bars and buttons.
            group.childForceExpandHeight = false;

            ContentSizeFitter fitter = column.GetComponent<ContentSizeFitter>();
            if (fitter == null)
            {
                fitter = column.gameObject.AddComponent<ContentSizeFitter>();
            }
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The content grows to its children's preferred height, which gives the scroll view
            // something to scroll once it is taller than the viewport.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // A content pane keeps its normal width, anchored to the top so it
            // can grow downwards and the column can scroll.
            column.anchorMin = new Vector2(0f, 1f);
            column.anchorMax = new Vector2(1f, 1f);
            column.pivot = new Vector2(0.5f, 1f);
            // Zero horizontal offsets keep the content as wide as the viewport while keeping the
            // vertical offsets it already has.
            column.offsetMin = new Vector2(0f, column.offsetMin.y);
            column.offsetMax = new Vector2(0f, column.offsetMax.y);
            return column;
        }

        private static void Label(Transform parent, string text, int size, FontStyle style, Color color)
        {
            Text label = UIFactory.Text("Label", text, parent, size, TextAnchor.MiddleLeft, style);
            label.color = color;
        }

        /// <summary>
        /// Draws a 12-unit-high track and, when fill is above zero, a child anchored from the left
        /// edge to the fill fraction. Zero or negative fill leaves an empty track. The width is
        /// clamped to 1, and Color.Lerp also clamps, so a fill of 1.3 gives a full bar in Hot.
        /// </summary>
        private static void Bar(Transform parent, float fill)
        {
            GameObject back = UIFactory.Panel("Bar", parent, BarBack);
            Size(back, 12f);

            if (fill <= 0f)
            {
                return;
            }

            GameObject inner = UIFactory.Panel("Fill", back.transform, Color.Lerp(Cool, Hot, fill));
            RectTransform rect = inner.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(Mathf.Clamp01(fill), 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Each value gets one background column. The forced-expand layout makes all columns equal
        /// in width inside a 48-unit-high strip. Each column's fill is anchored at the bottom and
        /// rises to value / Max, clamped: half of Max reaches half height. A value at or below zero
        /// keeps its empty column, so the spacing stays even.
        /// </summary>
        private static void HistoryChart(Transform parent, List<float> values)
        {
            GameObject chart = new GameObject("History");
            chart.AddComponent<RectTransform>();
            chart.transform.SetParent(parent, false);
            Size(chart, 48f);
            HorizontalLayoutGroup layout = chart.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.LowerLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;

            foreach (float value in values)
            {
                GameObject day = UIFactory.Panel("Day", chart.transform, BarBack);
                float fill = Mathf.Clamp01(value / Heat.Max);
                if (fill <= 0f)
                {
                    continue;
                }

                GameObject bar = UIFactory.Panel("Fill", day.transform, Color.Lerp(Cool, Hot, fill));
                RectTransform rect = bar.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(1f, fill);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and assets. The
        /// scene.IsValid test keeps only objects placed in a scene. Unity's == treats a destroyed
        /// transform as null, so a lost root is searched for again on the next call. If nothing is
        /// found, the icon is left as it is.
        /// </summary>
        internal static void ApplyVisibility()
        {
            if (_iconRoot == null)
            {
                _iconRoot = Resources.FindObjectsOfTypeAll<Transform>()
                    .FirstOrDefault(t => t.name == "AppIcons" && t.gameObject.scene.IsValid());
            }
            Transform icon = _iconRoot == null ? null : _iconRoot.Find("BrineRo");
            if (icon != null)
            {
                icon.gameObject.SetActive(Heat.Active);
            }
        }

        /// <summary>
        /// Sets both the minimum and preferred height so the parent layout gives the object exactly
        /// that height, and leaves its width to the layout.
        /// </summary>
        private static void Size(GameObject go, float height)
        {
            LayoutElement layout = go.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = go.AddComponent<LayoutElement>();
            }
            layout.minHeight = height;
            layout.preferredHeight = height;
        }

        private static Transform _iconRoot;

        /// <summary>
        /// A thermometer, as the app icon. Drawn at runtime.
        /// </summary>
        private static Sprite BuildIcon()
        {
            // Paints a 128 by 128 texture pixel by pixel. Each shape is a distance function in 0
            // to 1 coordinates, where negative means inside, and Cover turns that distance into a
            // blend weight. Later layers paint over earlier ones: glass tube, then dark inner
            // channel, then mercury, then tick marks.
            const int size = 128;
            Texture2D texture = new Texture2D(size, size) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            Color back = new Color(0.17f, 0.18f, 0.21f);
            Color backDark = new Color(0.09f, 0.09f, 0.11f);
            Color glass = new Color(0.93f, 0.93f, 0.95f);
            Color mercury = new Color(0.90f, 0.22f, 0.12f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Sampling pixel centres means u and v run from 0.5/128 to 127.5/128.
                    float u = (x + 0.5f) / size;
                    float v = (y + 0.5f) / size;

                    // Texture rows start at the bottom, so the background runs from dark at the
                    // bottom to lighter at the top.
                    Color color = Color.Lerp(backDark, back, v);

                    // Tube and bulb.
                    float tube = Thermometer(u, v, 0.105f, 0.17f);
                    color = Color.Lerp(color, glass, Cover(tube, size));

                    // The inner channel is 0.045 narrower on each side than the glass, about 5.8
                    // pixels at size 128, and that difference is what shows as the glass wall.
                    float tubeInner = Thermometer(u, v, 0.060f, 0.125f);
                    color = Color.Lerp(color, backDark, Cover(tubeInner, size));

                    // Mercury rises from the bulb into the tube.
                    float mercuryLevel = Mathf.Max(Thermometer(u, v, 0.060f, 0.125f), v - 0.6f);
                    color = Color.Lerp(color, mercury, Cover(mercuryLevel + 0.012f, size));

                    // Graduation marks on the right.
                    float ticks = Ticks(u, v);
                    color = Color.Lerp(color, glass, Cover(ticks, size));

                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            // Together with the texture's flag, this keeps the cached sprite from being unloaded
            // as unused.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>The thermometer outline: a vertical tube with a bulb at the bottom.</summary>
        private static float Thermometer(float u, float v, float tube, float bulb)
        {
            // The tube is a box centred at u 0.44, spanning v 0.30 to 0.80, with half-width tube.
            // dx and bodyY are the horizontal and vertical distances outside that box.
            const float cx = 0.44f;
            float dx = Mathf.Abs(u - cx) - tube;
            float bodyY = Mathf.Max(0.30f - v, v - 0.80f);
            // When the point is beyond the box's top or bottom, the corner formula gives the true
            // distance. Otherwise only the horizontal distance counts.
            float body = bodyY > 0f
                ? new Vector2(Mathf.Max(dx, 0f), bodyY).magnitude + Mathf.Min(Mathf.Max(dx, bodyY), 0f)
                : dx;

            // Above the tube, a rounded cap.
            if (v > 0.80f)
            {
                // Above v 0.80 the distance is measured to a circle centred on the tube's top,
                // which rounds the cap.
                body = new Vector2(u - cx, v - 0.80f).magnitude - tube;
            }

            float bulbDistance = new Vector2(u - cx, v - 0.25f).magnitude - bulb;
            // Min joins the tube and the bulb, a circle centred at v 0.25 with radius bulb.
            return Mathf.Min(body, bulbDistance);
        }

        /// <summary>Horizontal graduation marks along the tube.</summary>
        private static float Ticks(float u, float v)
        {
            float best = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                // Four marks centred at v 0.48, 0.57, 0.66 and 0.75, each 0.024 high and 0.10 wide
                // around u 0.66.
                float y = 0.48f + i * 0.09f;
                float d = Mathf.Abs(v - y) - 0.012f;
                float ux = Mathf.Abs(u - 0.66f) - 0.05f;
                // Max intersects the horizontal and vertical bands into one box, and min joins the
                // four boxes.
                best = Mathf.Min(best, Mathf.Max(ux, d));
            }
            return best;
        }

        /// <summary>Soft edge around a shape, about one pixel wide.</summary>
        private static float Cover(float distance, int size)
        {
            // Converts the distance to pixels: exactly on the edge gives 0.5, half a pixel inside
            // gives full coverage, and half a pixel outside gives none.
            return Mathf.Clamp01(0.5f - distance * size);
        }
    }
}
