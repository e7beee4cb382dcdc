// Stand-in only (no engine counterpart): the console's eye and hand on the UI: lists what is on screen, clicks buttons and hovers labels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Describe lists every active canvas tree as an outline of panels (named objects with an
    /// Image), texts ("...") and buttons ([label], with "(disabled)" when they cannot be clicked).
    /// Click presses a button or toggle by its label; Hover points at a label and reports what
    /// appeared. Labels match case-insensitively; "label#N" picks the N-th of equal labels.
    /// </summary>
    public static class UiProbe
    {
        /// <summary>How long Hover keeps the pointer still before it looks again (tooltips wait).</summary>
        public const float HoverSeconds = 1f;
        private const int LongestInlineRow = 110;

        private static GameObject hovered;

        /// <summary>The object the pointer is on (set by Hover), or null.</summary>
        public static GameObject Hovered { get { return hovered != null ? hovered : null; } }

        /// <summary>Where the pointer is, in screen pixels: the centre of what Hover last pointed at.</summary>
        public static Vector2 PointerPosition { get; private set; }

        /// <summary>Why the last Click or Hover did nothing.</summary>
        public static string LastError { get; private set; }

        private sealed class Node
        {
            public string Line;
            public List<Node> Children;
        }

        private sealed class Clickable
        {
            public Selectable Target;
            public string Label;
            public bool Enabled;
        }

        /// <summary>The active root canvases, in drawing order.</summary>
        public static List<RectTransform> Roots()
        {
            var canvases = new List<Canvas>();
            foreach (GameObject go in Engine.AllObjects)
            {
                if (go == null || !go.activeInHierarchy) continue;
                Canvas canvas = go.GetComponent<Canvas>();
                if (canvas == null || !canvas.enabled || !canvas.isRootCanvas) continue;
                canvases.Add(canvas);
            }
            var roots = new List<RectTransform>();
            foreach (Canvas canvas in canvases.OrderBy(c => c.sortingOrder))
            {
                RectTransform rt = canvas.transform as RectTransform;
                if (rt == null) rt = canvas.gameObject.AddComponent<RectTransform>();
                roots.Add(rt);
            }
            return roots;
        }

        public static string Describe()
        {
            LayoutRebuilder.RebuildAll();
            List<Clickable> clickables = Clickables();
            var numbers = Numbering(clickables);
            var sb = new StringBuilder();
            foreach (RectTransform root in Roots())
            {
                var items = new List<Node>();
                for (int i = 0; i < root.childCount; i++) Walk(root.GetChild(i), items, numbers);
                if (items.Count == 0) continue;
                sb.Append("== ").Append(Name(root.gameObject)).Append(" ==\n");
                foreach (Node node in items) Render(node, 1, sb);
            }
            return sb.Length == 0 ? "(nothing on screen)" : sb.ToString().TrimEnd('\n');
        }

        /// <summary>Where each shown object of that name is on screen: its corners in screen pixels and its size.</summary>
        public static string Where(string name)
        {
            LayoutRebuilder.RebuildAll();
            var sb = new StringBuilder();
            var corners = new Vector3[4];
            foreach (RectTransform root in Roots())
                foreach (RectTransform rt in root.GetComponentsInChildren<RectTransform>(false))
                {
                    if (!string.Equals(Name(rt.gameObject), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    rt.GetWorldCorners(corners);
                    sb.Append(Name(rt.gameObject)).Append(": x ").Append(Px(corners[0].x)).Append("..").Append(Px(corners[2].x))
                        .Append(", y ").Append(Px(corners[0].y)).Append("..").Append(Px(corners[2].y))
                        .Append(" (").Append(Px(corners[2].x - corners[0].x)).Append(" x ").Append(Px(corners[2].y - corners[0].y)).Append(")\n");
                }
            return sb.Length == 0 ? "nothing called '" + (name ?? "").Trim() + "' on screen" : sb.ToString().TrimEnd('\n');
        }

        private static string Px(float value)
        {
            return Mathf.RoundToInt(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool Click(string label)
        {
            LastError = null;
            // The target is chosen by label alone, with no hit test, so a button covered by
            // another panel is still pressed here. In Unity, a pointer press goes to the topmost
            // graphic under the pointer.
            Clickable target = Find(label, out string error);
            if (target == null) { LastError = error; return false; }
            var data = Pointer(target.Target.gameObject);
            data.pointerPress = target.Target.gameObject;
            data.pointerClick = target.Target.gameObject;
            data.clickCount = 1;
            // Only the click event is sent. Unity's input module sends pointer down and pointer up
            // before the click, so handlers of those two events never run on a probe click.
            ExecuteEvents.Execute(target.Target.gameObject, data, ExecuteEvents.pointerClickHandler);
            return true;
        }

        /// <summary>Moves the pointer onto the label, waits HoverSeconds of game time and returns the screen lines that
        /// appeared ("+ ...") and went away ("- ...").</summary>
        public static string Hover(string label)
        {
            LastError = null;
            GameObject target = FindHoverTarget(label);
            if (target == null)
            {
                LastError = "nothing labelled '" + label + "' on screen";
                return LastError;
            }
            List<string> before = Lines(Describe());
            MovePointer(target);
            Engine.Run(HoverSeconds);
            List<string> after = Lines(Describe());
            List<string> gone = Minus(before, after);
            List<string> came = Minus(after, before);
            var sb = new StringBuilder("hovering '" + (label ?? "").Trim() + "'");
            if (came.Count == 0 && gone.Count == 0) sb.Append("\n(nothing changed on screen)");
            foreach (string line in came) sb.Append("\n+ ").Append(line.Trim());
            foreach (string line in gone) sb.Append("\n- ").Append(line.Trim());
            return sb.ToString();
        }

        /// <summary>Takes the pointer off whatever it is on.</summary>
        public static void Unhover() { MovePointer(null); }

        // Pointer exit for the objects left, pointer enter for the objects entered (the target and
        // its parents), as the event system sends them.
        private static void MovePointer(GameObject target)
        {
            var oldChain = Chain(Hovered);
            var newChain = Chain(target);
            foreach (GameObject go in oldChain)
                if (go != null && !newChain.Contains(go))
                    ExecuteEvents.Execute(go, Pointer(target), ExecuteEvents.pointerExitHandler);
            hovered = target;
            if (target != null) PointerPosition = Pointer(target).position;
            foreach (GameObject go in newChain)
                if (!oldChain.Contains(go))
                    ExecuteEvents.Execute(go, Pointer(target), ExecuteEvents.pointerEnterHandler);
        }

        private static List<GameObject> Chain(GameObject from)
        {
            var chain = new List<GameObject>();
            for (Transform t = from != null ? from.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        private static PointerEventData Pointer(GameObject target)
        {
            var data = new PointerEventData(EventSystem.current);
            data.button = PointerEventData.InputButton.Left;
            data.pointerEnter = target;
            if (target != null && target.transform is RectTransform rt)
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                data.position = new Vector2((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
            }
            return data;
        }

        // The lines of a that are not in b (each line of b cancels one equal line of a).
        private static List<string> Minus(List<string> a, List<string> b)
        {
            var rest = new List<string>(b);
            var result = new List<string>();
            foreach (string line in a)
            {
                int at = rest.IndexOf(line);
                if (at >= 0) rest.RemoveAt(at);
                else result.Add(line);
            }
            return result;
        }

        private static List<string> Lines(string text)
        {
            return text.Split('\n').ToList();
        }

        // ---- finding things ----

        private static bool Visible(GameObject go)
        {
            if (!go.activeSelf) return false;
            // A CanvasGroup at alpha zero hides its subtree from the probe, and blocksRaycasts is
            // never read. In Unity, an alpha-zero group still takes raycasts, and only
            // blocksRaycasts turned off lets the pointer pass through.
            foreach (CanvasGroup group in go.GetComponents<CanvasGroup>())
                if (group.enabled && group.alpha <= 0f) return false;
            return true;
        }

        private static Selectable ButtonOn(GameObject go)
        {
            Button button = go.GetComponent<Button>();
            if (button != null) return button;
            return go.GetComponent<Toggle>();
        }

        /// <summary>The text a graphic shows, on one line; null when it shows none.</summary>
        private static string Shown(GameObject go)
        {
            var parts = new List<string>();
            foreach (Graphic g in go.GetComponents<Graphic>())
            {
                if (!g.enabled || g.color.a <= 0f) continue;
                string s = null;
                if (g is Text legacy) s = TextMeasure.Plain(legacy.text, legacy.supportRichText);
                else if (g is TMP_Text tmp) s = tmp.GetParsedText();
                if (s == null) continue;
                s = OneLine(s);
                if (s.Length > 0) parts.Add(s);
            }
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        private static string OneLine(string s)
        {
            var lines = s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join(" / ", lines);
        }

        private static string LabelOf(GameObject button)
        {
            var parts = new List<string>();
            CollectTexts(button.transform, parts);
            return parts.Count > 0 ? string.Join(" ", parts) : Name(button);
        }

        private static void CollectTexts(Transform t, List<string> parts)
        {
            if (!Visible(t.gameObject)) return;
            string s = Shown(t.gameObject);
            if (s != null) parts.Add(s);
            for (int i = 0; i < t.childCount; i++) CollectTexts(t.GetChild(i), parts);
        }

        private static string Name(GameObject go)
        {
            return go.name.Replace("(Clone)", "").Trim();
        }

        private static List<Clickable> Clickables()
        {
            var list = new List<Clickable>();
            foreach (RectTransform root in Roots())
                for (int i = 0; i < root.childCount; i++) CollectClickables(root.GetChild(i), list);
            return list;
        }

        private static void CollectClickables(Transform t, List<Clickable> list)
        {
            if (!Visible(t.gameObject)) return;
            Selectable button = ButtonOn(t.gameObject);
            if (button != null)
            {
                list.Add(new Clickable { Target = button, Label = LabelOf(t.gameObject), Enabled = button.enabled && button.IsInteractable() });
                return;
            }
            for (int i = 0; i < t.childCount; i++) CollectClickables(t.GetChild(i), list);
        }

        private static Dictionary<Selectable, string> Numbering(List<Clickable> clickables)
        {
            var counts = new Dictionary<string, int>();
            foreach (Clickable c in clickables)
            {
                string key = c.Label.Trim().ToLowerInvariant();
                counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            var seen = new Dictionary<string, int>();
            var shown = new Dictionary<Selectable, string>();
            foreach (Clickable c in clickables)
            {
                string key = c.Label.Trim().ToLowerInvariant();
                seen[key] = seen.TryGetValue(key, out int n) ? n + 1 : 1;
                shown[c.Target] = counts[key] > 1 ? c.Label + "#" + seen[key] : c.Label;
            }
            return shown;
        }

        private static void SplitLabel(string label, out string text, out int number)
        {
            text = (label ?? "").Trim();
            number = 0;
            int hash = text.LastIndexOf('#');
            if (hash > 0 && int.TryParse(text.Substring(hash + 1), out int n) && n > 0)
            {
                number = n;
                text = text.Substring(0, hash).Trim();
            }
        }

        // Without a number the first button that can be clicked wins; "label#N" is the N-th
        // button showing that label, clickable or not.
        private static Clickable Find(string label, out string error)
        {
            SplitLabel(label, out string text, out int number);
            List<Clickable> all = Clickables();
            var matches = all.Where(c => string.Equals(c.Label.Trim(), text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                matches = all.Where(c => string.Equals(Name(c.Target.gameObject), text, StringComparison.OrdinalIgnoreCase)).ToList();
            error = null;
            if (matches.Count == 0) { error = "no button '" + text + "' on screen"; return null; }
            Clickable pick;
            if (number > 0)
            {
                if (number > matches.Count) { error = "only " + matches.Count + " button(s) '" + text + "' on screen"; return null; }
                pick = matches[number - 1];
            }
            else
            {
                pick = matches.FirstOrDefault(c => c.Enabled) ?? matches[0];
            }
            if (!pick.Enabled) { error = "button '" + pick.Label + "' is disabled"; return null; }
            return pick;
        }

        private static GameObject FindHoverTarget(string label)
        {
            SplitLabel(label, out string text, out int number);
            var found = new List<GameObject>();
            foreach (RectTransform root in Roots())
                for (int i = 0; i < root.childCount; i++) CollectHoverTargets(root.GetChild(i), text, found);
            if (found.Count == 0) return null;
            int index = number > 0 ? number - 1 : 0;
            return index < found.Count ? found[index] : null;
        }

        private static void CollectHoverTargets(Transform t, string text, List<GameObject> found)
        {
            GameObject go = t.gameObject;
            if (!Visible(go)) return;
            Selectable button = ButtonOn(go);
            if (button != null)
            {
                if (string.Equals(LabelOf(go).Trim(), text, StringComparison.OrdinalIgnoreCase)) found.Add(go);
                return;
            }
            string shown = Shown(go);
            if ((shown != null && string.Equals(shown.Trim(), text, StringComparison.OrdinalIgnoreCase))
                || string.Equals(Name(go), text, StringComparison.OrdinalIgnoreCase))
                found.Add(go);
            for (int i = 0; i < t.childCount; i++) CollectHoverTargets(t.GetChild(i), text, found);
        }

        // ---- the outline ----

        private static bool IsListPart(GameObject go)
        {
            if (go.GetComponent<ScrollRect>() != null || go.GetComponent<Mask>() != null || go.GetComponent<RectMask2D>() != null) return true;
            ScrollRect scroll = go.GetComponentInParent<ScrollRect>();
            return scroll != null && (scroll.content == go.transform || scroll.viewport == go.transform);
        }

        // Scroll views, masks and list contents only hold what is in them, so they add no level.
        private static bool IsPanel(GameObject go)
        {
            if (IsListPart(go)) return false;
            foreach (Graphic g in go.GetComponents<Graphic>())
                if (g.enabled && (g is Image || g is RawImage)) return true;
            return false;
        }

        private static void Walk(Transform t, List<Node> output, Dictionary<Selectable, string> numbers)
        {
            GameObject go = t.gameObject;
            if (!Visible(go)) return;
            Selectable button = ButtonOn(go);
            if (button != null)
            {
                string label = numbers.TryGetValue(button, out string l) ? l : LabelOf(go);
                bool enabled = button.enabled && button.IsInteractable();
                string line = button is Toggle toggle
                    ? (toggle.isOn ? "[x] " : "[ ] ") + label
                    : "[" + label + "]";
                output.Add(new Node { Line = enabled ? line : line + " (disabled)" });
                return;
            }
            var items = new List<Node>();
            string shown = Shown(go);
            if (shown != null) items.Add(new Node { Line = "\"" + shown + "\"" });
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), items, numbers);
            if (items.Count > 0 && IsPanel(go)) output.Add(new Node { Line = Name(go) + ":", Children = items });
            else
            {
                // A plain holder of a single panel lends it its name: "Store/Bkg:".
                if (items.Count == 1 && items[0].Children != null && !IsListPart(go)) items[0].Line = Name(go) + "/" + items[0].Line;
                output.AddRange(items);
            }
        }

        private static void Render(Node node, int indent, StringBuilder sb)
        {
            string pad = new string(' ', indent * 2);
            if (node.Children == null)
            {
                sb.Append(pad).Append(node.Line).Append('\n');
                return;
            }
            if (node.Children.All(c => c.Children == null))
            {
                string inline = node.Line + " " + string.Join("  ", node.Children.Select(c => c.Line));
                if (inline.Length <= LongestInlineRow)
                {
                    sb.Append(pad).Append(inline).Append('\n');
                    return;
                }
            }
            sb.Append(pad).Append(node.Line).Append('\n');
            foreach (Node child in node.Children) Render(child, indent + 1, sb);
        }
    }
}
