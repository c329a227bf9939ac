// Stand-in for Jotunn, the modding library: its prefab, piece, localization, render and GUI
// managers, the piece configs, the network compatibility attribute and the query of which mod
// added a prefab. The renderer is not rebuilt: a rendered icon is a blank sprite.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    public interface IModPrefab
    {
        BepInPlugin SourceMod { get; }
    }

    /// <summary>Which mod added a prefab; only prefabs added after Enable are known.</summary>
    public static class ModQuery
    {
        private class ModPrefab : IModPrefab
        {
            public BepInPlugin SourceMod { get; set; }
        }

        private static bool s_enabled;
        private static readonly Dictionary<string, ModPrefab> s_prefabs = new Dictionary<string, ModPrefab>();

        public static void Enable() => s_enabled = true;

        public static IModPrefab GetPrefab(string name) => s_prefabs.TryGetValue(name, out var p) ? p : null;

        internal static void Added(GameObject prefab, BepInPlugin mod)
        {
            if (s_enabled && prefab && mod != null) s_prefabs[prefab.name] = new ModPrefab { SourceMod = mod };
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite Icon;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        /// <summary>The prefab's references to vanilla assets are already real here, so there is nothing to fix.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
        }
    }

    public class CustomLocalization
    {
        /// <summary>The words reach the game's own localization, for that language.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            foreach (var pair in words) Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised by the game once its own prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Custom prefabs first, then any loaded object of that name that is not in the scene.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out var p) && p) return p;
            return Engine.AllObjects.FirstOrDefault(o => o.name == name && !o.activeInHierarchy);
        }

        /// <summary>A copy of a vanilla prefab under a new name, or null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (!source) return null;
            if (!m_container)
            {
                m_container = new GameObject("Prefabs");
                m_container.SetActive(false);
            }
            var copy = UnityEngine.Object.Instantiate(source, m_container.transform);
            copy.name = name;
            m_prefabs[name] = copy;
            return copy;
        }

        /// <summary>A prefab that a mod adds, which ModQuery then knows as that mod's.</summary>
        public void AddPrefab(GameObject prefab, BepInPlugin sourceMod)
        {
            m_prefabs[prefab.name] = prefab;
            ModQuery.Added(prefab, sourceMod);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            Pieces.Add(customPiece);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>Nothing is rendered here: the icon is a blank 128 x 128 sprite.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = target.name };
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The game's serif font, which has Latin letters only.</summary>
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold",
            new string(Enumerable.Range(0x20, 0x17F - 0x20 + 1).Select(i => (char)i).ToArray()));
    }
}
