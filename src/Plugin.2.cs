/*
 * Entry point that registers the terminal piece, its settings and its patches. Awake binds the
 * configuration entries, adds the piece's name and description translations, creates a persistent
 * object holding the TerminalSession component and applies each patch class in turn. Building the
 * piece and registering the in-game settings wait for Jotunn's vanilla-prefabs event, and each
 * handler unsubscribes itself so it runs only once. Recipe and BasePrefab are read when the piece
 * is built.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ChestTerminal
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("seneaL.valheim.api", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "pellatia.ChestTerminal";
        public const string ModName = "ChestTerminal";
        public const string Version = "0.4.0";
        /// <summary>
        /// The terminal's prefab name. Terminal.Is matches game objects whose names start with it,
        /// and it also serves as the translation key for the piece name.
        /// </summary>
        public const string PrefabName = "piece_chestterminal";

        /// <summary>
        /// Set in Awake; static so other classes can reach the plugin and its logger without a
        /// reference.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<bool> IncludeCartsAndShips;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<float> SearchBarOffset;
        internal static ConfigEntry<int> Columns;
        internal static ConfigEntry<bool> MergeStacks;
        internal static ConfigEntry<string> BasePrefab;
        internal static ConfigEntry<bool> Glow;

        /// <summary>
        /// Kept so OnDestroy can remove every patch made under this plugin's id.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The acceptable range limits the radius to 1 to 100 meters.
            Radius = Config.Bind("General", "Radius", 20f,
                new ConfigDescription("Radius (meters) around the terminal in which chests are scanned. / Радиус поиска сундуков вокруг терминала (м).", new AcceptableValueRange<float>(1f, 100f)));
            IncludeCartsAndShips = Config.Bind("General", "IncludeCartsAndShips", false,
                "Also show the contents of carts and ships in range. / Показывать также содержимое телег и кораблей.");
            Recipe = Config.Bind("Piece", "Recipe", "Wood:20,Resin:4",
                "Build cost as Item:Amount pairs separated by commas (restart required). / Стоимость постройки, Предмет:Кол-во через запятую (нужен перезапуск).");
            // A stored recipe equal to exactly this string is replaced with the default value; any
            // other custom recipe is kept.
            if (Recipe.Value == "FineWood:10,Bronze:2,SurtlingCore:1")
                Recipe.Value = (string)Recipe.DefaultValue;
            BasePrefab = Config.Bind("Piece", "BasePrefab", "piece_chest_blackmetal",
                "Vanilla chest the terminal takes its components and materials from; the model itself is the terminal's own (restart required). / Сундук игры, из которого берутся компоненты и материалы; модель у терминала своя (нужен перезапуск).");
            Glow = Config.Bind("Piece", "Glow", true,
                "Soft blue light from the terminal crystal (restart required). / Синяя подсветка от кристалла терминала (нужен перезапуск).");
            UiScale = Config.Bind("UI", "Scale", 1f,
                new ConfigDescription("Search bar scale. / Масштаб панели поиска.", new AcceptableValueRange<float>(0.5f, 2f)));
            Columns = Config.Bind("UI", "Columns", 8,
                new ConfigDescription("Width of the terminal window in slots. / Ширина окна терминала в ячейках.", new AcceptableValueRange<int>(5, 16)));
            MergeStacks = Config.Bind("UI", "MergeStacks", true,
                "Show all items of one kind as a single slot with the total amount. / Показывать одинаковые предметы одной ячейкой с общим количеством.");
            SearchBarOffset = Config.Bind("UI", "SearchBarOffset", 12f,
                new ConfigDescription("Distance of the search bar from the top of the screen (at 1080p). / Отступ панели поиска от верха экрана.", new AcceptableValueRange<float>(0f, 900f)));

            AddLocalizations();
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
            PrefabManager.OnVanillaPrefabsAvailable += AddSeneaLSettings;

            // DontDestroyOnLoad keeps the session component alive across scene loads.
            var go = new GameObject("ChestTerminal_Session");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<TerminalSession>();

            _harmony = new Harmony(Guid);
            // Each patch class is applied separately, so a failing one is logged and the others
            // still apply.
            foreach (var type in new[] { typeof(ContainerInteractPatch), typeof(ContainerHoverPatch), typeof(ContainerSavePatch), typeof(ContainerLoadPatch), typeof(ZInputPatch), typeof(MoveOutPatch), typeof(MoveAtPatch), typeof(MoveAllPatch), typeof(DragPatch), typeof(SplitPatch), typeof(DropPatch) })
            {
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Log.LogError($"Harmony patch {type.Name} failed: {ex}"); }
            }
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Clones the configured base chest into the terminal prefab, falling back to the wooden
        /// chest when that name is not found. When neither exists it logs an error and adds no
        /// piece. The cloned Container is renamed to the terminal token, and TerminalModel.Build is
        /// then applied to the clone.
        /// </summary>
        private void AddPiece()
        {
            try
            {
                var piece = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab.Value);
                if (!piece && BasePrefab.Value != "piece_chest_wood")
                {
                    Log.LogWarning("Base prefab '" + BasePrefab.Value + "' not found, using piece_chest_wood");
                    piece = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_chest_wood");
                }
                if (!piece)
                {
                    Log.LogError("No base chest prefab found, terminal piece not added");
                    return;
                }
                var container = piece.GetComponent<Container>();
                if (container) container.m_name = "$piece_chestterminal";
                TerminalModel.Build(piece);

                var config = new PieceConfig
                {
                    Name = "$piece_chestterminal",
                    Description = "$piece_chestterminal_desc",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    CraftingStation = "piece_workbench",
                    Requirements = ParseRecipe(Recipe.Value),
                };
                // Rendering the icon may throw; the piece is then still added, only without a
                // rendered icon.
                try
                {
                    config.Icon = RenderManager.Instance.Render(piece, RenderManager.IsometricRotation);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Could not render the terminal icon, using the chest icon: " + ex.Message);
                }
                PieceManager.Instance.AddPiece(new CustomPiece(piece, false, config));
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to add terminal piece: {ex}");
            }
            finally
            {
                // Unsubscribes in finally so the piece is attempted only once, even when building
                // it fails.
                PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            }
        }

        private static void AddSeneaLSettings()
        {
            // Unsubscribing first means a later firing of the event adds no duplicate settings.
            // Labels are passed as functions so the text is looked up each time they are invoked,
            // following the current language.
            PrefabManager.OnVanillaPrefabsAvailable -= AddSeneaLSettings;
            SeneaL.AddSetting(Radius, () => Loc.T("set_radius"), () => Loc.T("set_radius_tip"));
            SeneaL.AddSetting(Columns, () => Loc.T("set_columns"), () => Loc.T("set_columns_tip"));
            SeneaL.AddSetting(MergeStacks, () => Loc.T("set_merge"), () => Loc.T("set_merge_tip"));
            SeneaL.AddSetting(IncludeCartsAndShips, () => Loc.T("set_carts"), () => Loc.T("set_carts_tip"));
        }

        /// <summary>
        /// Parses "Item:Amount" pairs, so "Wood:20,Resin:4" gives Wood 20 and Resin 4. Entries
        /// without exactly one colon, or with a non-integer or non-positive amount, are logged and
        /// skipped, so "Stone" and "Wood:0" are both dropped. An empty, null or fully invalid
        /// recipe falls back to Wood 10.
        /// </summary>
        private static RequirementConfig[] ParseRecipe(string recipe)
        {
            var result = new List<RequirementConfig>();
            foreach (var part in (recipe ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out var amount) || amount <= 0)
                {
                    Log.LogWarning("Ignoring bad recipe entry '" + part + "'");
                    continue;
                }
                // Names and amounts are trimmed, so "Wood : 20" still parses; the per-level amount
                // is zero.
                result.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
            }
            if (result.Count == 0)
                result.Add(new RequirementConfig("Wood", 10, 0, true));
            return result.ToArray();
        }

        private static void AddLocalizations()
        {
            // Registers English and Russian translations for the piece name and description keys
            // that the piece config and the renamed container refer to through $ tokens.
            var loc = LocalizationManager.Instance.GetLocalization();
            var lang = "English";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { PrefabName, "Chest terminal" },
                { "piece_chestterminal_desc", "Opens all chests nearby as one big chest, with search and categories." },
            });
            lang = "Russian";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { PrefabName, "Терминал сундуков" },
                { "piece_chestterminal_desc", "Открывает все сундуки поблизости как один большой сундук, с поиском и категориями." },
            });
        }
    }
}
