/*
 * Dresses this mod's panels, buttons, rows, tooltips and texts in Jatify UI's carved wood by
 * turning the public static members of Jatify's ModArt type into delegates. Bind does that lookup
 * once and caches the outcome. Every After entry point goes through Guard, which asks Wood before
 * styling anything and catches any exception. Card and Pair find the JatifyCard child and its Fill
 * image that Jatify's calls take. Plate, Instant and LightCaption then adjust Unity button colour
 * blocks and captions around those calls.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps
{
    // Maps and rumours wear Jatify's carved wood when Jatify is present. The
    // styling is reached through Jatify's public ModArt API by reflection;
    // nothing changes when the wood setting is off.
    internal static class JatifyArt
    {
        const string ApiType = "Jatify.UI.ModArt";
        const string CardName = "JatifyCard";
        const string FillName = "Fill";
        const string StateColourComponent = "ButtonTextColor";

        /// <summary>
        /// Tint multipliers on a white normal colour: 1.15 brightens on hover and 0.85 shades on
        /// press; DarkCaption is an HSV value threshold.
        /// </summary>
        const float HoverLift = 1.15f;
        const float PressShade = 0.85f;
        const float DarkCaption = 0.3f;

        /// <summary>
        /// tried makes Bind look the API up only once; bound keeps that outcome for every later
        /// call, a failed first attempt included.
        /// </summary>
        static bool tried, bound;
        /// <summary>
        /// Set by Bind and called only after Wood returned true; when Bind fails, any of them may
        /// be null.
        /// </summary>
        static Func<string, bool> woodFor;
        static Func<float> frameSpread;
        static Func<Color> faded;
        static Action<Image, Image> window, button, card;
        static Action<Image> face;
        static Func<Image, bool> wears;
        static Action<GameObject> convertText;
        /// <summary>
        /// Keeps Warn to a single log line however many styling calls fail.
        /// </summary>
        static bool warned;

        // May this mod wear the wood? Every door asks this first.
        internal static bool Wood
        {
            get
            {
                if (!Bind()) return false;
                // woodFor is called afresh on every read, so its answer is never cached here.
                try { return woodFor("com.drabevex.treasuremaps"); }
                catch (Exception e) { Warn(e); return false; }
            }
        }

        // Jatify's frame spread while wood is worn, otherwise zero.
        internal static float FrameSpread
        {
            // frameSpread is only invoked after Wood, which guarantees Bind succeeded.
            get { return Wood ? frameSpread() : 0f; }
        }

        // Binds Jatify's art API once. Returning false simply means there is
        // no wood and the caller paints glass.
        static bool Bind()
        {
            // Later calls return the stored outcome, so an API that was missing at the first call
            // is never looked up again.
            if (tried) return bound;
            tried = true;
            // tried is already set here, so an absent Jatify leaves bound false for good.
            if (!JatifyCompat.Loaded) return false;
            try
            {
                Type api = JatifyCompat.JatifyType(ApiType);
                if (api == null) return false;
                woodFor = Make<Func<string, bool>>(api, "WoodFor");
                frameSpread = Make<Func<float>>(api, "get_FrameSpread");
                faded = Make<Func<Color>>(api, "get_Faded");
                window = Make<Action<Image, Image>>(api, "Window");
                button = Make<Action<Image, Image>>(api, "Button");
                card = Make<Action<Image, Image>>(api, "Card");
                face = Make<Action<Image>>(api, "Face");
                wears = Make<Func<Image, bool>>(api, "Wears");
                convertText = Make<Action<GameObject>>(api, "ConvertText");
                // All nine delegates must bind; one missing or renamed member leaves the whole API
                // unused and logs a warning.
                bound = woodFor != null && frameSpread != null && faded != null && window != null && button != null && card != null &&
                        face != null && wears != null && convertText != null;
                if (!bound) TreasureMapsPlugin.Log.LogWarning("Jatify UI's art API has changed; keeping the glass look.");
            }
            catch (Exception e) { bound = false; Warn(e); }
            return bound;
        }

        static T Make<T>(Type api, string name) where T : Delegate
        {
            // Only public static methods are searched; properties are reached through their
            // accessor names, as in get_FrameSpread.
            MethodInfo method = api.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            // With throwOnBindFailure set to false, CreateDelegate returns null when the method's
            // signature does not fit T, so a changed signature turns into null rather than an
            // exception.
            return method != null ? (T)Delegate.CreateDelegate(typeof(T), method, false) : null;
        }

        /// <summary>
        /// Wraps every styling step so a failure inside Jatify never stops the caller from building
        /// its own UI.
        /// </summary>
        static void Guard(Action dress)
        {
            if (!Wood) return;
            try { dress(); }
            catch (Exception e) { Warn(e); }
        }

        static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            TreasureMapsPlugin.Log.LogWarning("Jatify wood styling failed: " + e.Message);
        }

        // Only outer panels get the carved window.
        internal static void AfterPanel(Image image, bool outer)
        {
            if (!outer) return;
            Guard(() =>
            {
                // A null image gives an empty (null, null) pair from Card, and that pair is still
                // passed to window.
                Transform owner = image != null ? image.transform : null;
                var (plate, fill) = Card(owner);
                window(plate, fill);
            });
        }

        /// <summary>
        /// Styles the button's own card through Jatify's button style, then drops the colour fade
        /// so the new tint shows at once.
        /// </summary>
        internal static void AfterButton(Button target, Image image)
        {
            Guard(() =>
            {
                Transform owner = image != null ? image.transform : null;
                var (plate, fill) = Card(owner);
                button(plate, fill);
                Instant(target);
            });
        }

        /// <summary>
        /// The row itself is styled as a button from its own card, then nested buttons without a
        /// frame or card get a plain plate, and last of all its texts are converted.
        /// </summary>
        internal static void AfterRow(GameObject row)
        {
            Guard(() =>
            {
                Transform owner = row != null ? row.transform : null;
                var (plate, fill) = Card(owner);
                button(plate, fill);
                DressLooseButtons(row);
                convertText(row);
            });
        }

        // Parts without a plaque of their own only get readable text.
        internal static void AfterPlainPart(GameObject part)
        {
            Guard(() => convertText(part));
        }

        internal static void AfterTooltip(GameObject tooltip)
        {
            Guard(() =>
            {
                if (tooltip == null) return;
                // Inactive children are searched too; only the first object named JatifyCard
                // anywhere in the tooltip is styled as a card.
                Transform[] all = tooltip.GetComponentsInChildren<Transform>(true);
                foreach (Transform t in all)
                {
                    if (t.name != CardName) continue;
                    var (plate, fill) = Pair(t);
                    card(plate, fill);
                    break;
                }
                convertText(tooltip);
            });
        }

        // Dresses a whole subtree at once: every button and every text.
        internal static void AfterSkin(GameObject root)
        {
            Guard(() =>
            {
                if (root == null) return;
                DressLooseButtons(root);
                // Plates come first, then captions are lightened on every button, inactive ones
                // included, then the whole subtree's text is converted.
                foreach (Button target in root.GetComponentsInChildren<Button>(true)) LightCaption(target);
                convertText(root);
            });
        }

        // Per button, for surfaces whose layout must stay untouched.
        internal static void AfterSkinButton(Button target)
        {
            Guard(() =>
            {
                if (target == null) return;
                var (plate, fill) = Card(target.transform);
                button(plate, fill);
                Instant(target);
                LightCaption(target);
            });
        }

        // A button that already wears Jatify's frame or carries a card keeps it.
        static void DressLooseButtons(GameObject root)
        {
            if (root == null) return;
            foreach (Button target in root.GetComponentsInChildren<Button>(true))
            {
                Image image = target.targetGraphic as Image;
                // A button gets a plate only when its target graphic is an Image that Jatify does
                // not report as worn and it has no direct JatifyCard child; Instant still runs on
                // every button.
                if (image != null && !wears(image) && target.transform.Find(CardName) == null) Plate(target, image);
                Instant(target);
            }
        }

        // A bare tile of Jatify's parts, faded rather than recoloured when disabled.
        static void Plate(Button target, Image image)
        {
            face(image);
            // ColorTint multiplies the Image colour, so the white normal colour leaves the face as
            // drawn.
            target.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = target.colors;
            colors.normalColor = Color.white;
            colors.selectedColor = Color.white;
            colors.highlightedColor = new Color(HoverLift, HoverLift, HoverLift);
            colors.pressedColor = new Color(PressShade, PressShade, PressShade);
            colors.disabledColor = faded();
            target.colors = colors;

            // Components that recolour the caption from the button state are switched off.
            foreach (Behaviour styler in target.GetComponentsInChildren<Behaviour>(true))
            {
                // Matched by type name, so the component is found without a reference to its
                // assembly; inactive children are included.
                if (styler.GetType().Name == StateColourComponent) styler.enabled = false;
            }

            // The caption colour is fixed once, from interactable at this moment: Jatify's text
            // colour for a usable button, its mute colour otherwise.
            Color caption = target.interactable ? JatifyStyle.Colour("text", Color.white) : JatifyStyle.Colour("mute", Color.gray);
            foreach (Text text in target.GetComponentsInChildren<Text>(true)) text.color = caption;
            foreach (TMP_Text text in target.GetComponentsInChildren<TMP_Text>(true)) text.color = caption;
        }

        // No colour fade: the current state's colour is applied at once.
        static void Instant(Button target)
        {
            if (target == null) return;
            ColorBlock colors = target.colors;
            colors.fadeDuration = 0f;
            target.colors = colors;
            // Only the normal or disabled colour, times colorMultiplier, is applied; the
            // cross-fade takes zero seconds, ignores time scale and includes alpha, and hover or
            // pressed states are not considered here.
            Color state = target.interactable ? colors.normalColor : colors.disabledColor;
            if (target.targetGraphic != null) target.targetGraphic.CrossFadeColor(state * colors.colorMultiplier, 0f, true, true);
        }

        // On a wood-framed button, a caption dyed dark is whitened.
        static void LightCaption(Button target)
        {
            // Buttons whose graphic Jatify does not report as wearing the wood are skipped.
            if (target == null || !wears(target.targetGraphic as Image)) return;
            Color white = JatifyStyle.Colour("text", Color.white);
            foreach (TMP_Text text in target.GetComponentsInChildren<TMP_Text>(true))
            {
                if (Dark(text.color)) text.color = white;
            }
            foreach (Text text in target.GetComponentsInChildren<Text>(true))
            {
                if (Dark(text.color)) text.color = white;
            }
        }

        /// <summary>
        /// Only the HSV value counts, which is the largest channel: pure red has value 1 and stays
        /// as it is, while a grey of 0.2 is below 0.3 and is whitened.
        /// </summary>
        static bool Dark(Color colour)
        {
            Color.RGBToHSV(colour, out float hue, out float saturation, out float value);
            return value < DarkCaption;
        }

        // The owner's card, or an empty pair when it has none.
        static (Image, Image) Card(Transform owner)
        {
            // Transform.Find with a plain name searches direct children only, so a card on a
            // grandchild is not found.
            Transform found = owner != null ? owner.Find(CardName) : null;
            return found != null ? Pair(found) : (null, null);
        }

        // The face Image and its Fill child.
        static (Image, Image) Pair(Transform found)
        {
            Image image = found.GetComponent<Image>();
            // A missing Fill child gives a null fill next to the face; the face is null when the
            // card has no Image.
            Image fill = found.Find(FillName)?.GetComponent<Image>();
            return (image, fill);
        }
    }
}
