// Stand-in for the game's graphics settings tab (Valheim.SettingsGui): a list of rows built as the
// game lays them out (a toggle row, a stepper row, a row with a button, a slider template with its
// warning tip), the private fields that name them, and the console's `settings` command that prints
// the active rows and clicks their controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class SettingsTooltip : MonoBehaviour
    {
        internal string Title, Text;
        public void SetTexts(string title, string text) { Title = title; Text = text; }
    }

    public class GraphicsSettings : MonoBehaviour
    {
        public const float RowHeight = 40f, Spacing = 10f;

        static GraphicsSettings open;

        private Toggle m_vsyncToggle;
        private Button m_graphicPresetLeft;
        private Button m_testResolutionButton;
        private GameObject m_qualitySliderPrefab;
        private RectTransform m_listRoot;
        private VerticalLayoutGroup m_verticalLayoutGroup;

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go;
        }

        static TMP_Text Text(Transform parent, string name, string text)
        {
            TMP_Text t = Child(parent, name).AddComponent<TMP_Text>();
            t.text = text;
            return t;
        }

        static GraphicsSettings Create()
        {
            var root = new GameObject("GraphicsSettings");
            GraphicsSettings tab = root.AddComponent<GraphicsSettings>();
            GameObject list = Child(root.transform, "List");
            tab.m_listRoot = (RectTransform)list.transform;
            tab.m_verticalLayoutGroup = list.AddComponent<VerticalLayoutGroup>();
            tab.m_verticalLayoutGroup.spacing = Spacing;

            GameObject vsync = Child(list.transform, "VSync");
            tab.m_vsyncToggle = vsync.AddComponent<Toggle>();
            Text(vsync.transform, "Label", "Vsync");

            GameObject preset = Child(list.transform, "GraphicsPreset");
            Text(preset.transform, "Label", "Graphics preset");
            GameObject stepper = Child(preset.transform, "Stepper");
            tab.m_graphicPresetLeft = Child(stepper.transform, "Left").AddComponent<Button>();
            Text(Child(stepper.transform, "Value").transform, "Text", "Medium");
            Child(stepper.transform, "Right").AddComponent<Button>();
            Text(preset.transform, "GraphicsModeDescr", "Balanced quality and speed.");

            GameObject resolution = Child(list.transform, "Resolution");
            Text(resolution.transform, "Label", "Resolution");
            GameObject test = Child(resolution.transform, "TestResolution");
            tab.m_testResolutionButton = test.AddComponent<Button>();
            Text(test.transform, "Text", "Test");

            tab.m_qualitySliderPrefab = Child(root.transform, "QualitySlider");
            tab.m_qualitySliderPrefab.SetActive(false);
            Child(Child(tab.m_qualitySliderPrefab.transform, "Info").transform, "Warning").AddComponent<SettingsTooltip>();
            return tab;
        }

        /// <summary>The tab shows the current settings; the list is as high as its rows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            // The stub always turns vsync on and sizes the list for exactly three rows of 40 plus
            // 10 spacing (150), whatever is stored, whereas the game's tab shows the settings that
            // are stored.
            m_vsyncToggle.SetIsOnWithoutNotify(true);
            m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 3 * (RowHeight + Spacing));
        }

        /// <summary><c>settings</c>, <c>settings ROW CONTROL</c>, <c>settings close</c>.</summary>
        internal static void Command(string args)
        {
            if (args == "close")
            {
                if (open != null) Destroy(open.gameObject);
                open = null;
                Console.WriteLine("settings closed");
                return;
            }
            if (open == null)
            {
                open = Create();
                open.Initialize();
            }
            if (args.Length > 0) Console.WriteLine(open.Click(args));
            open.Print();
        }

        IEnumerable<Transform> Rows() => m_listRoot.Cast<Transform>().Where(r => r.gameObject.activeSelf);

        static string Label(Transform row) => row.Find("Label")?.GetComponent<TMP_Text>()?.text ?? row.gameObject.name;

        static IEnumerable<Button> RowButtons(Transform row) =>
            row.Cast<Transform>().Where(c => c.gameObject.activeSelf && c.gameObject.name != "Stepper")
                .Select(c => c.gameObject.GetComponent<Button>()).Where(b => b != null);

        static string State(Selectable s) => s.interactable ? "" : " (disabled)";

        void Print()
        {
            Console.WriteLine($"settings: graphics, list {m_listRoot.rect.height:0} high");
            foreach (Transform row in Rows())
            {
                var parts = new List<string> { Label(row) };
                Toggle toggle = row.gameObject.GetComponent<Toggle>();
                if (toggle != null) parts.Add(toggle.isOn ? "[on]" : "[off]");
                Transform stepper = row.Find("Stepper");
                if (stepper != null && stepper.gameObject.activeSelf)
                {
                    Button left = stepper.Find("Left").gameObject.activeSelf ? stepper.Find("Left").GetComponent<Button>() : null;
                    Button right = stepper.Find("Right").gameObject.activeSelf ? stepper.Find("Right").GetComponent<Button>() : null;
                    parts.Add((left != null ? "[<]" + State(left) + " " : "") + stepper.Find("Value/Text").GetComponent<TMP_Text>().text
                              + (right != null ? " [>]" + State(right) : ""));
                }
                int n = 0;
                foreach (Button b in RowButtons(row))
                    parts.Add($"{++n}:[{b.gameObject.GetComponentInChildren<TMP_Text>(true)?.text}]{State(b)}");
                Console.WriteLine("settings:   " + string.Join("  ", parts));
            }
        }

        /// <summary>ROW is the row of that label, else the first whose label starts with it as a word, else at all.</summary>
        string Click(string args)
        {
            int cut = args.LastIndexOf(' ');
            if (cut < 0) return "settings ROW toggle|left|right|1|2";
            string name = args.Substring(0, cut).Trim(), control = args.Substring(cut + 1);
            List<Transform> rows = Rows().ToList();
            Transform row = rows.FirstOrDefault(r => Label(r) == name)
                            ?? rows.FirstOrDefault(r => Label(r).StartsWith(name + " ", StringComparison.Ordinal))
                            ?? rows.FirstOrDefault(r => Label(r).StartsWith(name, StringComparison.Ordinal));
            if (row == null) return "no row " + name;
            bool done;
            switch (control)
            {
                case "toggle": done = row.gameObject.GetComponent<Toggle>()?.Click() ?? false; break;
                case "left": done = row.Find("Stepper/Left")?.GetComponent<Button>()?.Click() ?? false; break;
                case "right": done = row.Find("Stepper/Right")?.GetComponent<Button>()?.Click() ?? false; break;
                default:
                    Button b = int.TryParse(control, out int i) ? RowButtons(row).Skip(i - 1).FirstOrDefault() : null;
                    done = b?.Click() ?? false;
                    break;
            }
            return done ? $"clicked {control} of {Label(row)}" : $"{control} of {Label(row)} cannot be clicked";
        }
    }
}
