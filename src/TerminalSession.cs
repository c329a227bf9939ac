using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace ChestTerminal
{
    // A terminal session: shows the content of every chest in range inside the terminal chest's
    // own inventory. Changes the player makes to that view are written back to the real chests.
    public class TerminalSession : MonoBehaviour
    {
        public static TerminalSession Instance { get; private set; }

        // True while the search box wants keyboard focus. Built chest controls read the game's
        // zInput every frame, so keys named T, E, F, G, tab, ctrl, alt and escape would still
        // reach them while you type, opening a drop dialog or raising the item wheel mid-word.
        public static bool SearchFocused { get; private set; }

        private int _viewWidth = 8;
        private List<Container> _chests = new List<Container>();
        /// <summary>
        /// Per-key stackable totals as last laid out in the view.
        /// </summary>
        private Dictionary<string, int> _counts = new Dictionary<string, int>();
        /// <summary>
        /// Maps each unique view copy to the chest item it stands for.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, Source> _unique = new Dictionary<ItemDrop.ItemData, Source>();
        private string _search = "";
        private Category _category = Category.All;
        /// <summary>
        /// -1 selects every subcategory.
        /// </summary>
        private int _sub = -1;
        private int[] _subCounts = new int[0];
        private string _status = "";
        private bool _active;
        private bool _shown;
        private float _startTime;
        private bool _syncing;
        private bool _dirty;
        private Container _terminal;
        private Inventory _view;
        private float _nextScan;
        private SearchBar _bar;

        // When each item key was last put into the network, for the Recent sort.
        private static readonly Dictionary<string, float> Recent = new Dictionary<string, float>();

        // One display slot; a unique item remembers the chest item it mirrors.
        private class ViewEntry
        {
            public ItemDrop.ItemData Item;
            public Source? Source; // null for stackables
        }

        private struct Source
        {
            public Container Container;
            public ItemDrop.ItemData Item;
        }

        private void Awake() => Instance = this;

        public static bool IsViewing(Container c) => Instance && Instance._active && Instance._terminal == c;
        public static bool IsView(Inventory inv) => inv != null && Instance && Instance._active && Instance._view == inv;
        private const int MinRows = 4;
        private PanelBar _panelBar;
        private float _panelDeadline;

        public void Begin(Container terminal)
        {
            // Ending any earlier session first detaches its handlers and empties its view before
            // the new terminal is used.
            End();

            var terminalInventory = terminal ? terminal.GetInventory() : null;
            if (terminalInventory == null) return;

            _active = true;
            _shown = false;
            _viewWidth = Plugin.Columns.Value;
            _search = "";
            _category = Category.All;
            _sub = -1;
            _startTime = Time.unscaledTime;
            _terminal = terminal;
            _view = terminalInventory;

            _chests = Catalog.FindContainers(terminal.transform.position, Plugin.Radius.Value);
            foreach (var c in _chests) c.GetInventory().m_onChanged += OnRealChanged;
            _view.m_onChanged += OnViewChanged; // Valheim calls this after a move has been applied

            try { Rebuild(); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Terminal failed to read chests: {e}");
                End();
                return;
            }

            Plugin.Log.LogInfo($"Terminal opened: {_chests.Count} chests in range");
        }

        public void End()
        {
            if (!_active) return;
            _active = false;
            SearchFocused = false;

            _panelBar?.Destroy();
            _panelBar = null;

            // Chests destroyed meanwhile fail the Unity null check and are skipped.
            foreach (var c in _chests) if (c) if (c.GetInventory() is Inventory inv) inv.m_onChanged -= OnRealChanged;
            _chests.Clear();

            // Never leave the copies inside the terminal chest.
            if (_view != null)
            {
                _view.m_onChanged -= OnViewChanged;
                _syncing = true;
                try
                {
                    _view.m_inventory.Clear();
                    Catalog.NotifyChanged(_view);
                }
                catch (Exception e) { Plugin.Log.LogError($"Terminal failed to clear its view: {e}"); }
                finally { _syncing = false; }
            }

            _view = null;
            _terminal = null;
            _counts.Clear();
            _unique.Clear();

            Plugin.Log.LogInfo("Terminal closed");
        }

        private void OnDestroy() => End();

        // Ends the session once the terminal's chest UI is gone, rescans the range every two
        // seconds and rebuilds the view when it is dirty and nothing is being dragged.
        private void Update()
        {
            try
            {
                RadiusMarker.Tick();
                // This runs every frame, even without an active session.
                Terminal.FlushStrays(this);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Radius marker failed: " + e.Message); }
            if (!_active) return;

            var gui = InventoryGui.instance;
            if (_terminal && gui && InventoryGui.IsVisible() && gui.m_currentContainer == _terminal)
            {
                // The one-second window for placing the panel bar starts on the first frame the
                // chest is shown, not on every frame.
                if (!_shown) _panelDeadline = Time.unscaledTime + 1.0f;
                _shown = true;
            }
            else if (_shown || !_terminal || Time.unscaledTime - _startTime > 3f)
            {
                End();
                return;
            }

            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 2f;
                RescanChests();
            }
            // A rebuild replaces every item in the view with fresh copies, so it waits until
            // nothing is being dragged.
            if (_dirty && !gui.m_dragGo)
            {
                try { Rebuild(); }
                catch (Exception e) { Plugin.Log.LogError($"Terminal refresh failed: {e}"); End(); }
            }
        }

        // Within a second of the chest showing, try to place the search bar inside the
        // SeneaL UI chest panel; if that fails, the fallback bar is drawn instead.
        private void LateUpdate()
        {
            if (!_active || !_shown) return;

            if (_panelBar == null && Time.unscaledTime <= _panelDeadline)
            {
                try
                {
                    _panelBar = PanelBar.TryCreate(OnSearchChanged, OnCategoryClicked, OnSubClicked, OnToolClicked);
                    if (_panelBar != null) Plugin.Log.LogInfo("Terminal search placed inside the SeneaL UI chest panel");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not build the SeneaL UI search bar, using the fallback bar: {e}");
                    // A zero deadline stops further attempts and makes UsePanelBar false, so OnGUI
                    // draws the fallback bar.
                    _panelDeadline = 0f;
                }
            }
            if (_panelBar == null) return;

            try
            {
                _panelBar.Tick(_category, _sub, _subCounts, _status);
                SearchFocused = _panelBar.Focused;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"SeneaL UI search bar failed, using the fallback bar: {e}");
                _panelBar.Destroy();
                _panelBar = null;
                _panelDeadline = 0f;
                SearchFocused = false;
            }
        }

        // While the panel bar exists or may still appear, the fallback OnGUI bar is skipped.
        private bool UsePanelBar => _panelBar != null || Time.unscaledTime <= _panelDeadline;

        private void OnSearchChanged(string text) { _search = text ?? ""; _dirty = true; }

        private void OnCategoryClicked(int index)
        {
            _category = (Category)index;
            _sub = -1;
            _dirty = true;
        }

        private void OnToolClicked(int index)
        {
            try
            {
                // 0 cycles the sort, 1 deposits the backpack and 2 tidies; any other index does
                // nothing.
                if (index == 0) CycleSort();
                else if (index == 1) DepositAll();
                else if (index == 2) Tidy();
            }
            catch (Exception e) { Plugin.Log.LogError($"Terminal button failed: {e}"); }
        }

        /// <summary>
        /// Button 0 means all subcategories and maps to -1.
        /// </summary>
        private void OnSubClicked(int index) { _sub = index - 1; _dirty = true; }

        private void OnRealChanged()
        {
            if (_syncing) return;
            _dirty = true;
        }

        private void OnViewChanged()
        {
            if (_syncing || !_active) return;
            try { Sync(); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Terminal sync failed: {e}");
                _dirty = true;
            }
        }

        // --- building the view ---

        private void Rebuild()
        {
            // Cleared first. If the rebuild throws, the caller ends the session instead of
            // retrying every frame.
            _dirty = false;
            if (!_active || _view is null) return;

            var stackTotals = new Dictionary<string, int>();
            var stackSample = new Dictionary<string, ItemDrop.ItemData>();
            var nonStack = new List<Source>();
            // Subcategory totals are counted before the _sub filter below, so every subcategory
            // button shows its count, not just the selected one.
            var subTotals = new int[Catalog.Subs.TryGetValue(_category, out var subs) ? subs.Length : 0];

            // Drop chests destroyed since the last scan.
            _chests.RemoveAll(c => !c || c.GetInventory() == null);

            foreach (var c in _chests)
            {
                var inv = c.GetInventory();
                foreach (var it in inv.GetAllItems())
                {
                    if (it?.m_shared == null) continue;
                    if (!Matches(it)) continue;
                    if (subTotals.Length > 0)
                    {
                        var s = Catalog.SubOf(it, _category);
                        if (s >= 0 && s < subTotals.Length) subTotals[s]++;
                        if (_sub >= 0 && s != _sub) continue;
                    }
                    if (Catalog.Stackable(it))
                    {
                        var key = Catalog.Key(it);
                        stackTotals.TryGetValue(key, out var sum);
                        stackTotals[key] = sum + it.m_stack;
                        if (!stackSample.ContainsKey(key)) stackSample[key] = it;
                    }
                    else nonStack.Add(new Source { Container = c, Item = it });
                }
            }

            _subCounts = subTotals;

            // Stackables become one entry per key (or full stacks), unique items one entry each.
            var entries = new List<ViewEntry>();
            foreach (var kv in stackTotals)
            {
                var sample = stackSample[kv.Key];
                var total = kv.Value;
                // A max stack size of zero would never finish splitting.
                int cap = Plugin.MergeStacks.Value ? int.MaxValue : Mathf.Max(1, sample.m_shared.m_maxStackSize);
                while (total > 0)
                {
                    var n = Mathf.Min(total, cap);
                    entries.Add(new ViewEntry { Item = Copy(sample, n) });
                    total -= n;
                }
            }
            foreach (var src in nonStack)
                entries.Add(new ViewEntry { Item = Copy(src.Item, src.Item.m_stack), Source = src });

            var ordered = Order(entries).ToList();

            _status = Status();

            // Lay the entries out row by row with at least one free row below them.
            _syncing = true;
            try
            {
                _view.m_inventory.Clear();
                _unique.Clear();
                for (var i = 0; i < ordered.Count; i++)
                {
                    var item = ordered[i].Item;
                    // Entries fill the grid row by row. With a width of 8, entry 10 goes to column
                    // 2, row 1.
                    item.m_gridPos = new Vector2i(i % _viewWidth, i / _viewWidth);
                    _view.m_inventory.Add(item);
                    if (ordered[i].Source.HasValue) _unique[item] = ordered[i].Source.Value;
                }
                // Rows are the ceiling of count over width, plus one free row, and never fewer
                // than MinRows. With width 8, 17 entries give 4 rows and 25 entries give 5.
                var rows = Mathf.Max(MinRows, (ordered.Count + _viewWidth - 1) / _viewWidth + 1);
                // While the chest is shown the grid never shrinks.
                _view.m_width = _viewWidth;
                // On the first build, before the chest is shown, the height is set to exactly the
                // computed rows.
                _view.m_height = Mathf.Max(rows, _shown ? _view.m_height : 0);
                // The baseline that Sync diffs against. It must describe exactly what was just
                // laid out.
                _counts = CountStacks(_view);
                Catalog.NotifyChanged(_view);
            }
            finally { _syncing = false; }
        }

        private IEnumerable<ViewEntry> Order(List<ViewEntry> entries)
        {
            string Key(ViewEntry e) => Localization.instance.Localize(e.Item.m_shared.m_name);
            switch (Plugin.Sort.Value)
            {
                case SortMode.Name:
                    return entries.OrderBy(Key).ThenByDescending(e => e.Item.m_quality);
                case SortMode.Amount:
                    return entries.OrderByDescending(e => e.Item.m_stack).ThenBy(Key);
                case SortMode.Recent:
                    // Keys never put in sort as float.MinValue, so they come last. Recent is
                    // static, so it lasts across sessions.
                    return entries.OrderByDescending(e => Recent.TryGetValue(Catalog.Key(e.Item), out var t) ? t : float.MinValue)
                                  .ThenBy(e => Catalog.CategoryOf(e.Item)).ThenBy(Key);
                default:
                    return entries.OrderBy(e => Catalog.CategoryOf(e.Item)).ThenBy(e => Catalog.SubOf(e.Item, Catalog.CategoryOf(e.Item)))
                                  .ThenBy(Key).ThenByDescending(e => e.Item.m_quality);
            }
        }

        private string Status()
        {
            var uniq = new HashSet<string>();
            int free = 0, slots = 0;
            foreach (var c in _chests)
            {
                var inv = c ? c.GetInventory() : null;
                if (inv == null) continue;
                free += inv.GetEmptySlots();
                slots += inv.GetWidth() * inv.GetHeight();
                foreach (var it in inv.GetAllItems())
                    if (it?.m_shared != null) uniq.Add(Catalog.Key(it));
            }
            var text = string.Format(Loc.T("status2"), _chests.Count, uniq.Count, free);
            // Red means no chest in range has a single empty slot left.
            if (free == 0) return "<color=#E05A47>" + text + "</color>";
            // The status turns yellow when free slots fall below the larger of 4 and a tenth of
            // all slots: 300 slots give a threshold of 30, and 20 slots give 4.
            if (free < Mathf.Max(4, slots / 10)) return "<color=#E8C25A>" + text + "</color>";
            return text;
        }

        // Picks up chests built or destroyed in range and moves the change handlers along.
        private void RescanChests()
        {
            if (!_terminal) return;

            var now = Catalog.FindContainers(_terminal.transform.position, Plugin.Radius.Value);
            var changed = false;
            // New chests get the change handler and dropped ones lose it. The list is only
            // replaced when its membership has changed.
            foreach (var c in now.Where(c => !_chests.Contains(c)))
            {
                c.GetInventory().m_onChanged += OnRealChanged;
                changed = true;
            }
            foreach (var c in _chests.Where(c => !now.Contains(c)))
            {
                var i = c ? c.GetInventory() : null;
                if (i != null) i.m_onChanged -= OnRealChanged;
                changed = true;
            }
            if (!changed) return;

            _chests = now;
            _dirty = true;
        }

        public void CycleSort()
        {
            // The mode wraps to the first one after the last. It is stored in the config entry, so
            // the choice persists.
            Plugin.Sort.Value = (SortMode)(((int)Plugin.Sort.Value + 1) % Enum.GetValues(typeof(SortMode)).Length);
            _dirty = true;
        }

        // --- deposit everything ---

        // Walk the backpack and let the view move each item into the network.

        public void DepositAll()
        {
            var player = Player.m_localPlayer;
            if (!_active || !player || _view is null) return;

            var inv = player.GetInventory();
            var total = 0;
            // A snapshot is needed because each move changes the backpack while it is being
            // walked.
            foreach (var item in inv.GetAllItems().ToList())
            {
                // Only the backpack rows below the hotbar.
                // Equipped items and quest items stay put.
                if (item.m_gridPos.y < 1 || item.m_gridPos.y > 3 || item.m_gridPos.x > 7) continue;
                if (item.m_equipped || player.IsItemEquiped(item) || item.m_shared.m_questItem) continue;

                var amount = item.m_stack;
                // Moving into the view raises OnViewChanged, and Sync writes the item to the
                // chests from there.
                _view.MoveItemToThis(inv, item);
                // Still in the backpack means the network had no room left.
                if (!inv.ContainsItem(item)) total += amount;
            }

            Message(total > 0 ? string.Format(Loc.T("deposited"), total) : Loc.T("deposit_none"));
        }

        // --- tidy ---

        // Pull every stackable out of the owned chests and put it back as full stacks,
        // preferring the chest that held most of it.
        public void Tidy()
        {
            if (!_active) return;
            // Only chests whose ownership could be taken are emptied or refilled.
            var chests = _chests.Where(c => c && c.GetInventory() != null && Catalog.EnsureOwner(c)).ToList();

            var counts = new Dictionary<string, int>();
            var samples = new Dictionary<string, ItemDrop.ItemData>();
            var origins = new Dictionary<string, Dictionary<Container, int>>(); // where each stack came from
            var moved = 0;

            // Chest edits made during the tidy are ignored by OnRealChanged. One rebuild follows
            // through _dirty at the end.
            _syncing = true;
            try
            {
                foreach (var c in chests)
                {
                    var inv = c.GetInventory();
                    // Unique items always stay where they are.
                    foreach (var it in inv.GetAllItems().ToList())
                    {
                        if (!Catalog.Stackable(it)) continue;
                        var key = Catalog.Key(it);
                        counts.TryGetValue(key, out var sum);
                        counts[key] = sum + it.m_stack;
                        // The sample is copied before the stack is removed, so it outlives the
                        // removal and serves as the template for refilling.
                        if (!samples.ContainsKey(key)) samples[key] = Copy(it, 1);
                        if (!origins.TryGetValue(key, out var spread)) origins[key] = spread = new Dictionary<Container, int>();
                        spread.TryGetValue(c, out var held);
                        spread[c] = held + it.m_stack;
                        moved++;
                        // Removing straight from m_inventory raises no change event. The chests
                        // are notified all together once refilling is done.
                        inv.m_inventory.Remove(it);
                    }
                }

                var needed = 0;
                // The largest totals are placed first, so they get first pick of the free space.
                foreach (var kv in counts.OrderByDescending(kv => kv.Value))
                {
                    var sample = samples[kv.Key];
                    var spread = origins[kv.Key];
                    var max = Mathf.Max(1, sample.m_shared.m_maxStackSize);
                    // needed is the fewest stacks the item needs. 250 with a max of 100 needs 3.
                    needed += (kv.Value + max - 1) / max;
                    // The chest that held most of it first, then chest-like ones, then the emptiest.
                    var targets = chests.OrderByDescending(c => spread.TryGetValue(c, out var n) ? n : 0)
                                        .ThenByDescending(Catalog.ChestLike).ThenByDescending(c => c.GetInventory().GetEmptySlots());
                    var amount = kv.Value;
                    foreach (var c in targets)
                    {
                        if (amount <= 0) break;
                        var inv = c.GetInventory();
                        while (amount > 0)
                        {
                            var n = Mathf.Min(amount, max);
                            // When a full stack will not fit, only as much as the chest can still
                            // take is added.
                            if (!inv.CanAddItem(sample, n)) n = Catalog.MaxFit(inv, sample, n);
                            if (n <= 0 || !inv.AddItem(Copy(sample, n))) break;
                            amount -= n;
                        }
                    }
                    if (amount > 0)
                    {
                        // No room left anywhere; drop the rest at the player.
                        Plugin.Log.LogWarning($"Tidy: {amount} x {kv.Key} did not fit back, giving them to the player");
                        var player = Player.m_localPlayer;
                        if (player) ItemDrop.DropItem(Copy(sample, amount), amount, player.transform.position + Vector3.up, Quaternion.identity);
                    }
                }
                foreach (var c in chests) Catalog.NotifyChanged(c.GetInventory());

                // Stacks pulled minus stacks needed. Five partial stacks totalling 250 with a max
                // of 100 give 5 − 3 = 2 merged.
                var merged = moved - needed;
                Message(merged > 0 ? string.Format(Loc.T("tidied"), merged) : Loc.T("tidy_none"));
            }
            finally { _syncing = false; }

            _dirty = true;
        }

        // --- filtering ---

        // Category (or magic rarity) and search text.
        private bool Matches(ItemDrop.ItemData item)
        {
            // Magic filters by rarity and ignores CategoryOf.
            if (_category == Category.Magic)
            {
                if (Rarity.Of(item) < 0) return false;
            }
            else if (_category != Category.All && Catalog.CategoryOf(item) != _category) return false;
            // An empty or whitespace-only query matches every item.
            var query = _search.Trim().ToLowerInvariant();
            if (query.Length == 0) return true;
            return Catalog.SearchText(item).Contains(query);
        }

        private static ItemDrop.ItemData Copy(ItemDrop.ItemData item, int stack)
        {
            var copy = item.Clone();
            copy.m_stack = stack;
            // Copies are never marked equipped, wherever their source came from.
            copy.m_equipped = false;
            return copy;
        }

        // --- view sync ---

        private static Dictionary<string, int> CountStacks(Inventory inv)
        {
            var counts = new Dictionary<string, int>();
            foreach (var item in inv.m_inventory)
                if (Catalog.Stackable(item))
                {
                    var key = Catalog.Key(item);
                    counts.TryGetValue(key, out var n);
                    counts[key] = n + item.m_stack;
                }
            return counts;
        }

        // Writes the player's changes to the view back to the chests.
        private void Sync()
        {
            // _syncing stays set throughout. Chest edits made here then do not mark the view
            // dirty, and the view edits made by ReturnToPlayer and MergeDuplicates do not re-enter
            // Sync.
            _syncing = true;
            try
            {
                var current = CountStacks(_view);
                var currentSample = new Dictionary<string, ItemDrop.ItemData>();
                var currentNonStack = new HashSet<ItemDrop.ItemData>();
                foreach (var item in _view.m_inventory)
                {
                    if (Catalog.Stackable(item)) currentSample[Catalog.Key(item)] = item;
                    else currentNonStack.Add(item);
                }

                // 1) stackables: per-key count diff against the chests
                foreach (var key in _counts.Keys.Union(current.Keys).ToList())
                {
                    _counts.TryGetValue(key, out var before);
                    current.TryGetValue(key, out var after);
                    if (after < before) RemoveFromChests(key, before - after);
                    else if (after > before)
                    {
                        Recent[key] = Time.unscaledTime;
                        var sample = currentSample[key];
                        var leftover = AddToChests(sample, after - before);
                        // AddToChests returns the amount that did not fit. It is taken back out
                        // of the view and handed to the player.
                        if (leftover > 0) ReturnToPlayer(sample, leftover);
                    }
                }

                // 2) non-stackables: a known reference that is gone was taken out,
                //    an unknown one was put in.
                foreach (var pair in _unique.ToList())
                    if (!currentNonStack.Contains(pair.Key))
                    {
                        var source = pair.Value;
                        var inv = source.Container ? source.Container.GetInventory() : null;
                        // The chest item is removed only if it is still there and its chest could
                        // be taken over. In every other case only the mapping is dropped.
                        if (inv != null && inv.ContainsItem(source.Item) && Catalog.EnsureOwner(source.Container))
                            inv.RemoveItem(source.Item);
                        else Plugin.Log.LogWarning($"Terminal: {source.Item.m_shared.m_name} was already gone from its chest");
                        _unique.Remove(pair.Key);
                    }
                foreach (var item in currentNonStack)
                    if (!_unique.ContainsKey(item)) // unknown reference = added
                    {
                        Recent[Catalog.Key(item)] = Time.unscaledTime;
                        if (AddUniqueToChests(item, out var source))
                        {
                            // Unique item: pin it, or give it back when it did not fit anywhere.
                            _unique[item] = source;
                        }
                        else ReturnToPlayer(item, item.m_stack);
                    }

                // MergeDuplicates edits m_inventory directly, so the view is told about it here.
                // _syncing keeps this from re-entering Sync.
                if (MergeDuplicates()) Catalog.NotifyChanged(_view);

                // The baseline must be refreshed after every write above. A stale one would make
                // the next Sync apply the same difference to the chests again.
                _counts = CountStacks(_view);
                // Keep a free row so there is always room to drop into the view.
                if (_view.GetEmptySlots() < _viewWidth) _view.m_height++;
            }
            finally { _syncing = false; }
        }

        // Moving a stack within the view can leave duplicates of one key; put them back together.
        private bool MergeDuplicates()
        {
            if (!Plugin.MergeStacks.Value) return false;
            var changed = false;
            var primary = new Dictionary<string, ItemDrop.ItemData>();
            foreach (var item in _view.m_inventory.ToList())
            {
                if (!Catalog.Stackable(item)) continue;
                var key = Catalog.Key(item);
                // A merged view stack may exceed the max stack size, as Rebuild also allows when
                // MergeStacks is on.
                if (primary.TryGetValue(key, out var p)) { p.m_stack += item.m_stack; _view.m_inventory.Remove(item); changed = true; }
                else primary[key] = item;
            }
            return changed;
        }

        // Remove an amount of a stackable key from the chests.
        private void RemoveFromChests(string key, int amount)
        {
            foreach (var c in _chests)
            {
                if (amount <= 0) break;
                var inv = c ? c.GetInventory() : null;
                if (inv == null) continue;
                foreach (var item in inv.GetAllItems().ToList())
                {
                    if (amount <= 0) break;
                    // Matching stacks are taken in _chests order, and only from chests whose
                    // ownership could be taken.
                    if (!Catalog.Stackable(item) || Catalog.Key(item) != key || !Catalog.EnsureOwner(c)) continue;
                    var n = Mathf.Min(item.m_stack, amount);
                    inv.RemoveItem(item, n);
                    amount -= n;
                }
            }
            if (amount > 0) Plugin.Log.LogWarning($"Terminal: {amount} x {key} were already gone from the chests");
        }

        // Add amount of a key to the chest network; returns what did not fit anywhere.
        private int AddToChests(ItemDrop.ItemData template, int amount)
        {
            var key = Catalog.Key(template);
            // Chests already holding the key come first, then chest-like ones.
            foreach (var c in _chests.Where(c => c && c.GetInventory() != null)
                                     .OrderByDescending(c => c.GetInventory().GetAllItems().Any(i => Catalog.Key(i) == key))
                                     .ThenByDescending(Catalog.ChestLike))
            {
                if (amount <= 0) break;
                var inv = c.GetInventory();
                var n = Catalog.MaxFit(inv, template, amount);
                if (n > 0 && Catalog.EnsureOwner(c) && inv.AddItem(Copy(template, n))) amount -= n;
            }
            return amount;
        }

        // Put a new unique item into the first chest with room.
        private bool AddUniqueToChests(ItemDrop.ItemData item, out Source source)
        {
            // Any empty slot is enough, and chest-like containers are tried first.
            foreach (var c in _chests.Where(c => c).OrderByDescending(Catalog.ChestLike))
            {
                var inv = c.GetInventory();
                if (inv != null && inv.HaveEmptySlot() && Catalog.EnsureOwner(c))
                {
                    var copy = Copy(item, item.m_stack);
                    if (inv.AddItem(copy)) { source = new Source { Container = c, Item = copy }; return true; }
                }
            }
            source = default;
            return false;
        }

        // Chest network had no room: the amount leaves the view and goes back to the player's
        // backpack in full stacks; what does not fit there is dropped in front of the player.
        private void ReturnToPlayer(ItemDrop.ItemData viewItem, int amount)
        {
            var player = Player.m_localPlayer;
            var name = Localization.instance.Localize(viewItem.m_shared.m_name);
            // The template is copied before the view stack is reduced, so it is not affected by
            // the removal.
            var copy = Copy(viewItem, 1);
            _view.RemoveItem(viewItem, amount);
            if (!player) return;

            int max = Mathf.Max(1, copy.m_shared.m_maxStackSize);
            int added = 0, dropped = 0;
            while (amount > 0)
            {
                var n = Mathf.Min(amount, max);
                var stack = Copy(copy, n);
                if (player.GetInventory().CanAddItem(stack, n) && player.GetInventory().AddItem(stack)) added += n;
                else { ItemDrop.DropItem(stack, n, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity); dropped += n; }
                amount -= n;
            }

            if (dropped > 0) Message(string.Format(Loc.T("full_dropped"), dropped, name));
            else Message(string.Format(Loc.T("full_returned"), added, name));
        }

        private static void Message(string text)
        {
            Catalog.ShowMessage(MessageHud.MessageType.Center, text);
        }

        private void OnGUI()
        {
            // No bar is drawn, so keys must reach the game again.
            if (!_active || !_shown)
            {
                SearchFocused = false;
                return;
            }
            if (UsePanelBar) return;

            _bar = _bar ?? new SearchBar();
            try
            {
                var result = _bar.Draw(_search, _category, _sub, _subCounts, _status);
                if (result.Tool >= 0) OnToolClicked(result.Tool);
                SearchFocused = result.Focused;
                if (result.Category != _category) result.Sub = -1; // stale subcategory of the previous one
                if (result.Search != _search || result.Category != _category || result.Sub != _sub)
                {
                    _search = result.Search;
                    _category = result.Category;
                    _sub = result.Sub;
                    _dirty = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Terminal search bar failed: {e}");
                SearchFocused = false;
                // Drawing may have changed GUI.matrix before it threw. Resetting it keeps later
                // GUI from being drawn with that transform.
                GUI.matrix = Matrix4x4.identity;
            }
        }
    }
}
