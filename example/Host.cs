/*
 * Drives the plugin without the real game. The constructor hooks the log and registers any
 * requested optional mods in Chainloader.PluginInfos. It then creates the game singletons and the
 * local player, builds item and container templates under a hidden parent, adds the plugin and
 * hands mod-owned items to PrefabManager. Run splits a typed line, dispatches it through Command,
 * advances frames for the seconds Command returns, and returns everything written to _out since
 * the last Flush. Chests and Terminals keep creation order so commands can address them by 1-based
 * number, and destroyed entries stay in place and test false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ChestTerminal;
using Jotunn.Managers;
using SeneaLUI.Components;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Does the game's part: loads the plugin as BepInEx does, makes the vanilla prefabs, builds a
    /// world and plays the local player from typed commands. Every command is followed by a second
    /// of game time in frames of 0.1 s.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Maps each name accepted by --with to the plugin GUID registered for it; the constructor
        /// indexes this table without a check, so an unknown name would throw KeyNotFoundException
        /// there.
        /// </summary>
        public static readonly Dictionary<string, string> OptionalMods = new Dictionary<string, string>
        {
            { "seneal-ui", "seneaL.valheim.ui" }, { "seneal-api", "seneaL.valheim.api" },
            { "epicloot", "randyknapp.mods.epicloot" }, { "pov", "treextr.pathofvalheiman" },
        };

        /// <summary>
        /// Hidden item templates by prefab name, filled by MakePrefabs; Make reads from here and
        /// returns null for names not in it.
        /// </summary>
        private readonly Dictionary<string, GameObject> _items = new Dictionary<string, GameObject>();
        private readonly GameObject _prefabs;
        /// <summary>
        /// Replaced on every Flush; the log handler reads the field at each write, so log lines
        /// land in the writer that the next Flush returns.
        /// </summary>
        private StringWriter _out = new StringWriter();
        /// <summary>
        /// How many MessageHud messages screen has already printed, so each screen shows only the
        /// new ones.
        /// </summary>
        private int _messagesShown;

        public Plugin Plugin { get; }
        public Player Player { get; }
        public InventoryGui Gui => InventoryGui.instance;
        /// <summary>Containers made by `chest`, numbered from 1.</summary>
        public List<Container> Chests { get; } = new List<Container>();
        /// <summary>
        /// Terminals placed with build, in order; entries stay after destruction and are skipped by
        /// NearestTerminal's Unity null test.
        /// </summary>
        public List<Container> Terminals { get; } = new List<Container>();

        public Host(IEnumerable<string> withMods)
        {
            // Subscribed before anything is created, so logging from objects and the plugin while
            // they start is captured; the level is left-aligned in 7 characters, e.g. "[Info
            // :Source] text".
            ManualLogSource.Logged += (level, source, text) => _out.WriteLine($"[{level,-7}:{source}] {text}");
            // Each requested mod gets a PluginInfo with version 1.0.0 and no Instance, so a lookup
            // of its GUID in Chainloader.PluginInfos finds it.
            foreach (var mod in withMods)
                Chainloader.PluginInfos[OptionalMods[mod]] = new PluginInfo { Metadata = new BepInPlugin(OptionalMods[mod], mod, "1.0.0") };

            // The game singletons and the local player are created before the plugin is added, so
            // they already exist when it starts.
            new GameObject("Game").AddComponent<Game>();
            new GameObject("Hud").AddComponent<MessageHud>();
            new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;

            // An inactive parent keeps the templates under it asleep, while clones made by
            // Instantiate without a parent come out active and start normally.
            _prefabs = new GameObject("VanillaPrefabs");
            _prefabs.SetActive(false);
            MakePrefabs();

            // Registered under the plugin's own BepInPlugin attribute before AddComponent, because
            // Unity runs Awake inside AddComponent on an active object; Instance can only be
            // filled in once the component exists.
            var meta = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            info.Instance = Plugin;
            // Only mod-owned items go to PrefabManager, with the table's BepInPlugin as owner;
            // VanillaPrefabsAvailable is signalled after that, once every template exists.
            foreach (var item in Items.All.Where(i => i.Mod != null))
                PrefabManager.Instance.AddPrefab(_items[item.Prefab], item.Mod);
            PrefabManager.VanillaPrefabsAvailable();
            // Takes out everything logged so far, including plugin startup, so the first Run
            // output starts empty.
            Started = Flush();
        }

        /// <summary>What was logged while the plugin loaded.</summary>
        public string Started { get; }

        // ---- the game's prefabs

        private void MakePrefabs()
        {
            // English words for the vanilla tokens that chests, hover texts and messages use, so
            // Localize returns text instead of the raw key.
            var loc = Localization.instance;
            foreach (var w in new[]
            {
                ("KEY_Use", "E"), ("piece_container_open", "Open"), ("msg_cantopen", "You can't open this"), ("msg_inuse", "In use"),
                ("piece_chestwood", "Chest"), ("piece_chest", "Reinforced chest"), ("piece_chest_blackmetal", "Black metal chest"),
                ("tool_cart", "Cart"), ("ship_karve", "Karve"), ("piece_tombstone", "Tombstone"), ("piece_workbench", "Workbench"),
            })
                loc.AddWord("English", w.Item1, w.Item2);

            // Each material becomes one cube child of the chest model, in the order passed, so the
            // black metal chest lists metal before wood.
            var wood = new Material(Shader.Find("Custom/Piece")) { name = "woodwall" };
            var metal = new Material(Shader.Find("Custom/Piece")) { name = "blackmetal" };
            Chest("piece_chest_wood", "$piece_chestwood", 5, 2, wood, metal);
            Chest("piece_chest", "$piece_chest", 6, 4, wood, metal);
            Chest("piece_chest_blackmetal", "$piece_chest_blackmetal", 8, 4, metal, wood);
            // Cart, Karve and tombstone are containers too, told apart by the added Vagon, Ship or
            // TombStone; their names lack the piece_ prefix, so Chest leaves m_checkGuardStone off
            // for them.
            Chest("Cart", "$tool_cart", 6, 3, wood, metal).AddComponent<Vagon>();
            Chest("Karve", "$ship_karve", 2, 2, wood, metal).AddComponent<Ship>();
            Chest("Player_tombstone", "$piece_tombstone", 8, 4, wood, metal).AddComponent<TombStone>();

            // The workbench gets a CraftingStation whose area marker is a child object carrying a
            // CircleProjector.
            var bench = Prefab("piece_workbench");
            var area = new GameObject("AreaMarker");
            area.transform.SetParent(bench.transform, false);
            area.AddComponent<CircleProjector>();
            bench.AddComponent<CraftingStation>().m_areaMarker = area;

            foreach (var i in Items.All)
            {
                // One template per table row; m_dropPrefab points back at it, so commands such as
                // remove and put find items by comparing m_dropPrefab.name with the prefab name.
                var go = Prefab(i.Prefab);
                var data = go.AddComponent<ItemDrop>().m_itemData;
                data.m_dropPrefab = go;
                data.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = i.Token, m_itemType = i.Type, m_maxStackSize = i.Stack, m_food = i.Food, m_foodStamina = i.Stamina,
                    m_foodEitr = i.Eitr, m_skillType = i.Skill, m_ammoType = i.Ammo, m_questItem = i.Quest,
                };
                // Tokens begin with $, which is dropped for the dictionary key: $item_wood is
                // stored as item_wood.
                loc.AddWord("English", i.Token.Substring(1), i.English);
                _items[i.Prefab] = go;
            }
        }

        /// <summary>
        /// Every template is parented under the inactive _prefabs, which is also where AddChest
        /// looks templates up by name.
        /// </summary>
        private GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        /// <summary>
        /// Builds a container template: a w by h grid, a ZNetView, a collider, and one model child
        /// that serves as the closed look and as all three WearNTear states.
        /// </summary>
        private GameObject Chest(string name, string token, int w, int h, params Material[] materials)
        {
            var go = Prefab(name);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Container>();
            c.m_name = token;
            c.m_width = w;
            c.m_height = h;
            // True for piece_chest_wood, piece_chest and piece_chest_blackmetal; false for Cart,
            // Karve and Player_tombstone.
            c.m_checkGuardStone = name.StartsWith("piece_");
            var model = new GameObject("New");
            model.transform.SetParent(go.transform, false);
            foreach (var m in materials)
            {
                var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.GetComponent<Renderer>().sharedMaterial = m;
                part.transform.SetParent(model.transform, false);
            }
            c.m_closed = model;
            go.AddComponent<BoxCollider>();
            var wnt = go.AddComponent<WearNTear>();
            wnt.m_new = wnt.m_worn = wnt.m_broken = model;
            return go;
        }

        /// <summary>ITEM, ITEM*N or ITEM*N@rarity; null for an unknown item.</summary>
        public ItemDrop.ItemData Make(string spec)
        {
            // Group 1 is the prefab, group 2 an optional count, group 3 an optional rarity:
            // Wood*20@magic gives 20 Wood of rarity Magic, and CopperOre alone gives a stack of 1.
            var m = Regex.Match(spec, @"^(\w+)(?:\*(\d+))?(?:@(\w+))?$");
            if (!m.Success || !_items.TryGetValue(m.Groups[1].Value, out var prefab)) return null;
            // The stack is set straight from the count, with no check against m_maxStackSize.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
            if (m.Groups[3].Success)
            {
                // Lower-cased, then title-cased in the invariant culture, so MAGIC, magic and
                // Magic all become Magic; EpicLoot gets a rarity only when that text names an
                // ItemRarity value, while the Valheiman API always receives the text.
                var rarity = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(m.Groups[3].Value.ToLowerInvariant());
                if (Enum.TryParse<EpicLoot.ItemRarity>(rarity, out var el)) EpicLoot.ItemDataExtensions.SetRarity(item, el);
                Valheiman.Api.Items.SetRarity(item, rarity);
            }
            return item;
        }

        // ---- commands

        /// <summary>Runs one command line, then a second of game time; returns what was printed.</summary>
        public string Run(string line)
        {
            // Blank or all-space lines return nothing and let no time pass.
            var args = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) return "";
            float seconds = 1f;
            // A failing command still gets its default second; only format, index and argument
            // errors are caught and printed, and any other exception reaches the caller.
            try { seconds = Command(args[0], args.Skip(1).ToArray()); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Say($"can't do '{line}': {e.Message}");
            }
            Frames(seconds);
            return Flush();
        }

        public void Frames(float seconds)
        {
            // The frame count is seconds times ten, rounded: wait 2.5 runs 25 frames of 0.1 s, and
            // wait 0 runs none.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 10f); i++) Engine.Frame(0.1f);
        }

        private string Flush()
        {
            var text = _out.ToString();
            // A new writer rather than a cleared one, so the text just returned stays whole.
            _out = new StringWriter();
            return text;
        }

        private void Say(string text) => _out.WriteLine(text);

        /// <summary>
        /// Numbers parse in the invariant culture, so 2.5 reads the same whatever the machine's
        /// locale.
        /// </summary>
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static string Name(ItemDrop.ItemData i) => Localization.instance.Localize(i.m_shared.m_name);
        /// <summary>
        /// Strips rich-text tags such as &lt;b&gt; from hover texts and tooltips; null becomes the
        /// empty string.
        /// </summary>
        private static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]+>", "");
        /// <summary>
        /// Only stackable items (max stack above 1) show a count, e.g. Wood 20 but Iron sword.
        /// </summary>
        private static string Stack(ItemDrop.ItemData i) => i.m_shared.m_maxStackSize > 1 ? $"{Name(i)} {i.m_stack}" : Name(i);
        /// <summary>
        /// Prints x and z only, since everything here is placed at y 0.
        /// </summary>
        private static string At(Component c) => $"({c.transform.position.x:0.#}, {c.transform.position.z:0.#})";

        private Inventory Backpack => Player.GetInventory();
        /// <summary>
        /// Null whenever InventoryGui is hidden; otherwise the inventory of the container the GUI
        /// has open.
        /// </summary>
        private Inventory Window => InventoryGui.IsVisible() ? Gui.m_currentContainer.GetInventory() : null;
        /// <summary>
        /// Throws ArgumentException, which Run reports as a failed command, when a window command
        /// is given with no chest open.
        /// </summary>
        private Inventory OpenWindow => Window ?? throw new ArgumentException("no chest window open");

        /// <summary>
        /// Unity's null test drops destroyed terminals, and squared distance gives the same order
        /// as distance.
        /// </summary>
        private Container NearestTerminal => Terminals.Where(c => c)
            .OrderBy(c => (c.transform.position - Player.transform.position).sqrMagnitude).FirstOrDefault()
            ?? throw new ArgumentException("no terminal built");

        /// <summary>
        /// Returns how many seconds Run lets pass afterwards: 1 normally, the given number for
        /// wait, and 0 for ghost and use, which run their own frames.
        /// </summary>
        private float Command(string cmd, string[] a)
        {
            switch (cmd)
            {
                case "chest": AddChest(a); break;
                case "add": Give(Chest(a[0]).GetInventory(), a.Skip(1)); break;
                case "remove":
                {
                    // remove N PREFAB COUNT takes COUNT across matching stacks in the order
                    // GetAllItems lists them: with two stacks of 50 Wood, remove 1 Wood 70 takes
                    // 50, then 20. The list is copied first because RemoveItem changes the
                    // inventory being read.
                    var inv = Chest(a[0]).GetInventory();
                    int left = Int(a[2]);
                    foreach (var i in inv.GetAllItems().Where(i => i.m_dropPrefab.name == a[1]).ToList())
                    {
                        int n = Mathf.Min(left, i.m_stack);
                        inv.RemoveItem(i, n);
                        left -= n;
                    }
                    break;
                }
                case "destroy": Object.Destroy(Chest(a[0]).gameObject); break;
                case "build":
                {
                    var prefab = PrefabManager.Instance.GetPrefab(Plugin.PrefabName);
                    // build X Z places a terminal from the plugin's registered prefab at y 0 and
                    // numbers it in Terminals.
                    var t = Object.Instantiate(prefab, new Vector3(Float(a[0]), 0f, Float(a[1])), Quaternion.identity).GetComponent<Container>();
                    Terminals.Add(t);
                    Say($"terminal {Terminals.Count} built at {At(t)}");
                    break;
                }
                case "ghost":
                    // ghost X Z replaces the placement ghost and ghost off only removes it; the
                    // second coordinate is read only when a ghost is made.
                    if (Player.m_placementGhost) Object.Destroy(Player.m_placementGhost);
                    if (a[0] != "off")
                    {
                        // Raised only around this Instantiate and lowered right after, so it
                        // affects the ghost copy alone and not later clones such as built
                        // terminals.
                        ZNetView.m_forceDisableInit = true;
                        var prefab = PrefabManager.Instance.GetPrefab(Plugin.PrefabName);
                        Player.m_placementGhost = Object.Instantiate(prefab, new Vector3(Float(a[0]), 0f, Float(a[1])), Quaternion.identity);
                        ZNetView.m_forceDisableInit = false;
                    }
                    // A second passes before the ghost's circle and the chest highlights are read;
                    // the command then returns 0 so Run adds no more time.
                    Frames(1f);
                    Say(Player.m_placementGhost ? "ghost: " + Circle(Player.m_placementGhost) : "ghost: none");
                    Say(Highlighted());
                    return 0f;
                case "give": Give(Backpack, a); break;
                case "stash": Give(NearestTerminal.GetInventory(), a); break;
                case "look":
                {
                    var t = NearestTerminal;
                    Say(Plain(t.GetHoverText()));
                    Say("circle: " + Circle(t.gameObject));
                    Say(Highlighted());
                    break;
                }
                case "use":
                {
                    // Interacts as the local player, then lets between 10 and 30 frames pass:
                    // after the first second the wait goes on only while a chest window is open
                    // but no search field has been found.
                    NearestTerminal.Interact(Player, false, false);
                    // The player waits for the window and its search bar to show.
                    for (int i = 0; i < 30 && (i < 10 || Window != null && !BarShown()); i++) Engine.Frame(0.1f);
                    return 0f;
                }
                case "close": Gui.Hide(); break;
                case "type":
                {
                    var text = string.Join(" ", a);
                    // A SearchBox in the container panel gets focus and the text directly;
                    // otherwise the text goes to the immediate-mode GUI, which reports whether any
                    // field took it.
                    var box = SearchBox.In(Gui.m_container).FirstOrDefault();
                    if (box != null) { box.Focused = true; box.Text += text; }
                    else if (!GUI.Type(text)) Say("no search field shown");
                    break;
                }
                case "key":
                {
                    // Key names are case-insensitive KeyCode names, and an unknown name throws
                    // ArgumentException. With a SearchBox, only Escape and Return (unfocus) and
                    // Backspace (delete the last character) act; other keys are ignored.
                    var key = Enum.Parse<KeyCode>(a[0], true);
                    var box = SearchBox.In(Gui.m_container).FirstOrDefault();
                    if (box == null) GUI.Key(key);
                    else if (key == KeyCode.Escape || key == KeyCode.Return) box.Focused = false;
                    else if (key == KeyCode.Backspace && box.Text.Length > 0) box.Text = box.Text.Substring(0, box.Text.Length - 1);
                    break;
                }
                case "click":
                {
                    var label = string.Join(" ", a);
                    // Chip bars are tried first, and Any stops at the first bar that takes the
                    // label; the immediate-mode GUI is tried only when no bar does.
                    bool done = ChipBar.In(Gui.m_container).Any(b => b.Click(label)) || GUI.Click(label);
                    if (!done) Say($"no button '{label}' shown");
                    break;
                }
                case "press":
                {
                    var key = Enum.Parse<KeyCode>(a[0], true);
                    // Holds the key down for a single GetKeyDown read and then releases it,
                    // showing whether ZInput reports the press.
                    ZInput.SetKey(key, true);
                    Say($"the game read {key}: {(ZInput.GetKeyDown(key) ? "yes" : "no")}");
                    ZInput.SetKey(key, false);
                    break;
                }
                case "take":
                {
                    // take X Y [N] drags N, or the whole stack, from the window slot into the
                    // first empty backpack slot and clears the drag afterwards. The report
                    // compares backpack totals of that item before and after, so it shows what
                    // actually arrived.
                    var item = Slot(a);
                    Gui.SetupDragItem(item, OpenWindow, a.Length > 2 ? Int(a[2]) : item.m_stack);
                    var to = Backpack.FindEmptySlot(true);
                    int before = Count(Backpack, item);
                    Backpack.MoveItemToThis(Gui.m_dragInventory, Gui.m_dragItem, Gui.m_dragAmount, to.x, to.y);
                    Gui.SetupDragItem(null, null, 0);
                    Say($"took {Count(Backpack, item) - before} {Name(item)}");
                    break;
                }
                // quick and takeall move items without a drag: one slot, or everything in the
                // window.
                case "quick": Backpack.MoveItemToThis(OpenWindow, Slot(a)); break;
                case "takeall": Backpack.MoveAll(OpenWindow); break;
                case "split":
                {
                    // Prints the range and the start value the split dialog was given for that
                    // slot.
                    Gui.ShowSplitDialog(Slot(a), OpenWindow);
                    Say($"split dialog: 1 to {Gui.m_splitDialog.m_maxValue}, at {Gui.m_splitDialog.m_value}");
                    break;
                }
                case "drop":
                {
                    var item = Slot(a);
                    // Drops N, or the whole stack, from the window slot through the player.
                    Player.DropItem(OpenWindow, item, a.Length > 2 ? Int(a[2]) : item.m_stack);
                    break;
                }
                case "put":
                {
                    // put PREFAB [N] moves the first backpack item of that prefab into the
                    // window's first empty slot.
                    var item = InBackpack(a[0]);
                    var window = OpenWindow;
                    var to = window.FindEmptySlot(true);
                    window.MoveItemToThis(Backpack, item, a.Length > 1 ? Int(a[1]) : item.m_stack, to.x, to.y);
                    break;
                }
                case "tooltip":
                {
                    var item = Make(a[0]) ?? throw new ArgumentException($"unknown item '{a[0]}'");
                    // Tooltip for a freshly made item at its own quality and world level, with
                    // tags removed.
                    Say(Plain(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, -1, false)));
                    break;
                }
                case "lang": Localization.instance.SetLanguage(a[0]); break;
                case "set":
                {
                    // set SECTION.KEY VALUE splits at the first dot, so the key may itself hold
                    // dots; with no dot Substring throws, which Run reports. Words after the name
                    // are joined back with single spaces.
                    var dot = a[0].IndexOf('.');
                    var entry = Plugin.Config[a[0].Substring(0, dot), a[0].Substring(dot + 1)];
                    if (entry == null) { Say($"no setting {a[0]}"); break; }
                    entry.SetSerializedValue(string.Join(" ", a.Skip(1)));
                    Say($"{a[0]} = {entry.GetSerializedValue()}");
                    break;
                }
                // The only command that chooses its own wait; Run turns the value into frames.
                case "wait": return Float(a[0]);
                case "screen": Screen(); break;
                case "chests": PrintChests(); break;
                case "backpack":
                    // Listed row by row, then by column.
                    foreach (var i in Backpack.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                        Say($"{i.m_gridPos} {Stack(i)}{(i.m_equipped ? " (equipped)" : "")}");
                    break;
                case "ground":
                    foreach (var d in Object.FindObjectsOfType<ItemDrop>()) Say($"{Stack(d.m_itemData)} at {At(d)}");
                    break;
                case "pieces": Pieces(); break;
                case "settings":
                    foreach (var s in SeneaL.API.ModSettings.All)
                        Say($"{s.ModName}: {s.Label()} = {s.Entry.GetSerializedValue()} ({s.Tip()})");
                    break;
                // Sets the equipped flag directly on the first item with that prefab name.
                case "equip": InBackpack(a[0]).m_equipped = true; break;
                default: Say($"unknown command '{cmd}'"); break;
            }
            return 1f;
        }

        /// <summary>
        /// Chest numbers are 1-based. A number past the list throws ArgumentOutOfRangeException and
        /// a destroyed chest throws ArgumentException, and Run reports both.
        /// </summary>
        private Container Chest(string number) => Chests[Int(number) - 1] is Container c && c ? c : throw new ArgumentException($"chest {number} is destroyed");

        private ItemDrop.ItemData Slot(string[] a) =>
            OpenWindow.GetItemAt(Int(a[0]), Int(a[1])) ?? throw new ArgumentException($"no item at ({a[0]}, {a[1]})");

        private ItemDrop.ItemData InBackpack(string prefab) =>
            Backpack.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab) ?? throw new ArgumentException($"no {prefab} in the backpack");

        /// <summary>
        /// Totals every stack whose shared name matches, so items of one kind in several slots
        /// count together.
        /// </summary>
        private static int Count(Inventory inv, ItemDrop.ItemData like) =>
            inv.GetAllItems().Where(i => i.m_shared.m_name == like.m_shared.m_name).Sum(i => i.m_stack);

        private void AddChest(string[] a)
        {
            // Only templates under _prefabs that carry a Container qualify, e.g. piece_chest or
            // Cart; the workbench and item templates are rejected.
            var prefab = _prefabs.transform.Find(a[0])?.gameObject;
            if (!prefab || !prefab.GetComponent<Container>()) throw new ArgumentException($"no container prefab '{a[0]}'");
            var c = Object.Instantiate(prefab, new Vector3(Float(a[1]), 0f, Float(a[2])), Quaternion.identity).GetComponent<Container>();
            // The chest's ZDO records the local player's profile ID as its creator.
            c.m_nview.GetZDO().Set(ZDOVars.s_creator, Game.instance.GetPlayerProfile().GetPlayerID());
            Chests.Add(c);
            // Items after the position fill the new chest; the chest is numbered even if some
            // items did not fit.
            Give(c.GetInventory(), a.Skip(3));
            Say($"chest {Chests.Count}: {a[0]} at {At(c)}");
        }

        private void Give(Inventory to, IEnumerable<string> specs)
        {
            foreach (var spec in specs)
            {
                // An unknown spec stops the list with ArgumentException, but items already added
                // stay; a full inventory only prints a line and the loop goes on.
                var item = Make(spec) ?? throw new ArgumentException($"unknown item '{spec}'");
                if (!to.AddItem(item)) Say($"no room for {item.m_stack} {Name(item)}");
            }
        }

        /// <summary>
        /// Either kind of search field counts: a SearchBox component, or a TextField that the
        /// immediate-mode GUI drew.
        /// </summary>
        private bool BarShown() => SearchBox.In(Gui.m_container).Any() || GUI.Drawn.Any(c => c.Kind == "TextField");

        private static string Circle(GameObject piece)
        {
            // Looks for the terminal_area child; without it, or without its CircleProjector, the
            // piece has no circle, and an inactive area reports off.
            var area = piece.transform.Find("terminal_area");
            var circle = area ? area.GetComponent<CircleProjector>() : null;
            if (!circle) return "no circle";
            return area.gameObject.activeSelf ? $"on, radius {circle.m_radius:0.#} ({circle.m_nrOfSegments} segments)" : "off";
        }

        private string Highlighted()
        {
            // Chests whose WearNTear reports highlighted, named by 1-based number; destroyed
            // chests are skipped.
            var lit = Chests.Where(c => c && c.GetComponent<WearNTear>() is WearNTear w && w.IsHighlighted())
                .Select(c => (Chests.IndexOf(c) + 1).ToString()).ToList();
            return "highlighted chests: " + (lit.Count > 0 ? string.Join(", ", lit) : "none");
        }

        private void PrintChests()
        {
            var total = new Dictionary<string, int>();
            for (int n = 0; n < Chests.Count; n++)
            {
                var c = Chests[n];
                // Destroyed chests keep their number and are listed as destroyed, so later numbers
                // stay valid.
                if (!c) { Say($"chest {n + 1}: destroyed"); continue; }
                var items = c.GetInventory().GetAllItems();
                Say($"chest {n + 1}: {c.gameObject.name.Replace("(Clone)", "")} at {At(c)}: {(items.Count > 0 ? string.Join(", ", items.Select(Stack)) : "empty")}");
                // Totals are keyed by localized name, so the same item in different chests adds
                // up.
                foreach (var i in items) total[Name(i)] = total.GetValueOrDefault(Name(i)) + i.m_stack;
            }
            Say("in all: " + string.Join(", ", total.Select(p => $"{p.Key} {p.Value}")));
        }

        private void Pieces()
        {
            // Only pieces on the Hammer table; each prints its children, marked when hidden, with
            // the names of their own children.
            foreach (var p in PieceManager.Instance.Pieces.Where(p => p.Config.PieceTable == "Hammer"))
            {
                var cost = string.Join(", ", p.Config.Requirements.Select(r => $"{r.Item} {r.Amount}"));
                Say($"{Localization.instance.Localize(p.Config.Name)}: {p.Config.Category}, needs {p.Config.CraftingStation}, costs {cost}, icon: {(p.Config.Icon ? "yes" : "no")}");
                foreach (Transform child in p.PiecePrefab.transform)
                    Say($"  {child.name}{(child.gameObject.activeSelf ? "" : " (hidden)")}: {string.Join(", ", child.Cast<Transform>().Select(t => t.name))}");
            }
        }

        private void Screen()
        {
            var window = Window;
            // With a window open, items are listed row by row, followed by one of two bar
            // readouts: the SearchBox layout or the immediate-mode controls.
            if (window == null) Say("chest window: closed");
            else
            {
                Say($"chest window: {Localization.instance.Localize(Gui.m_currentContainer.m_name)} ({window.m_width} x {window.m_height})");
                foreach (var i in window.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                    Say($"  {i.m_gridPos} {Stack(i)}{RarityOf(i)}");
                var box = SearchBox.In(Gui.m_container).FirstOrDefault();
                if (box != null) SeneaLBar(box);
                else
                {
                    // The selected tab or chip is drawn in a style of its own, unlike the plain buttons.
                    var plain = GUI.Drawn.Where(d => d.Kind == "Button").GroupBy(d => d.Style).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
                    // Controls other than boxes are grouped into rows by rounded y and read left
                    // to right; with five buttons where four share one style, the fifth prints as
                    // [*label*].
                    foreach (var row in GUI.Drawn.Where(c => c.Kind != "Box").GroupBy(c => Mathf.RoundToInt(c.Rect.y)).OrderBy(g => g.Key))
                        Say("  bar: " + string.Join("  ", row.OrderBy(c => c.Rect.x).Select(c => Control(c, plain))));
                }
            }
            // Only messages added since the last screen are printed, and the count is kept for the
            // next one.
            var messages = MessageHud.instance.m_messages;
            foreach (var m in messages.Skip(_messagesShown)) Say("message: " + m);
            _messagesShown = messages.Count;
        }

        /// <summary>
        /// Each distinct custom data value is printed once, in brackets; items with none print
        /// nothing.
        /// </summary>
        private static string RarityOf(ItemDrop.ItemData i) =>
            i.m_customData.Count > 0 ? " (" + string.Join(", ", i.m_customData.Values.Distinct()) + ")" : "";

        /// <summary>
        /// Text fields show in braces and plain text as it is; buttons show in brackets, starred
        /// when their style differs from the plain one.
        /// </summary>
        private static string Control(GUIControl c, GUIStyle plain)
        {
            if (c.Kind == "TextField") return "{" + c.Text + "}";
            if (c.Kind != "Button") return c.Text;
            return c.Style == plain ? $"[{c.Text}]" : $"[*{c.Text}*]";
        }

        private void SeneaLBar(SearchBox box)
        {
            // Prints the anchored y of the grid's parent RectTransform.
            Say($"  grid at y {((RectTransform)Gui.m_containerGrid.transform.parent).anchoredPosition.y:0.#}");
            // The search text in braces, followed by the placeholder when the text is empty.
            Say($"  bar: {{{box.Text}}}{(box.Text.Length == 0 ? " " + box.Placeholder : "")}");
            // One line per chip bar: hidden chips are left out and the selected one is starred.
            foreach (var bar in ChipBar.In(Gui.m_container))
                Say("  bar: " + string.Join("  ", bar.Labels.Select((l, i) => !bar.Visible(i) ? null : i == bar.On ? $"[*{l}*]" : $"[{l}]")
                    .Where(l => l != null)));
        }
    }
}
