// Part of the Player, the host that stands in for the Unity player: reads the screen as text and
// finds buttons by their label or icon path.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Landavel.Player
{
    public static class Screen
    {
        /// <summary>Active objects in hierarchy order.</summary>
        static IEnumerable<GameObject> Walk()
        {
            var stack = new Stack<GameObject>(Engine.Roots().Reverse());
            while (stack.Count > 0)
            {
                var go = stack.Pop();
                if (!go.activeInHierarchy) continue;
                yield return go;
                for (int i = go.transform.childCount - 1; i >= 0; i--) stack.Push(go.transform.GetChild(i).gameObject);
            }
        }

        public static List<Button> Buttons() =>
            Walk().Select(go => go.GetComponent<Button>()).Where(b => b != null && b.enabled).ToList();

        /// <summary>The button's child texts; else its icon's Resources path; else where it sits.</summary>
        public static string Label(Button button)
        {
            var texts = button.GetComponentsInChildren<Text>().Where(t => t.enabled && t.text.Length > 0).Select(t => Flat(t.text));
            if (texts.Any()) return string.Join(" ", texts);
            var icon = button.GetComponentsInChildren<Image>().FirstOrDefault(i => i.sprite != null && i.sprite.ResourcePath != null);
            if (icon != null) return icon.sprite.ResourcePath;
            var parent = button.transform.parent;
            return "(in " + (parent.parent != null ? parent.parent.gameObject.name + "/" : "") + parent.gameObject.name + ")";
        }

        /// <summary>Each active text outside a button, then each button numbered from 1.</summary>
        public static List<string> Lines()
        {
            var lines = new List<string>();
            int n = 0;
            foreach (var go in Walk())
            {
                var text = go.GetComponent<Text>();
                if (text != null && text.enabled && text.text.Length > 0 && go.GetComponentInParentButton() == null)
                    lines.Add("  " + Flat(text.text));
                var button = go.GetComponent<Button>();
                if (button != null && button.enabled)
                    lines.Add($"[{++n}] {Label(button)}" + (button.interactable ? "" : " (disabled)"));
            }
            return lines;
        }

        static Button GetComponentInParentButton(this GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<Button>() is Button b) return b;
            return null;
        }

        static string Flat(string text) => text.Replace("\n", " | ");

        /// <summary>A button by number (from 1) or by label (the whole label, or one of its texts),
        /// the first one that can be pressed where several match.</summary>
        public static Button Find(string which)
        {
            var buttons = Buttons();
            if (int.TryParse(which, out int n)) return n >= 1 && n <= buttons.Count ? buttons[n - 1] : null;
            var matches = buttons.Where(b => Label(b) == which).ToList();
            if (matches.Count == 0)
                matches = buttons.Where(b => b.GetComponentsInChildren<Text>().Any(t => t.enabled && Flat(t.text) == which)).ToList();
            return matches.FirstOrDefault(b => b.interactable) ?? matches.FirstOrDefault();
        }

        public static InputField Field(string name) =>
            Walk().Where(go => go.name == name).Select(go => go.GetComponent<InputField>()).FirstOrDefault(f => f != null);
    }
}
