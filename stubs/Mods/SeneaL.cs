// Stand-in for SeneaL UI (seneaL.valheim.ui) and SeneaL API (seneaL.valheim.api), optional UI
// mods: a search box and a bar of chips mounted into a panel, and a list of mod settings.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SeneaLUI.Components
{
    public class SearchBox
    {
        private static readonly List<SearchBox> Live = new List<SearchBox>();
        private string m_text = "";

        public RectTransform Root { get; }
        public bool Focused { get; set; }
        public string Placeholder { get; private set; } = "";
        public event Action<string> Changed;

        public SearchBox(RectTransform panel, string name, float width, string icon)
        {
            Root = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            Root.SetParent(panel, false);
            SetWidth(width);
            Live.Add(this);
        }

        /// <summary>What the player typed; each change is announced.</summary>
        public string Text
        {
            get => m_text;
            set { m_text = value ?? ""; Changed?.Invoke(m_text); }
        }

        public void SetPlaceholder(string text) => Placeholder = text;

        public void SetWidth(float width) => Root.sizeDelta = new Vector2(width, 32f);

        /// <summary>The boxes shown in a panel.</summary>
        public static IEnumerable<SearchBox> In(Transform panel) => Live.Where(b => b.Root && b.Root.parent == panel);
    }

    /// <summary>A row of chips that wraps within MaxWidth. Show says which chips are visible (all when null).</summary>
    public class ChipBar
    {
        private const float ChipH = 28f, Gap = 4f;
        private static readonly List<ChipBar> Live = new List<ChipBar>();
        private readonly Action<int> m_onClick;

        public RectTransform Root { get; }
        public bool[] Show;
        public float MaxWidth = 600f;
        public string[] Labels { get; private set; }
        public int On { get; private set; } = -1;

        public ChipBar(RectTransform panel, string name, string[] icons, Action<int> onClick)
        {
            Root = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            Root.SetParent(panel, false);
            Labels = icons.Select(i => i ?? "").ToArray();
            m_onClick = onClick;
            Live.Add(this);
        }

        public bool Visible(int i) => Show == null || i >= Show.Length || Show[i];

        /// <summary>A chip is 16 units plus 9 a character wide.</summary>
        private IEnumerable<float> ChipWidths() =>
            Enumerable.Range(0, Labels.Length).Where(Visible).Select(i => 16f + 9f * Labels[i].Length);

        private int Rows(out float widest)
        {
            int rows = 1;
            float x = 0f;
            widest = 0f;
            foreach (var w in ChipWidths())
            {
                if (x > 0f && x + w > MaxWidth) { rows++; x = 0f; }
                x += w + Gap;
                widest = Mathf.Max(widest, x - Gap);
            }
            return rows;
        }

        public float Width { get { Rows(out var w); return w; } }
        public float Height => Rows(out _) * (ChipH + Gap) - Gap;

        public void SetLabels(string[] labels) => Labels = labels.Select(l => l ?? "").ToArray();
        public void SetOn(int index) => On = index;

        /// <summary>The player clicks the visible chip with this label; false when there is none.</summary>
        public bool Click(string label)
        {
            var i = Array.FindIndex(Labels, l => l == label);
            while (i >= 0 && !Visible(i)) i = Array.FindIndex(Labels, i + 1, l => l == label);
            if (i < 0) return false;
            m_onClick(i);
            return true;
        }

        /// <summary>The bars shown in a panel, top to bottom.</summary>
        public static IEnumerable<ChipBar> In(Transform panel) => Live
            .Where(b => b.Root && b.Root.parent == panel && b.Root.gameObject.activeSelf)
            .OrderBy(b => -b.Root.anchoredPosition.y);
    }
}

namespace SeneaL.API
{
    public static class ModSettings
    {
        public class Setting
        {
            public string ModId, ModName;
            public ConfigEntryBase Entry;
            public Func<string> Label, Tip;
        }

        public static List<Setting> All { get; } = new List<Setting>();

        public static void Add(string modId, string modName, ConfigEntryBase entry, Func<string> label, Func<string> tip) =>
            All.Add(new Setting { ModId = modId, ModName = modName, Entry = entry, Label = label, Tip = tip });
    }
}
