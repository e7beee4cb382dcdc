/*
 * Restyles Treasure Maps UI hierarchies with theme colours, fonts and rounded cards read by
 * reflection from the Jatify UI plugin, and does nothing when that plugin is absent or its
 * expected members are missing. Init resolves the plugin's types and members once, and Available
 * gates each public Skin method on that result plus a live theme object. Each Skin method walks a
 * GameObject's images and texts, clears or recolours them, and builds backing cards through Card,
 * which calls the plugin's Box method. A shared set filled by Mark lets repeat calls skip elements
 * they already styled, and exceptions during styling are caught and reported once through Warn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TreasureMaps
{
    /// <summary>
    /// Dresses Treasure Maps' own UI with Jatify's look when Jatify UI is installed.
    /// </summary>
    internal static class JatifyStyle
    {
        /// <summary>
        /// Plugin GUID looked up in the loaded plugin table; Init stops quietly, with no warning,
        /// when no plugin with it is loaded.
        /// </summary>
        private const string Guid = "jatify.ui";
        /// <summary>
        /// Name passed to the plugin's Box call; IsOurs and SkinRow treat a transform with this
        /// name as a card this class built, so later passes leave it alone.
        /// </summary>
        private const string Marker = "JatifyCard";
        /// <summary>
        /// Used by Radius when the theme has no float "radius" field.
        /// </summary>
        private const float DefaultRadius = 12f;
        /// <summary>
        /// Corner radius for every card except outer panels and tooltips, which take the theme
        /// radius.
        /// </summary>
        private const float CardRadius = 9f;
        private const float CardInset = 2f;
        /// <summary>
        /// Knot size handed to the plugin's Corners call, which is only made for outer panels.
        /// </summary>
        private const int CornerKnotSize = 12;
        /// <summary>
        /// Once the styled set holds more than this many entries, Mark prunes destroyed objects
        /// before adding.
        /// </summary>
        private const int MostTrackedStyles = 4096;

        /// <summary>
        /// Set on the first Init call, so the reflection lookup runs once whether it succeeded or
        /// not.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// True only when the plugin instance field, the ThemeData property and the Box method were
        /// all found.
        /// </summary>
        private static bool available;
        /// <summary>
        /// Reflection handles filled by Init; the knot and font handles stay null when those types
        /// are absent, and their users check for null first.
        /// </summary>
        private static FieldInfo pluginInstance;
        private static PropertyInfo themeData;
        private static MethodInfo box;
        private static MethodInfo corners;
        private static MethodInfo divider;
        private static FieldInfo fontMedium;
        private static FieldInfo fontBold;
        private static PropertyInfo fontNorse;
        /// <summary>
        /// Limits Warn to a single log line however many styling calls fail.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Runs Init lazily and reads the theme on every call, so styling is off whenever the
        /// plugin instance or its theme is null at that moment.
        /// </summary>
        internal static bool Available { get { Init(); return available && Theme() != null; } }

        private static void Init()
        {
            if (tried) return;
            tried = true;
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
            try
            {
                Type plugin = AccessTools.TypeByName("Jatify.UI.Plugin");
                Type kit = AccessTools.TypeByName("Jatify.UI.Kit");
                Type knots = AccessTools.TypeByName("Jatify.UI.Knots");
                Type fonts = AccessTools.TypeByName("Jatify.UI.Fonts");
                // Knots and Fonts are optional; without Plugin or Kit there is no theme or Box, so
                // available stays false and nothing is logged.
                if (plugin == null || kit == null) return;

                pluginInstance = AccessTools.Field(plugin, "Instance");
                themeData = AccessTools.Property(plugin, "ThemeData");
                // The parameter list must match exactly, otherwise Method returns null and the
                // whole integration is disabled below.
                box = AccessTools.Method(kit, "Box",
                    new[] { typeof(Transform), typeof(string), typeof(Color), typeof(Color), typeof(float) });
                corners = knots != null ? AccessTools.Method(knots, "Corners",
                    new[] { typeof(Image), typeof(Image), typeof(int), typeof(Color), typeof(Transform) }) : null;
                divider = knots != null ? AccessTools.Method(knots, "Divider",
                    new[] { typeof(Graphic), typeof(bool), typeof(Color) }) : null;
                if (fonts != null)
                {
                    fontMedium = AccessTools.Field(fonts, "Medium");
                    fontBold = AccessTools.Field(fonts, "Bold");
                    fontNorse = AccessTools.Property(fonts, "Norse");
                }

                available = pluginInstance != null && themeData != null && box != null;
                // Reached when the plugin is loaded but a required member was not found by name
                // and signature.
                if (!available) TreasureMapsPlugin.Log.LogWarning("Jatify UI was found but its layout has changed; keeping the normal look.");
            }
            catch (Exception e)
            {
                available = false;
                TreasureMapsPlugin.Log.LogWarning("Couldn't hook into Jatify UI, keeping the normal look: " + e.Message);
            }
        }

        private static object Theme()
        {
            // Instance is read as a static field, so a null here means the plugin has not set it
            // yet and no theme is returned.
            object instance = pluginInstance != null ? pluginInstance.GetValue(null) : null;
            return instance == null ? null : themeData.GetValue(instance, null);
        }

        internal static Color Colour(string name, Color fallback)
        {
            object theme = Theme();
            // The colour is looked up by field name on the theme's runtime type on each call; a
            // missing field, a non-string value or an empty string gives the fallback.
            string text = theme != null ? AccessTools.Field(theme.GetType(), name)?.GetValue(theme) as string : null;
            if (string.IsNullOrEmpty(text)) return fallback;
            Color colour;
            // A leading "#" is added when missing, so "1a2b3c" is parsed as "#1a2b3c"; any string
            // ColorUtility rejects also gives the fallback.
            return ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out colour) ? colour : fallback;
        }

        private static float Radius()
        {
            object theme = Theme();
            object value = theme != null ? AccessTools.Field(theme.GetType(), "radius")?.GetValue(theme) : null;
            // Only a boxed float counts; an int or double radius falls through to DefaultRadius.
            return value is float ? (float)value : DefaultRadius;
        }

        private static TMP_FontAsset Font(FieldInfo field)
        {
            // Reads a static font field; any failure or non-font value yields null, and callers
            // then keep the label's current font.
            try { return field != null ? field.GetValue(null) as TMP_FontAsset : null; }
            catch (Exception) { return null; }
        }

        private static TMP_FontAsset TitleFont()
        {
            // Norse is a property rather than a field, so it needs its own reader.
            try { return fontNorse != null ? fontNorse.GetValue(null, null) as TMP_FontAsset : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Creates a plugin card under parent and hands back its two images; false means nothing
        /// usable was made and callers stop styling that element.
        /// </summary>
        private static bool Card(Transform parent, Color fill, Color line, float radius,
            out Image lineImage, out Image fillImage)
        {
            lineImage = null;
            fillImage = null;
            // Argument order matches the Box signature resolved in Init.
            object created = box.Invoke(null, new object[] { parent, Marker, fill, line, radius });
            if (created == null) return false;
            // The result is read as a tuple, first item the line image and second the fill; the
            // fill may come back null, which some callers treat as failure.
            lineImage = AccessTools.Field(created.GetType(), "Item1")?.GetValue(created) as Image;
            fillImage = AccessTools.Field(created.GetType(), "Item2")?.GetValue(created) as Image;
            if (lineImage == null) return false;

            LayoutElement layout = lineImage.GetComponent<LayoutElement>();
            if (layout == null) layout = lineImage.gameObject.AddComponent<LayoutElement>();
            // Ignoring layout stops a parent layout group from placing the card as one of its
            // cells.
            layout.ignoreLayout = true;

            RectTransform rect = lineImage.rectTransform;
            // Stretch anchors with zero offsets make the card cover the parent's whole rect;
            // SkinRow changes the offsets afterwards.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = CentrePivot;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            // Unity UI draws siblings in order, so moving the card first puts it behind the
            // parent's existing children.
            rect.SetAsFirstSibling();
            // The card takes no clicks; callers that need a hit area turn raycasts on for another
            // image.
            lineImage.raycastTarget = false;
            if (fillImage != null) fillImage.raycastTarget = false;
            return true;
        }

        /// <summary>
        /// Keeps vivid colours and swaps dull ones for the theme colour with the original alpha.
        /// White (saturation 0) becomes the theme text colour, pure red (saturation 1, brightness
        /// 1) stays red, and a saturated green at brightness 0.2 is still replaced.
        /// </summary>
        private static Color Recolor(Color current, Color theme)
        {
            float hue;
            float saturation;
            float brightness;
            Color.RGBToHSV(current, out hue, out saturation, out brightness);
            const float vividSaturation = 0.35f;
            const float vividBrightness = 0.30f;
            // Both thresholds must be exceeded for the current colour to survive.
            if (saturation > vividSaturation && brightness > vividBrightness) return current;
            theme.a = current.a;
            return theme;
        }

        /// <summary>
        /// Fallbacks used when the theme lacks the named field or its value does not parse.
        /// </summary>
        private static readonly Color GlassFallback = new Color(0.08f, 0.08f, 0.09f, 0.92f);
        private static readonly Color GlassLineFallback = new Color(1f, 1f, 1f, 0.15f);
        private static readonly Color RaisedFallback = new Color(0.17f, 0.17f, 0.20f, 0.90f);
        private static readonly Color TabRaisedFallback = new Color(0.20f, 0.20f, 0.22f, 1f);
        private static readonly Color LineFallback = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color FaintLineFallback = new Color(1f, 1f, 1f, 0.12f);
        private static readonly Color AccentFallback = new Color(0.13f, 0.84f, 0.49f, 1f);
        private static readonly Color HeadingAccentFallback = new Color(0.36f, 0.78f, 0.50f);
        private static readonly Color DimFallback = new Color(0.70f, 0.70f, 0.73f);
        private static readonly Color MuteFallback = new Color(0.55f, 0.55f, 0.58f, 1f);
        // Jatify pill-button tints: rest #E6, hover full bright, pressed #BF, disabled #595961.
        private static readonly Color ButtonNormalTint = new Color(0.9f, 0.9f, 0.9f, 1f);
        /// <summary>
        /// The pressed tint is shared by SkinButton and StyleButton; only StyleButton uses the
        /// disabled tint, while SkinButton leaves disabled at white.
        /// </summary>
        private static readonly Color ButtonPressedTint = new Color(0.75f, 0.75f, 0.75f, 1f);
        private static readonly Color ButtonDisabledTint = new Color(0.35f, 0.35f, 0.38f, 1f);
        // Jatify list-row tints: rest #D9, hover full bright, pressed #B3, disabled #80.
        private static readonly Color RowNormalTint = new Color(0.85f, 0.85f, 0.85f, 1f);
        private static readonly Color RowPressedTint = new Color(0.70f, 0.70f, 0.70f, 1f);
        private static readonly Color RowDisabledTint = new Color(0.50f, 0.50f, 0.50f, 1f);
        private static readonly Color AccentSoftFallback = new Color(0.13f, 0.84f, 0.49f, 0.14f);
        /// <summary>
        /// Text colour for labels that sit on accent-filled buttons.
        /// </summary>
        private static readonly Color DarkText = new Color(0.024f, 0.082f, 0.051f, 1f);
        private const float ButtonFadeSeconds = 0.08f;
        private const float ButtonFontSize = 14f;
        /// <summary>
        /// Each row card is pulled in by this much at top and bottom, so two stacked rows show a
        /// gap of twice this value between their cards.
        /// </summary>
        private const float RowVerticalInset = 2f;
        private const float DefaultHeadingInset = 12f;
        /// <summary>
        /// Height in units of the accent bar that SkinHeading adds.
        /// </summary>
        private const float DividerThickness = 1f;
        private const float TooltipTopicSize = 16f;
        private const float TooltipTextSize = 12.5f;
        private readonly static Vector2 CentrePivot = new Vector2(0.5f, 0.5f);
        private readonly static Vector2 BottomLeft = new Vector2(0f, 0f);
        private readonly static Vector2 BottomRight = new Vector2(1f, 0f);
        /// <summary>
        /// Objects already styled; destroyed Unity objects compare equal to null and are only
        /// removed when Mark prunes.
        /// </summary>
        private readonly static HashSet<UnityEngine.Object> styled = new HashSet<UnityEngine.Object>();

        private static bool Mark(UnityEngine.Object target)
        {
            // Pruning only on overflow keeps the usual Add cheap; if every entry is still alive,
            // the set keeps growing past the limit.
            if (styled.Count > MostTrackedStyles)
                styled.RemoveWhere(o => o == null);
            // HashSet.Add returns false for an object already present, which is how the Skin
            // methods skip repeats.
            return styled.Add(target);
        }

        private static bool IsOurs(Transform transform)
        {
            // Checks the transform itself and each ancestor, so anything placed inside a card
            // counts as ours too.
            for (Transform t = transform; t != null; t = t.parent)
                if (t.name == Marker) return true;
            return false;
        }

        private static bool IsBackground(string name)
        {
            // Case-insensitive substring test on names: "ItemList" and "HeaderBG" both count as
            // backgrounds, "Badge" does not.
            string n = name.ToLowerInvariant();
            return n.Contains("bkg") || n.Contains("background") || n.Contains("darken")
                || n.Contains("frame") || n.EndsWith("bg") || n.Contains("panel") || n.Contains("list");
        }

        /// <summary>
        /// Restyles a whole window; outer names one more rect to treat as the outer glass panel
        /// besides root itself.
        /// </summary>
        internal static void Skin(GameObject root, RectTransform outer = null)
        {
            if (root == null || !Available) return;
            try
            {
                Color text = Colour("text", Color.white);
                TMP_FontAsset medium = Font(fontMedium);
                TMP_FontAsset bold = Font(fontBold);
                TMP_FontAsset title = TitleFont();

                // Inactive children are included, so hidden parts of the window are styled before
                // they are shown.
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                {
                    // The order of checks decides each image: a button's own target graphic
                    // becomes an accent card, root or outer becomes the glass panel, names with
                    // "selected" take the soft accent, and background-like names outside buttons
                    // become raised panels; other images are left as they are.
                    if (image == null || IsOurs(image.transform) || !Mark(image)) continue;
                    Button owner = image.GetComponent<Button>();
                    if (owner != null && owner.targetGraphic == image)
                        StyleButton(owner, image);
                    else if (image.gameObject == root || (outer != null && image.rectTransform == outer))
                        StylePanel(image, true);
                    else if (image.name.ToLowerInvariant().Contains("selected"))
                        image.color = Colour("accentSoft", image.color);
                    else if (IsBackground(image.name) && image.GetComponentInParent<Button>() == null)
                        StylePanel(image, false);
                }

                // Only labels marked for the first time in this call compete for title, so on a
                // later call the title is the largest new label, if any.
                TMP_Text selection = null;
                foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(label)) continue;
                    // Labels under a button that lies inside root sit on an accent fill, so they
                    // get the bold font and dark text.
                    if (label.GetComponentInParent<Button>() != null && label.GetComponentInParent<Button>().transform.IsChildOf(root.transform))
                    {
                        if (bold != null) label.font = bold;
                        label.color = DarkText;
                    }
                    else
                    {
                        if (medium != null) label.font = medium;
                        label.color = Recolor(label.color, text);
                        // The biggest text is the title, so track the largest rather than the last.
                        if (selection == null || label.fontSize > selection.fontSize) selection = label;
                    }
                }
                // The title overrides the Recolor result with the plain theme text colour and
                // takes the title font when one was found.
                if (selection != null)
                {
                    if (title != null) selection.font = title;
                    selection.color = text;
                }
                // Legacy Text gets colours only; the TMP fonts read above do not apply to it.
                foreach (Text legacy in root.GetComponentsInChildren<Text>(true))
                {
                    if (!Mark(legacy)) continue;
                    // Unlike the TMP case, any Button ancestor counts here, even one above root.
                    legacy.color = legacy.GetComponentInParent<Button>() != null ? DarkText : Recolor(legacy.color, text);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Makes a row transparent, restyles its buttons and recolours its legacy texts, leaving
        /// TMP labels as they were.
        /// </summary>
        internal static void SkinPlainRow(GameObject row)
        {
            // The row GameObject itself is marked, so a second call on the same row returns at
            // once.
            if (row == null || !Available || !Mark(row)) return;
            try
            {
                Image rowImage = row.GetComponent<Image>();
                if (rowImage != null) rowImage.color = Color.clear;
                // Each button goes through SkinButton, which marks it, so buttons styled earlier
                // are skipped.
                foreach (Button button in row.GetComponentsInChildren<Button>(true))
                    SkinButton(button);
                Color text = Colour("text", Color.white);
                foreach (Text label in row.GetComponentsInChildren<Text>(true))
                {
                    // Disabled labels are skipped and stay unmarked, so a later call can still
                    // colour them once they are enabled.
                    if (label.enabled && Mark(label)) label.color = Recolor(label.color, text);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Replaces a button's look with a card and a new centred TMP label, picking colours from
        /// interactable as it is at this moment.
        /// </summary>
        internal static void SkinButton(Button button)
        {
            if (button == null || !Available || !Mark(button)) return;
            try
            {
                // Because the button gets marked, a later change of interactable does not re-pick
                // these colours.
                bool interactable = button.interactable;
                Color accent = Colour("accent", AccentFallback);
                Color fill = interactable ? accent : Colour("raised2", TabRaisedFallback);
                Color line = interactable ? accent : Colour("line2", FaintLineFallback);

                foreach (Image image in button.GetComponentsInChildren<Image>(true))
                {
                    // Every existing image in the button, its own background included, is made
                    // transparent rather than disabled.
                    if (!IsOurs(image.transform)) image.color = Color.clear;
                }
                Image lineImage;
                Image fillImage;
                if (!Card(button.transform, fill, line, CardRadius, out lineImage, out fillImage)
                    || fillImage == null) return;
                lineImage.raycastTarget = false;
                fillImage.raycastTarget = false;

                Image ownerImage = button.GetComponent<Image>();
                // The transparent button image stays the hit area, since the card images take no
                // raycasts.
                if (ownerImage != null) ownerImage.raycastTarget = true;

                button.targetGraphic = fillImage;
                button.transition = Selectable.Transition.ColorTint;
                QuietTextColour(button.gameObject);
                ColorBlock colors = button.colors;
                colors.normalColor = ButtonNormalTint;
                colors.highlightedColor = Color.white;
                colors.selectedColor = ButtonNormalTint;
                colors.pressedColor = ButtonPressedTint;
                // The disabled look is already carried by the grey fill picked above, so the tint
                // leaves it unchanged.
                colors.disabledColor = Color.white;
                colors.fadeDuration = ButtonFadeSeconds;
                button.colors = colors;

                // Legacy Text is searched first, so its text wins over a TMP label; every original
                // label is hidden either way.
                String label = null;
                foreach (Text text in button.GetComponentsInChildren<Text>(true))
                {
                    if (label == null) label = text.text;
                    text.enabled = false;
                }
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (IsOurs(text.transform)) continue;
                    if (label == null) label = text.text;
                    text.enabled = false;
                }
                // The new label is parented to the card's line image, stretched over it, and
                // marked at the end so later passes skip it.
                var child = new GameObject("T", typeof(RectTransform), typeof(TextMeshProUGUI));
                child.transform.SetParent(lineImage.transform, false);
                var labelRect = (RectTransform)child.transform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;
                TextMeshProUGUI labelText = child.GetComponent<TextMeshProUGUI>();
                TMP_FontAsset bold = Font(fontBold);
                if (bold != null) labelText.font = bold;
                // With no source text found, the label is empty.
                labelText.text = label ?? "";
                labelText.fontSize = ButtonFontSize;
                labelText.alignment = TextAlignmentOptions.Center;
                labelText.textWrappingMode = TextWrappingModes.NoWrap;
                // Non-interactable buttons get the mute colour instead of dark text on the grey
                // fill.
                labelText.color = interactable ? DarkText : Colour("mute", MuteFallback);
                labelText.raycastTarget = false;
                Mark(labelText);
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Turns a row into a section heading: transparent background, white text and a thin accent
        /// bar along its bottom edge.
        /// </summary>
        internal static void SkinHeading(GameObject row, float inset = DefaultHeadingInset)
        {
            if (row == null || !Available || !Mark(row)) return;
            try
            {
                Image rowImage = row.GetComponent<Image>();
                if (rowImage != null) rowImage.color = Color.clear;
                foreach (Text text in row.GetComponentsInChildren<Text>(true))
                {
                    Mark(text);
                    text.color = Color.white;
                }
                foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    Mark(text);
                    text.color = Color.white;
                }
                Color accent = Colour("accent", HeadingAccentFallback);
                // Bottom-edge anchors plus the offsets below give a bar DividerThickness tall,
                // inset on both sides; a 300-wide row with inset 12 gets a 276-wide bar.
                var bar = new GameObject("JatifyCardDivider",
                    typeof(RectTransform), typeof(LayoutElement), typeof(Image));
                bar.transform.SetParent(row.transform, false);
                bar.GetComponent<LayoutElement>().ignoreLayout = true;
                var rect = (RectTransform)bar.transform;
                rect.anchorMin = BottomLeft;
                rect.anchorMax = BottomRight;
                rect.pivot = CentrePivot;
                rect.offsetMin = new Vector2(inset, 0f);
                rect.offsetMax = new Vector2(-inset, DividerThickness);
                Image line = bar.GetComponent<Image>();
                line.color = accent;
                line.raycastTarget = false;
                // The plugin's Divider, when found, styles the bar further; without it the plain
                // accent image stays.
                if (divider != null)
                    divider.Invoke(null, new object[] { line, false, accent });
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Logs only the first styling exception; later ones are swallowed.
        /// </summary>
        private static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            TreasureMapsPlugin.Log.LogWarning("Jatify styling failed: " + e);
        }

        /// <summary>
        /// Puts a raised card behind a list row, gives selection highlights an accent card and
        /// re-tints the row's texts.
        /// </summary>
        internal static void SkinRow(GameObject row)
        {
            if (row == null || !Available) return;
            try
            {
                // Find only looks at direct children by name, so a row that already has its card
                // does not get a second one; a row image adds Mark as a second guard.
                Transform existing = row.transform.Find(Marker);
                Image rowImage = row.GetComponent<Image>();
                if (existing == null && (rowImage == null || Mark(rowImage)))
                {
                    if (rowImage != null)
                    {
                        rowImage.color = Color.clear;
                        // A transparent image still receives raycasts, so the row stays clickable
                        // behind the card.
                        rowImage.raycastTarget = true;
                    }
                    Image line;
                    Image fill;
                    if (Card(row.transform, Colour("raised", Color.gray), Colour("line2", Color.white), CardRadius, out line, out fill))
                    {
                        RectTransform lineRect = line.rectTransform;
                        lineRect.offsetMin = new Vector2(0f, RowVerticalInset);
                        lineRect.offsetMax = new Vector2(0f, -RowVerticalInset);
                        // Without a row image, the card's line image becomes the hit area instead.
                        if (rowImage == null) line.raycastTarget = true;
                        Button rowButton = row.GetComponent<Button>();
                        if (rowButton != null && fill != null)
                        {
                            // Tinting the fill rather than the cleared row image makes hover and
                            // press show on the card.
                            rowButton.targetGraphic = fill;
                            rowButton.transition = Selectable.Transition.ColorTint;
                            ColorBlock colors = rowButton.colors;
                            colors.normalColor = RowNormalTint;
                            colors.highlightedColor = Color.white;
                            colors.selectedColor = Color.white;
                            colors.pressedColor = RowPressedTint;
                            colors.disabledColor = RowDisabledTint;
                            rowButton.colors = colors;
                        }
                    }
                }
                // Runs on every call, even when the card step was skipped.
                QuietTextColour(row);

                foreach (Image image in row.GetComponentsInChildren<Image>(true))
                {
                    if (image == rowImage || IsOurs(image.transform) || !Mark(image)) continue;
                    // A child named as a selection highlight becomes an accent card with the same
                    // vertical inset as the row card, so both outlines line up.
                    if (image.name.ToLowerInvariant().Contains("selected"))
                    {
                        image.color = Color.clear;
                        Image line;
                        Image fill;
                        if (Card(image.transform, Colour("accentSoft", AccentSoftFallback),
                            Colour("accent", AccentFallback), CardRadius, out line, out fill))
                        {
                            line.rectTransform.offsetMin = new Vector2(0f, RowVerticalInset);
                            line.rectTransform.offsetMax = new Vector2(0f, -RowVerticalInset);
                        }
                    }
                    else if (IsBackground(image.name) && image.transform.parent == row.transform)
                    {
                        // Only direct children of the row are cleared; backgrounds nested deeper
                        // keep their colour.
                        image.color = Color.clear;
                    }
                }

                Color text = Colour("text", Color.white);
                TMP_FontAsset font = Font(fontMedium);
                foreach (TMP_Text label in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(label)) continue;
                    if (font != null) label.font = font;
                    // Clears only the bold flag and leaves other styles such as italic in place.
                    label.fontStyle &= ~FontStyles.Bold;
                    label.color = Recolor(label.color, text);
                }
                foreach (Text label in row.GetComponentsInChildren<Text>(true))
                {
                    if (Mark(label)) label.color = Recolor(label.color, text);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Gives a tooltip a glass card and fixed text fonts, sizes and colours.
        /// </summary>
        internal static void SkinTooltip(GameObject tooltip)
        {
            if (tooltip == null || !Available) return;
            try
            {
                bool first = true;
                foreach (Image image in tooltip.GetComponentsInChildren<Image>(true))
                {
                    // Images without a sprite and mask images are never touched, and the first
                    // remaining image becomes the card host.
                    if (image == null || IsOurs(image.transform) || image.sprite == null
                        || image.GetComponent<Mask>() != null || !Mark(image)) continue;
                    if (first)
                    {
                        first = false;
                        image.color = Color.clear;
                        Image line;
                        Image fill;
                        // Uses the theme radius like outer panels; the result of Card is not
                        // checked here.
                        Card(image.transform, Colour("glass", GlassFallback),
                            Colour("glassLine", GlassLineFallback), Radius(), out line, out fill);
                    }
                    else if (IsBackground(image.sprite.name) || IsBackground(image.name))
                    {
                        image.color = Color.clear;
                    }
                }

                TMP_FontAsset font = Font(fontMedium);
                TMP_FontAsset bold = Font(fontBold);
                Color text = Colour("text", Color.white);
                Color dim = Colour("dim", DimFallback);
                foreach (TMP_Text line in tooltip.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(line)) continue;
                    // The text object's name sets its role: "Topic" gets the bold font at 16 in
                    // the text colour, any other text the medium font at 12.5 in the dim colour.
                    bool topic = line.name == "Topic";
                    TMP_FontAsset wanted = topic ? bold : font;
                    if (wanted != null) line.font = wanted;
                    // Auto sizing is turned off because it would replace the fixed size set next.
                    line.enableAutoSizing = false;
                    line.fontSize = topic ? TooltipTopicSize : TooltipTextSize;
                    line.color = topic ? text : dim;
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Disables each behaviour under target whose type is named ButtonTextColor, matched by
        /// name so no reference to that type is needed.
        /// </summary>
        private static void QuietTextColour(GameObject target)
        {
            foreach (Component c in target.GetComponentsInChildren<Component>(true))
            {
                if (c is Behaviour behaviour && c.GetType().Name == "ButtonTextColor")
                    behaviour.enabled = false;
            }
        }

        /// <summary>
        /// Turns an image into a card: outer panels get the glass colours, the theme radius and
        /// plugin corner knots, inner ones the raised colours and CardRadius.
        /// </summary>
        private static void StylePanel(Image image, bool outer)
        {
            image.color = Color.clear;
            Color fill = outer ? Colour("glass", GlassFallback) : Colour("raised2", RaisedFallback);
            Color line = outer ? Colour("glassLine", GlassLineFallback) : Colour("line2", LineFallback);
            Image lineImage, fillImage;
            if (!Card(image.transform, fill, line, outer ? Radius() : CardRadius,
                out lineImage, out fillImage)) return;
            if (outer && corners != null && fillImage != null)
            {
                try
                {
                    // Corner decoration is optional, so any failure here is ignored instead of
                    // reaching Warn.
                    corners.Invoke(null, new object[] { lineImage, fillImage, CornerKnotSize,
                Colour("accent", Color.green), null });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Skin's path for a button whose target graphic was found: that image becomes an
        /// accent-filled card which then carries the colour tint.
        /// </summary>
        private static void StyleButton(Button button, Image image)
        {
            image.color = Color.clear;
            Color accent = Colour("accent", AccentFallback);
            Image lineImage, fillImage;
            if (!Card(image.transform, accent, accent, CardRadius, out lineImage, out fillImage)
                || fillImage == null) return;
            button.targetGraphic = fillImage;
            button.transition = Selectable.Transition.ColorTint;
            QuietTextColour(button.gameObject);
            ColorBlock colors = button.colors;
            colors.normalColor = ButtonNormalTint;
            colors.highlightedColor = Color.white;
            colors.selectedColor = ButtonNormalTint;
            colors.pressedColor = ButtonPressedTint;
            // Unlike SkinButton, the fill stays accent when disabled, so this darker tint is what
            // marks the disabled state.
            colors.disabledColor = ButtonDisabledTint;
            button.colors = colors;
        }
    }
}
