/*
 * Shows every chest near a terminal chest as one sorted grid inside the terminal's own inventory,
 * and writes edits made in that grid back to the chests. Begin subscribes to the change events of
 * each chest and of the view, then Rebuild fills the view with copies: summed stacks for
 * stackables and one copy per non-stackable. Chest changes only set a dirty flag, which Update
 * acts on when no item is being dragged. View changes run Sync at once; it compares per-key totals
 * in _counts with the view and adds to or removes from chests, and it tracks non-stackables
 * through _unique. _syncing is raised around the session's own writes so that its handlers ignore
 * them, and End unsubscribes everything and empties the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChestTerminal
{
    // Every storage chest in radius is shown in one big grid. Changes made in the grid are
    // applied to the chests right away, and changes in the chests rebuild the grid.
    public class TerminalSession : MonoBehaviour
    {
        /// <summary>
        /// The view is never shorter than this many rows.
        /// </summary>
        private const int MinRows = 4;

        /// <summary>
        /// Grid columns, read from config at Begin; Rebuild places entry i at column i % width and
        /// row i / width.
        /// </summary>
        private int _viewWidth = 8;
        /// <summary>
        /// Chests found at Begin. Rebuild drops destroyed ones, and End must unsubscribe from each
        /// one that remains.
        /// </summary>
        private List<Container> _chests = new List<Container>();
        /// <summary>
        /// Baseline totals per stackable key as last written to the view, which Sync compares
        /// against. For example, 30 wood before and 20 after means 10 are taken from the chests.
        /// </summary>
        private Dictionary<string, int> _counts = new Dictionary<string, int>();
        // Non-stackables are matched item by item, not counted in the dictionary above.
        // View item -> the chest it came from.
        private readonly Dictionary<ItemDrop.ItemData, Source> _unique =
            new Dictionary<ItemDrop.ItemData, Source>();
        /// <summary>
        /// Raw search text; Matches trims and lowercases it.
        /// </summary>
        private string _search = "";
        public static TerminalSession Instance { get; private set; }

        // True while a search box has keyboard focus.
        public static bool SearchFocused { get; private set; }

        private PanelBar _panelBar;
        /// <summary>
        /// Unscaled time until which building the panel bar is attempted; it is set one second
        /// after the first shown frame and zeroed to stop retries.
        /// </summary>
        private float _panelDeadline;

        /// <summary>
        /// Whether a session is running; every handler and frame method checks this first.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Set once the inventory panel has shown the terminal; after that, losing the panel ends
        /// the session.
        /// </summary>
        private bool _shown;
        private float _startTime;
        /// <summary>
        /// Raised while the session writes to the view or the chests, so OnViewChanged and
        /// OnRealChanged ignore the changes it causes itself.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set by chest, search and category changes; Update rebuilds on a frame when no item is
        /// being dragged.
        /// </summary>
        private bool _dirty;
        private Container _terminal;
        /// <summary>
        /// The terminal's own inventory, used as the grid; its contents are replaced on every
        /// Rebuild.
        /// </summary>
        private Inventory _view;
        private Category _category;

        /// <summary>
        /// The most recently awakened session becomes Instance.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        public static bool IsViewing(Container c)
        {
            return Instance && Instance._active && Instance._terminal == c;
        }

        public static bool IsView(Inventory inv)
        {
            return inv != null && Instance && Instance._active && Instance._view == inv;
        }

        /// <summary>
        /// Ending any previous session first removes its handlers before new ones are added. If the
        /// terminal or its inventory is missing, no session starts.
        /// </summary>
        public void Begin(Container terminal)
        {
            End();

            Inventory real = terminal ? terminal.GetInventory() : null;
            if (real == null)
            {
                return;
            }

            _active = true;
            _shown = false;
            _viewWidth = Plugin.Columns.Value;
            _search = "";
            _category = Category.All;
            _startTime = Time.unscaledTime;
            _terminal = terminal;
            _view = real;

            _chests = Catalog.FindContainers(terminal.transform.position, Plugin.Radius.Value);
            foreach (Container c in _chests)
            {
                c.GetInventory().m_onChanged += OnRealChanged;
            }

            _view.m_onChanged += OnViewChanged;

            // A failed first read ends the session, and End then also removes the handlers just
            // added, because _active is already true.
            try
            {
                Rebuild();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Terminal failed to read chests: " + e);
                End();
                return;
            }

            Plugin.Log.LogInfo("Terminal opened: " + _chests.Count + " chests in range");
        }

        /// <summary>
        /// Does nothing unless a session is active, so Begin, Update and OnDestroy can all call it.
        /// </summary>
        public void End()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            SearchFocused = false;
            _panelBar?.Destroy();
            _panelBar = null;

            foreach (Container c in _chests)
            {
                // Chests may have been destroyed during the session, so each one is checked before
                // unsubscribing.
                Inventory inv = c ? c.GetInventory() : null;
                if (inv != null)
                {
                    inv.m_onChanged -= OnRealChanged;
                }
            }
            _chests.Clear();

            if (_view != null)
            {
                _view.m_onChanged -= OnViewChanged;
                _syncing = true;
                try
                {
                    // The view holds copies of items that live in other chests, so it is emptied
                    // rather than left in the terminal chest.
                    _view.m_inventory.Clear();
                    Catalog.NotifyChanged(_view);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Terminal failed to clear its view: " + e);
                }
                finally
                {
                    _syncing = false;
                }
            }

            _view = null;
            _terminal = null;
            _counts.Clear();
            _unique.Clear();

            Plugin.Log.LogInfo("Terminal closed");
        }

        private void OnDestroy()
        {
            End();
        }

        /// <summary>
        /// While the inventory panel shows the terminal, marks the session shown, and on the first
        /// such frame opens a one-second window for building the panel bar. Otherwise it ends the
        /// session if the panel was already shown, the terminal is gone, or more than 3 s have
        /// passed since Begin. For example, a session begun at t=10 whose panel is still not open
        /// after t=13 is ended.
        /// </summary>
        private void Update()
        {
            if (!_active)
            {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            if (_terminal && gui && InventoryGui.IsVisible() && gui.m_currentContainer == _terminal)
            {
                if (!_shown)
                {
                    _panelDeadline = Time.unscaledTime + 1f;
                }

                _shown = true;
            }
            else if (_shown || !_terminal || Time.unscaledTime - _startTime > 3f)
            {
                End();
                return;
            }

            // Never change the grid while an item is being dragged.
            if (_dirty && !gui.m_dragGo)
            {
                try
                {
                    // _dirty stays set while an item is dragged, so the rebuild runs on the first
                    // frame after the drop.
                    Rebuild();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Terminal refresh failed: " + e);
                    End();
                }
            }
        }

        // Places the search bar in the chest panel once the terminal is shown, and keeps it updated.
        private void LateUpdate()
        {
            if (!_active || !_shown)
            {
                return;
            }

            // TryCreate may return null while the panel is not ready, so building is retried each
            // frame until it succeeds or the deadline passes.
            if (_panelBar == null && Time.unscaledTime <= _panelDeadline)
            {
                try
                {
                    _panelBar = PanelBar.TryCreate(OnSearchChanged, OnCategoryClicked);
                    if (_panelBar != null)
                    {
                        Plugin.Log.LogInfo("Terminal search placed inside the SeneaL UI chest panel");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not build the SeneaL UI search bar, using the fallback bar: " + e);
                    // Do not retry every frame if it failed.
                    _panelDeadline = 0f;
                }
            }

            if (_panelBar == null)
            {
                return;
            }

            // On failure the bar is torn down and the deadline is zeroed, so UsePanelBar turns
            // false and OnGUI draws the fallback bar from then on.
            try
            {
                _panelBar.Tick(_category);
                SearchFocused = _panelBar.Focused;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SeneaL UI search bar failed, using the fallback bar: " + e);
                _panelBar.Destroy();
                _panelBar = null;
                _panelDeadline = 0f;
                SearchFocused = false;
            }
        }

        /// <summary>
        /// OnGUI reads this to decide whether to skip the fallback bar.
        /// </summary>
        private bool UsePanelBar
        {
            get
            {
                // Until the deadline the bar is expected to appear within a frame; do not draw the
                // fallback on top of it meanwhile.
                return _panelBar != null || Time.unscaledTime <= _panelDeadline;
            }
        }

        /// <summary>
        /// A null text counts as empty; the filter is applied by the next rebuild in Update.
        /// </summary>
        private void OnSearchChanged(string text)
        {
            _search = text ?? "";
            _dirty = true;
        }

        /// <summary>
        /// The button index is used directly as the enum value, so index 0 means All.
        /// </summary>
        private void OnCategoryClicked(int index)
        {
            _category = (Category)index;
            _dirty = true;
        }

        /// <summary>
        /// Changes Sync makes itself are ignored. Other changes only mark the view, so several
        /// changes in one frame cost a single rebuild.
        /// </summary>
        private void OnRealChanged()
        {
            if (!_syncing)
            {
                _dirty = true;
            }
        }

        /// <summary>
        /// Player edits to the grid are written to the chests immediately. If Sync fails, the view
        /// is marked dirty so the next rebuild restores it from the chests.
        /// </summary>
        private void OnViewChanged()
        {
            if (_syncing || !_active)
            {
                return;
            }

            try
            {
                Sync();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Terminal sync failed: " + e);
                _dirty = true;
            }
        }

        // ------------------------------------------------------------------
        // Chests -> view.

        private struct Source
        {
            /// <summary>
            /// The chest holding the item; Item is the object in that chest's inventory, not the
            /// view copy.
            /// </summary>
            public Container Container;
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// Source is set only for non-stackables, linking the view copy to its original.
        /// </summary>
        private class ViewEntry
        {
            public ItemDrop.ItemData Item;
            public Source? Source;
        }

        /// <summary>
        /// Collects filtered items from every live chest and sums stackables per key, keeping the
        /// first item seen as the template. Non-stackables are kept one by one. It then cuts the
        /// totals into view stacks, sorts all entries, and lays them out row by row. _dirty is
        /// cleared first, so a change that arrives during the rebuild marks it again.
        /// </summary>
        private void Rebuild()
        {
            _dirty = false;
            if (!_active || _view == null)
            {
                return;
            }

            Dictionary<string, int> totals = new Dictionary<string, int>();
            Dictionary<string, ItemDrop.ItemData> templates = new Dictionary<string, ItemDrop.ItemData>();
            List<Source> uniques = new List<Source>();

            // Drop chests that were destroyed since the session began.
            _chests.RemoveAll(c => !c || c.GetInventory() == null);
            foreach (Container c in _chests)
            {
                Inventory inv = c.GetInventory();
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_shared == null || !Matches(item))
                    {
                        continue;
                    }

                    if (Catalog.Stackable(item))
                    {
                        string key = Catalog.Key(item);
                        // A key seen for the first time reads as 0.
                        totals.TryGetValue(key, out int soFar);
                        totals[key] = soFar + item.m_stack;
                        if (!templates.ContainsKey(key))
                        {
                            templates[key] = item;
                        }
                    }
                    else
                    {
                        uniques.Add(new Source { Container = c, Item = item });
                    }
                }
            }

            List<ViewEntry> entries = new List<ViewEntry>();
            foreach (KeyValuePair<string, int> kv in totals)
            {
                ItemDrop.ItemData template = templates[kv.Key];
                int remaining = kv.Value;
                // With merged stacks one stack holds the whole total; otherwise stacks are cut at the item's stack size.
                int chunk = Plugin.MergeStacks.Value ? int.MaxValue : Mathf.Max(1, template.m_shared.m_maxStackSize);
                // For example, a total of 130 with a stack size of 50 gives stacks of 50, 50 and
                // 30; with merged stacks it gives a single 130. The Max(1, …) above keeps the loop
                // moving when the stack size is 0.
                while (remaining > 0)
                {
                    int part = Mathf.Min(remaining, chunk);
                    entries.Add(new ViewEntry { Item = Copy(template, part) });
                    remaining -= part;
                }
            }

            foreach (Source s in uniques)
            {
                // Each non-stackable keeps its own stack and remembers where it came from.
                entries.Add(new ViewEntry { Item = Copy(s.Item, s.Item.m_stack), Source = s });
            }

            // Sorted by category, then by localized name, with higher quality first among equals.
            List<ViewEntry> sorted = entries
                .OrderBy(e => Catalog.CategoryOf(e.Item))
                .ThenBy(e => Localization.instance.Localize(e.Item.m_shared.m_name))
                .ThenByDescending(e => e.Item.m_quality)
                .ToList();

            // Writes to the view happen with _syncing raised, so OnViewChanged does not treat them
            // as player edits.
            _syncing = true;
            try
            {
                _view.m_inventory.Clear();
                // _unique is rebuilt together with the view and keyed by the new view copies.
                _unique.Clear();

                for (int i = 0; i < sorted.Count; i++)
                {
                    ItemDrop.ItemData item = sorted[i].Item;
                    // With a width of 8, entry 10 goes to column 2, row 1.
                    item.m_gridPos = new Vector2i(i % _viewWidth, i / _viewWidth);
                    _view.m_inventory.Add(item);
                    if (sorted[i].Source.HasValue)
                    {
                        _unique[item] = sorted[i].Source.Value;
                    }
                }

                // Rounds up to whole rows and adds one spare row, with a minimum of MinRows. For
                // example, 17 items at width 8 give 3+1=4 rows, and 40 items give 5+1=6.
                int rows = Mathf.Max(MinRows, (sorted.Count + _viewWidth - 1) / _viewWidth + 1);
                _view.m_width = _viewWidth;
                // Once the panel is shown the height never shrinks, so the grid keeps its size
                // while it is open.
                _view.m_height = Mathf.Max(rows, _shown ? _view.m_height : 0);

                // The baseline is taken from what was just written, so the next Sync compares
                // against this state.
                _counts = CountStacks(_view);
                Catalog.NotifyChanged(_view);
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Items must be in the selected category (unless All) and contain the trimmed, lowercased
        /// search text in Catalog.SearchText. Empty text matches every item.
        /// </summary>
        private bool Matches(ItemDrop.ItemData item)
        {
            if (_category != Category.All && Catalog.CategoryOf(item) != _category)
            {
                return false;
            }

            string needle = _search.Trim().ToLowerInvariant();
            return needle.Length == 0 || Catalog.SearchText(item).Contains(needle);
        }

        private static ItemDrop.ItemData Copy(ItemDrop.ItemData item, int stack)
        {
            // The clone is unequipped, so neither view copies nor copies put into chests carry an
            // equipped flag.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = stack;
            copy.m_equipped = false;
            return copy;
        }

        // ------------------------------------------------------------------
        // Per-key totals of the stackable items in an inventory.

        private static Dictionary<string, int> CountStacks(Inventory inv)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // Non-stackables are skipped; they are tracked through _unique instead.
            foreach (ItemDrop.ItemData item in inv.m_inventory)
            {
                if (Catalog.Stackable(item))
                {
                    string key = Catalog.Key(item);
                    counts.TryGetValue(key, out int soFar);
                    counts[key] = soFar + item.m_stack;
                }
            }

            return counts;
        }

        // ------------------------------------------------------------------
        // View -> chests.

        private void Sync()
        {
            // Runs four steps with _syncing raised so that the chest and view changes it causes do
            // not re-enter: stackable totals are compared, vanished non-stackables are removed
            // from their chests, new ones are filed into chests, and stacks are merged if
            // configured. Finally the baseline is reset and the grid grows if needed.
            _syncing = true;
            try
            {
                Dictionary<string, int> now = CountStacks(_view);

                Dictionary<string, ItemDrop.ItemData> templates = new Dictionary<string, ItemDrop.ItemData>();
                HashSet<ItemDrop.ItemData> uniqueNow = new HashSet<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in _view.m_inventory)
                {
                    if (Catalog.Stackable(item))
                    {
                        // If several stacks share a key, the last one wins; it only supplies item
                        // data for additions.
                        templates[Catalog.Key(item)] = item;
                    }
                    else
                    {
                        uniqueNow.Add(item);
                    }
                }

                // Using the union of both key sets catches keys that disappeared (after reads 0,
                // so everything is removed) and keys that are new (before reads 0, so everything
                // is added).
                foreach (string key in _counts.Keys.Union(now.Keys).ToList())
                {
                    _counts.TryGetValue(key, out int before);
                    now.TryGetValue(key, out int after);

                    if (after < before)
                    {
                        // For example, 120 before and 70 after removes 50 from the chests.
                        RemoveFromChests(key, before - after);
                    }
                    else if (after > before)
                    {
                        // after > before means at least one view stack with this key exists, so a
                        // template was recorded.
                        ItemDrop.ItemData template = templates[key];
                        int left = AddToChests(template, after - before);
                        if (left > 0)
                        {
                            // What did not fit in any chest leaves the view and goes to the
                            // player.
                            ReturnToPlayer(template, left);
                        }
                    }
                }

                // An item that is not in the view any more was taken out of its chest.
                // Stackables were folded into totals above; uniques are matched here.
                foreach (KeyValuePair<ItemDrop.ItemData, Source> kv in _unique.ToList())
                {
                    if (!uniqueNow.Contains(kv.Key))
                    {
                        Source source = kv.Value;
                        Inventory inv = source.Container ? source.Container.GetInventory() : null;
                        // The original is removed only if it is still in its chest and ownership
                        // can be ensured; otherwise only a warning is logged.
                        if (inv != null && inv.ContainsItem(source.Item) && Catalog.EnsureOwner(source.Container))
                        {
                            inv.RemoveItem(source.Item);
                        }
                        else
                        {
                            Plugin.Log.LogWarning("Terminal: " + source.Item.m_shared.m_name + " was already gone from its chest");
                        }
                        // The link is dropped in both cases, so the item is not handled again.
                        _unique.Remove(kv.Key);
                    }
                }

                // Unique items that are new in the view and have not been filed into a chest yet.
                foreach (ItemDrop.ItemData item in uniqueNow)
                {
                    if (!_unique.ContainsKey(item))
                    {
                        // On success the view item is linked to the copy placed in the chest;
                        // otherwise it leaves the view and goes to the player.
                        if (AddUniqueToChests(item, out Source source))
                        {
                            _unique[item] = source;
                        }
                        else
                        {
                            ReturnToPlayer(item, item.m_stack);
                        }
                    }
                }

                // The merge changed the view while _syncing is raised, so the change is announced
                // here without starting another Sync.
                if (MergeDuplicates())
                {
                    Catalog.NotifyChanged(_view);
                }

                // Taken after every change above, including items returned to the player.
                _counts = CountStacks(_view);
                // Adds a row when fewer empty slots than one row remain. With a width of 8 and 5
                // empty slots, the height grows by one.
                if (_view.GetEmptySlots() < _viewWidth)
                {
                    _view.m_height++;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        // With merged stacks on, folds stacks that share a key into the first one.
        private bool MergeDuplicates()
        {
            if (!Plugin.MergeStacks.Value)
            {
                return false;
            }

            bool merged = false;
            Dictionary<string, ItemDrop.ItemData> first = new Dictionary<string, ItemDrop.ItemData>();
            // A copy is iterated because stacks are removed. Later stacks are added to the first
            // one in list order, so two 100-wood stacks become a single 200.
            foreach (ItemDrop.ItemData item in _view.m_inventory.ToList())
            {
                if (!Catalog.Stackable(item))
                {
                    continue;
                }

                string key = Catalog.Key(item);
                if (first.TryGetValue(key, out ItemDrop.ItemData kept))
                {
                    kept.m_stack += item.m_stack;
                    _view.m_inventory.Remove(item);
                    merged = true;
                }
                else
                {
                    first[key] = item;
                }
            }

            return merged;
        }

        private void RemoveFromChests(string key, int amount)
        {
            // Takes from chests in _chests order and from each matching stack until the amount is
            // met, skipping chests whose ownership cannot be ensured. For example, 70 taken from
            // stacks of 50 and 50 takes 50, then 20. Anything not found is only logged.
            foreach (Container c in _chests)
            {
                if (amount <= 0)
                {
                    break;
                }

                Inventory inv = c ? c.GetInventory() : null;
                if (inv == null)
                {
                    continue;
                }

                // A copy is iterated because RemoveItem changes the inventory.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                {
                    if (amount <= 0)
                    {
                        break;
                    }

                    if (!Catalog.Stackable(item) || Catalog.Key(item) != key)
                    {
                        continue;
                    }

                    if (!Catalog.EnsureOwner(c))
                    {
                        continue;
                    }

                    int take = Mathf.Min(item.m_stack, amount);
                    inv.RemoveItem(item, take);
                    amount -= take;
                }
            }

            if (amount > 0)
            {
                Plugin.Log.LogWarning("Terminal: " + amount + " x " + key + " were already gone from the chests");
            }
        }

        private int AddToChests(ItemDrop.ItemData template, int amount)
        {
            string key = Catalog.Key(template);
            // Chests already holding the key come first, because true sorts before false in
            // descending order and the stable sort keeps _chests order within each group. Each
            // chest takes up to MaxFit, and the count that fit nowhere is returned. For example,
            // 80 with room for 50 in the first chest leaves 30 for the next.
            foreach (Container c in _chests.Where(c => c && c.GetInventory() != null)
                         .OrderByDescending(c => c.GetInventory().GetAllItems().Any(i => Catalog.Key(i) == key)))
            {
                if (amount <= 0)
                {
                    break;
                }

                Inventory inv = c.GetInventory();
                int fits = Catalog.MaxFit(inv, template, amount);
                if (fits <= 0)
                {
                    continue;
                }

                if (!Catalog.EnsureOwner(c))
                {
                    continue;
                }

                // The amount drops only when AddItem succeeds; a chest that refuses is passed
                // over.
                if (inv.AddItem(Copy(template, fits)))
                {
                    amount -= fits;
                }
            }

            return amount;
        }

        // Returns the chest the item went into, so the view and chests stay in step.
        private bool AddUniqueToChests(ItemDrop.ItemData item, out Source source)
        {
            // Uses the first chest in _chests order that has an empty slot and whose ownership can
            // be ensured. A copy is placed there, and the view item stays as the view copy.
            foreach (Container c in _chests)
            {
                Inventory inv = c ? c.GetInventory() : null;
                if (inv != null && inv.HaveEmptySlot() && Catalog.EnsureOwner(c))
                {
                    ItemDrop.ItemData placed = Copy(item, item.m_stack);
                    if (inv.AddItem(placed))
                    {
                        source = new Source { Container = c, Item = placed };
                        return true;
                    }
                }
            }

            source = default;
            return false;
        }

        /// <summary>
        /// Takes the amount out of the view, then puts a copy in the player's inventory if it fits,
        /// or drops it one unit in front of and above the player. The full-chests message is shown
        /// in every case.
        /// </summary>
        private void ReturnToPlayer(ItemDrop.ItemData viewItem, int amount)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData copy = Copy(viewItem, amount);

            // Called only from Sync, so this removal happens with _syncing raised and does not
            // start another Sync.
            _view.RemoveItem(viewItem, amount);

            if (player && player.GetInventory().CanAddItem(copy, amount))
            {
                player.GetInventory().AddItem(copy);
            }
            else if (player)
            {
                ItemDrop.DropItem(copy, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }

            Message(Loc.T("chests_full"));
        }

        private static void Message(string text)
        {
            Catalog.ShowMessage(MessageHud.MessageType.Center, text);
        }

        // ------------------------------------------------------------------
        // Fallback search bar.

        private SearchBar _bar;

        /// <summary>
        /// Draws the immediate-mode fallback bar only while the session is shown and the panel bar
        /// is not in use; focus is cleared whenever the session is not shown. Any change to the
        /// returned search or category marks the view for rebuild.
        /// </summary>
        private void OnGUI()
        {
            if (!_active || !_shown)
            {
                SearchFocused = false;
                return;
            }

            if (UsePanelBar)
            {
                return;
            }

            _bar = _bar ?? new SearchBar();

            try
            {
                SearchBar.Result result = _bar.Draw(_search, _category, _chests.Count);
                SearchFocused = result.Focused;
                if (result.Search != _search || result.Category != _category)
                {
                    _search = result.Search;
                    _category = result.Category;
                    _dirty = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Terminal search bar failed: " + e);
                SearchFocused = false;
                // Restores the identity GUI matrix in case the failed Draw left another one set.
                GUI.matrix = Matrix4x4.identity;
            }
        }
    }
}
