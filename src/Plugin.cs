/*
 * Sets up the mod: it binds the config entries, adds the piece's English and Russian names, and
 * hooks piece creation and the settings registration to the moment vanilla prefabs become
 * available. It creates a scene-persistent session object and applies each Harmony patch class on
 * its own, logging failures. RadiusMarker draws the terminal's reach with a copy of the
 * workbench's area circle and highlights the chests in range, using short timers so hover and
 * placement don't rescan every frame. Rarity looks up optional rarity methods from other mods by
 * reflection once, and switches itself off for good after the first failed call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ChestTerminal
{
    /// <summary>
    /// Jotunn's EveryoneMustHaveMod with Minor strictness means every peer needs the mod and the
    /// major and minor parts of Version must match.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("seneaL.valheim.api", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    // Soft, so rarity names show when those mods are installed but nothing is needed to play
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only this mod's
        /// patches.
        /// </summary>
        public const string Guid = "pellatia.ChestTerminal";
        public const string ModName = "ChestTerminal";
        public const string Version = "0.6.4";
        /// <summary>
        /// Cloned prefab name, and without the $ also the localization key; instances and the
        /// placement ghost get suffixed names, which is why name checks use StartsWith.
        /// </summary>
        public const string PrefabName = "piece_chestterminal";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so patches and helpers read the live value; entries described as needing a
        /// restart are read only once at startup.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<bool> IncludeCartsAndShips;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<float> SearchBarOffset;
        internal static ConfigEntry<int> Columns;
        internal static ConfigEntry<bool> MergeStacks;
        internal static ConfigEntry<bool> SearchByMod;
        internal static ConfigEntry<SortMode> Sort;
        internal static ConfigEntry<bool> ModInTooltip;
        internal static ConfigEntry<bool> ShowRadius;
        internal static ConfigEntry<bool> HighlightChests;
        internal static ConfigEntry<string> ExcludeContainers;
        internal static ConfigEntry<string> BasePrefab;
        internal static ConfigEntry<bool> Glow;

        private Harmony _harmony;

        /// <summary>
        /// Order matters: config is bound before anything reads it, and the two prefab handlers
        /// only run later, when Jotunn raises the event.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // AcceptableValueRange keeps the radius within 1 to 100 m; the same value sizes the
            // marker circle and every chest scan.
            Radius = Config.Bind("General", "Radius", 20f,
                new ConfigDescription("Radius (meters) around the terminal in which chests are scanned. / Радиус поиска сундуков вокруг терминала (м).",
                    new AcceptableValueRange<float>(1f, 100f)));
            IncludeCartsAndShips = Config.Bind("General", "IncludeCartsAndShips", false,
                "Also show the contents of carts and ships in range. / Показывать также содержимое телег и кораблей.");
            ExcludeContainers = Config.Bind("General", "ExcludeContainers", "",
                "Containers the terminal never uses: parts of their prefab or display names, separated by commas (e.g. barrel,trader). / Хранилища, которые терминал не трогает: части имени префаба или названия через запятую.");
            SearchByMod = Config.Bind("General", "SearchByMod", true,
                "Let the search also match the name of the mod that adds an item (restart required). / Поиск также по названию мода, который добавил предмет (нужен перезапуск).");
            // Read only here, so switching it on or off needs a restart; a failure only disables
            // mod-name search and is logged as a warning.
            if (SearchByMod.Value) { try { ModQuery.Enable(); } catch (Exception e) { Log.LogWarning($"Search by mod name is unavailable: {e.Message}"); } }
            Recipe = Config.Bind("Piece", "Recipe", "Wood:20,Resin:4",
                "Build cost as Item:Amount pairs separated by commas (restart required). / Стоимость постройки, Предмет:Кол-во через запятую (нужен перезапуск).");
            // Configs that still hold the old default cost move onto the new default
            if (Recipe.Value == "FineWood:10,Bronze:2,SurtlingCore:1") Recipe.Value = (string)Recipe.DefaultValue;
            // If this prefab can't be cloned, AddPiece falls back to piece_chest_wood.
            BasePrefab = Config.Bind("Piece", "BasePrefab", "piece_chest_blackmetal",
                new ConfigDescription("Vanilla chest the terminal takes its components and materials from; the model itself is the terminal's own (restart required). / Сундук игры, из которого берутся компоненты и материалы; модель у терминала своя (нужен перезапуск).",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            Glow = Config.Bind("Piece", "Glow", true,
                "Soft blue light from the terminal crystal (restart required). / Синяя подсветка от кристалла терминала (нужен перезапуск).");
            UiScale = Config.Bind("UI", "Scale", 1f,
                new ConfigDescription("Search bar scale. / Масштаб панели поиска.", new AcceptableValueRange<float>(0.5f, 2f)));
            Columns = Config.Bind("UI", "Columns", 8,
                new ConfigDescription("Width of the terminal window in slots. / Ширина окна терминала в ячейках.", new AcceptableValueRange<int>(5, 16)));
            Sort = Config.Bind("UI", "Sort", SortMode.Category,
                "Order of items in the terminal. / Порядок предметов в терминале.");
            ModInTooltip = Config.Bind("UI", "ModInTooltip", true,
                "Show the mod that adds an item at the bottom of its tooltip (needs SearchByMod). / Показывать в подсказке предмета, какой мод его добавил (нужен SearchByMod).");
            ShowRadius = Config.Bind("UI", "ShowRadius", true,
                "Draw the terminal radius on the ground while placing or looking at it. / Рисовать радиус терминала на земле.");
            HighlightChests = Config.Bind("UI", "HighlightChests", true,
                "Light up the chests in range while the terminal is looked at or placed. / Подсвечивать сундуки в радиусе, пока смотришь на терминал или ставишь его.");
            MergeStacks = Config.Bind("UI", "MergeStacks", true,
                "Show all items of one kind as a single slot with the total amount. / Показывать одинаковые предметы одной ячейкой с общим количеством.");
            SearchBarOffset = Config.Bind("UI", "SearchBarOffset", 12f,
                new ConfigDescription("Distance of the search bar from the top of the screen (at 1080p). / Отступ панели поиска от верха экрана.",
                    new AcceptableValueRange<float>(0f, 900f)));
            AddLocalizations();

            // Both handlers unsubscribe themselves on their first call, so each runs once even if
            // the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
            PrefabManager.OnVanillaPrefabsAvailable += AddSeneaLSettings;

            // DontDestroyOnLoad keeps the session component alive across scene changes, so it is
            // created once per game start.
            var sess = new GameObject("ChestTerminal_Session");
            DontDestroyOnLoad(sess);
            sess.AddComponent<TerminalSession>();

            _harmony = new Harmony(Guid);
            // One failed patch class must not stop the others
            foreach (Type t in new[]
            {
                typeof(ContainerInteractPatch), typeof(ContainerHoverPatch), typeof(ContainerSavePatch),
                typeof(ContainerLoadPatch), typeof(ZInputPatch), typeof(MoveOutPatch), typeof(MoveAtPatch),
                typeof(MoveAllPatch), typeof(DragPatch), typeof(SplitPatch), typeof(DropPatch),
                typeof(TooltipPatch), typeof(ContainerAwakePatch)
            })
            {
                // CreateClassProcessor resolves that class's TargetMethods and patches; any
                // exception, including from TargetMethods, is logged with its stack trace.
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception ex) { Log.LogError($"Harmony patch {t.Name} failed: {ex}"); }
            }
        }

        void OnDestroy() => _harmony?.UnpatchSelf();

        // The terminal is a clone of a vanilla chest that gets its own model and radius marker.
        void AddPiece()
        {
            // The finally block unsubscribes even on failure, so a failed attempt is never retried
            // on a later event.
            try
            {
                // A falsy result means the configured base prefab could not be cloned.
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab.Value);
                // Skip the fallback when the wood chest was already the one that failed.
                if (!prefab && BasePrefab.Value != "piece_chest_wood")
                {
                    Log.LogWarning($"Base prefab '{BasePrefab.Value}' not found, using piece_chest_wood");
                    prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_chest_wood");
                }
                if (!prefab) { Log.LogError("No base chest prefab found, terminal piece not added"); return; }

                // The $ token lets the container's display name follow the game language.
                var container = prefab.GetComponent<Container>();
                if (container) container.m_name = "$piece_chestterminal";

                // The model and the marker are added before the icon render; the marker is added
                // inactive.
                TerminalModel.Build(prefab);
                RadiusMarker.Attach(prefab);

                // Requirements are parsed once here, so Recipe changes apply only after a restart.
                var piece = new PieceConfig
                {
                    Name = "$piece_chestterminal",
                    Description = "$piece_chestterminal_desc",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    CraftingStation = "piece_workbench",
                    Requirements = ParseRecipe(Recipe.Value)
                };
                // If rendering throws, Icon stays unset and the piece is still added.
                try { piece.Icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation); }
                catch (Exception ex) { Log.LogWarning($"Could not render the terminal icon, using the chest icon: {ex.Message}"); }
                // The false argument is Jotunn's fixReference flag.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, piece));
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to add terminal piece: {ex}");
            }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= AddPiece; }
        }

        /// <summary>
        /// Unsubscribes first so the settings are added once; labels and tips are passed as
        /// functions, so the text is looked up when the settings UI asks for it.
        /// </summary>
        static void AddSeneaLSettings()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddSeneaLSettings;

            // Only these seven entries are offered there; the rest stay in the config file.
            SeneaL.AddSetting(Radius, () => Loc.T("set_radius"), () => Loc.T("set_radius_tip"));
            SeneaL.AddSetting(Columns, () => Loc.T("set_columns"), () => Loc.T("set_columns_tip"));
            SeneaL.AddSetting(MergeStacks, () => Loc.T("set_merge"), () => Loc.T("set_merge_tip"));
            SeneaL.AddSetting(Sort, () => Loc.T("set_sort"), () => Loc.T("set_sort_tip"));
            SeneaL.AddSetting(IncludeCartsAndShips, () => Loc.T("set_carts"), () => Loc.T("set_carts_tip"));
            SeneaL.AddSetting(ShowRadius, () => Loc.T("set_ring"), () => Loc.T("set_ring_tip"));
            SeneaL.AddSetting(ModInTooltip, () => Loc.T("set_modtip"), () => Loc.T("set_modtip_tip"));
        }

        /// <summary>Item:Amount pairs separated by commas, malformed ones skipped and logged.</summary>
        static RequirementConfig[] ParseRecipe(string recipe)
        {
            // Example: "Wood:20, Resin:4" splits on commas into "Wood:20" and " Resin:4", and the
            // trims give Wood 20 and Resin 4; empty pieces from ",," are dropped by
            // RemoveEmptyEntries.
            var list = new List<RequirementConfig>();
            foreach (var entry in (recipe ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "A:B:C" gives three parts and is rejected, as are "Stone", "Stone:x" and
                // "Stone:0".
                var kv = entry.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out var amount) || amount <= 0)
                {
                    Log.LogWarning($"Ignoring bad recipe entry '{entry}'");
                    continue;
                }
                // Arguments are item, amount, amount per upgrade level (0) and whether the
                // material is returned when the piece is removed (true).
                list.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
            }
            // With no valid entry, including a null or empty recipe, the cost becomes 10 Wood.
            return list.Count > 0 ? list.ToArray() : new[] { new RequirementConfig("Wood", 10, 0, true) };
        }

        /// <summary>
        /// Keys are given without $; the piece and container refer to them as $piece_chestterminal
        /// and $piece_chestterminal_desc.
        /// </summary>
        private static void AddLocalizations()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            // The language name is passed by ref, so it has to be held in a variable.
            var english = "English";
            loc.AddTranslation(ref english, new Dictionary<string, string>
            {
                [PrefabName] = "Chest terminal",
                ["piece_chestterminal_desc"] = "Opens all chests nearby as one big chest, with search and categories."
            });
            var russian = "Russian";
            loc.AddTranslation(ref russian, new Dictionary<string, string>
            {
                [PrefabName] = "Терминал сундуков",
                ["piece_chestterminal_desc"] = "Открывает все сундуки поблизости как один большой сундук, с поиском и категориями."
            });
        }
    }

    /// <summary>Read by configuration managers, marks a setting as advanced.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable so a configuration manager can tell "not set" from false.
        /// </summary>
        public bool? IsAdvanced;
    }

    /// <summary>
    /// Draws the terminal's radius on the ground with Valheim's own area-marker circle (the dashed one around
    /// a workbench). The marker is a child of the terminal prefab and only switched on while shown.
    /// </summary>
    internal static class RadiusMarker
    {
        /// <summary>
        /// Name given to the marker child in Attach and looked up by Show.
        /// </summary>
        private const string Child = "terminal_area";
        /// <summary>
        /// Marker object to the Time.time until which it stays visible; Tick hides and removes
        /// entries that expired or were destroyed.
        /// </summary>
        private static readonly Dictionary<GameObject, float> Shown = new Dictionary<GameObject, float>();
        /// <summary>
        /// Terminal instance id to the pair (expiry time, chest count) used by ChestCount.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<float, int>> Counts = new Dictionary<int, KeyValuePair<float, int>>();
        /// <summary>
        /// Highlight throttle and scan cache: next allowed highlight time, center and expiry of the
        /// last scan, and its chests.
        /// </summary>
        private static float _nextHighlight;
        private static Vector3 _chestsCenter;
        private static float _chestsUntil;
        private static List<WearNTear> _chests = new List<WearNTear>();

        public static void Attach(GameObject prefab)
        {
            try
            {
                // The workbench's area marker is copied, so the ring looks like the game's own.
                var bench = PrefabManager.Instance.GetPrefab("piece_workbench");
                var area = bench ? bench.GetComponent<CraftingStation>()?.m_areaMarker : null;
                if (!area)
                {
                    Plugin.Log.LogWarning("Workbench area marker not found, the terminal radius won't be drawn");
                    return;
                }
                // Instantiated under the prefab, so every terminal built from it carries its own
                // copy, switched off until shown.
                var marker = UnityEngine.Object.Instantiate(area, prefab.transform);
                marker.name = Child;
                marker.transform.localPosition = Vector3.zero;
                marker.SetActive(false);

                var circle = marker.GetComponent<CircleProjector>();
                if (circle)
                {
                    circle.m_radius = Plugin.Radius.Value;
                    // Segments are radius times two, clamped to 20–160: 20 m gives 40, 5 m gives
                    // 10 then 20, and 100 m gives 200 then 160.
                    circle.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(Plugin.Radius.Value * 2f), 20, 160);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not add the radius marker: {ex.Message}");
            }
        }

        /// <summary>Show the marker for a moment. Called while the terminal is hovered or being placed.</summary>
        public static void Show(GameObject terminal)
        {
            // With ShowRadius off, neither the ring nor the chest highlight appears.
            if (!Plugin.ShowRadius.Value || !terminal) return;
            var child = terminal.transform.Find(Child)?.gameObject;
            if (!child) return;
            // The setting may have changed since the clone was made
            var circle = child.GetComponent<CircleProjector>();
            // Radius is refreshed on each show, so a changed setting also applies to terminals
            // already built.
            if (circle) circle.m_radius = Plugin.Radius.Value;
            if (!child.activeSelf) child.SetActive(true);
            // Each call extends visibility by 0.3 s; Tick turns the marker off once calls stop.
            Shown[child] = Time.time + 0.3f;
            HighlightChests(terminal.transform.position);
        }

        /// <summary>Shows the marker on the placement ghost, and hides markers a little after they were last shown.</summary>
        public static void Tick()
        {
            // The ghost is matched by name prefix, so only a terminal being placed shows its ring.
            var player = Player.m_localPlayer;
            var ghost = player ? player.m_placementGhost : null;
            if (ghost && ghost.activeSelf && ghost.name.StartsWith(Plugin.PrefabName))
                Show(ghost);

            if (Shown.Count == 0) return;
            // Iterates a copy because entries are removed inside the loop.
            foreach (var pair in Shown.ToList())
            {
                // Live and unexpired markers are kept; destroyed ones are only dropped from the
                // table, with no SetActive call on them.
                if (pair.Key && Time.time <= pair.Value) continue;
                if (pair.Key) pair.Key.SetActive(false);
                Shown.Remove(pair.Key);
            }
        }

        /// <summary>Chests the terminal would open from where it stands, cached a second so hover never rescans every frame.</summary>
        public static int ChestCount(Container terminal)
        {
            // Keyed by instance id; e.g. a count taken at t=10 is reused until t=11, then
            // rescanned.
            var id = terminal.GetInstanceID();
            if (Counts.TryGetValue(id, out var cached) && Time.time < cached.Key) return cached.Value;
            var count = Catalog.FindContainers(terminal.transform.position, Plugin.Radius.Value).Count;
            Counts[id] = new KeyValuePair<float, int>(Time.time + 1f, count);
            return count;
        }

        /// <summary>
        /// Highlights every chest in range, which makes the terminal's reach visible.
        /// </summary>
        private static void HighlightChests(Vector3 center)
        {
            // Runs at most every 0.1 s, even though Show is called every frame while hovering.
            if (!Plugin.HighlightChests.Value || Time.time < _nextHighlight) return;
            _nextHighlight = Time.time + 0.1f;
            // Rescans when the cached list is over 1 s old or the center moved more than 1 m
            // (squared distance above 1), as with a moving placement ghost.
            if (Time.time >= _chestsUntil || (center - _chestsCenter).sqrMagnitude > 1)
            {
                _chests = Catalog.FindContainers(center, Plugin.Radius.Value)
                    .Select(c => c ? c.GetComponent<WearNTear>() : null)
                    .Where(w => w).ToList();
                _chestsCenter = center;
                _chestsUntil = Time.time + 1f;
            }
            // Destroyed chests in the cached list are skipped.
            foreach (var wnt in _chests)
                if (wnt) wnt.Highlight();
        }
    }

    /// <summary>
    /// Item rarity from Epic Loot or Path of Valheiman when installed, read by reflection, so a missing
    /// or changed version of either just turns the feature off.
    /// </summary>
    internal static class Rarity
    {
        /// <summary>
        /// Checked against the loaded BepInEx plugins before any reflection lookup.
        /// </summary>
        public const string EpicLootGuid = "randyknapp.mods.epicloot";
        public const string PovGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Order sets the index Of returns and the label suffix Label uses.
        /// </summary>
        public static readonly string[] Keys = { "magic", "rare", "epic", "unique", "legendary", "mythic", "ancient" };

        /// <summary>
        /// _resolved is set before the lookup, so it runs once even when it throws.
        /// </summary>
        private static bool _resolved;
        private static System.Reflection.MethodInfo _elIsMagic, _elGetRarity, _povRarityOf;

        /// <summary>
        /// True when Epic Loot's pair of methods or Path of Valheiman's method was found.
        /// </summary>
        public static bool Available { get { Resolve(); return (_elIsMagic != null && _elGetRarity != null) || _povRarityOf != null; } }

        /// <summary>Index into <see cref="Keys"/>, or -1. Epic Loot's is asked first.</summary>
        public static int Of(ItemDrop.ItemData item)
        {
            if (item == null) return -1;
            Resolve();
            try
            {
                // Epic Loot is asked for a rarity only for items it calls magic; an unknown rarity
                // name falls through to Path of Valheiman.
                if (_elIsMagic != null && _elGetRarity != null && (bool)_elIsMagic.Invoke(null, new object[] { item }))
                {
                    // The result is matched by its lower-cased text: an enum value Legendary gives
                    // "legendary", index 4.
                    var i = IndexOf(_elGetRarity.Invoke(null, new object[] { item }));
                    if (i >= 0) return i;
                }
                if (_povRarityOf != null)
                {
                    var i = IndexOf(_povRarityOf.Invoke(null, new object[] { item }));
                    if (i >= 0) return i;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Rarity lookup failed, turning it off: {ex.Message}"); _povRarityOf = _elGetRarity = _elIsMagic = null; }
            // Reached when neither source knows the item, or after a failed call, which nulls all
            // three methods so Available stays false for the rest of the session.
            return -1;
        }

        /// <summary>
        /// An index of -1 or past the end gives an empty label.
        /// </summary>
        public static string Label(int index) =>
            index >= 0 && index < Keys.Length ? Loc.Sub("rar_" + Keys[index]) : "";

        private static int IndexOf(object rarity) =>
            rarity == null ? -1 : Array.IndexOf(Keys, rarity.ToString().ToLowerInvariant());

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                // Parameter types pick the overload taking a single ItemData.
                var item = new[] { typeof(ItemDrop.ItemData) };
                var loaded = BepInEx.Bootstrap.Chainloader.PluginInfos;
                if (loaded.ContainsKey(EpicLootGuid))
                {
                    // AccessTools.Method returns null when the type or method isn't found, leaving
                    // that source disabled.
                    _elIsMagic = AccessTools.Method("EpicLoot.ItemDataExtensions:IsMagic", item);
                    _elGetRarity = AccessTools.Method("EpicLoot.ItemDataExtensions:GetRarity", item);
                }
                if (loaded.ContainsKey(PovGuid))
                    _povRarityOf = AccessTools.Method("Valheiman.Api.Items:RarityOf", item);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Rarity support unavailable: {ex.Message}"); }
            // Logged once, as confirmation of which sources were found.
            if (_elGetRarity != null) Plugin.Log.LogInfo("Epic Loot rarity found");
            if (_povRarityOf != null) Plugin.Log.LogInfo("Path of Valheiman rarity found");
        }
    }
}
