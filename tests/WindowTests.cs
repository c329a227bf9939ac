/*
 * Checks the merged terminal window. Every chest in range appears as one inventory, with equal
 * items combined into one slot. Taking, dragging, splitting, dropping and moving items out of a
 * merged slot draw from the chests one stack at a time. Items put in go to the chests, or are
 * returned when there is no room. Changes made while the window is open appear in it. Containers
 * that are excluded, private, warded or in use are left out, and the terminal keeps its view out
 * of its own network data. The static helpers turn inventories into "name count" strings for this
 * and the other test classes.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WindowTests : InWorld
    {
        /// <summary>The slots of the open chest window, e.g. "Wood 90", in grid order.</summary>
        public static string[] Window(Host host) => host.Gui.m_currentContainer.GetInventory().GetAllItems()
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(Text).ToArray();

        /// <summary>
        /// Keeps the inventory's own item order, unlike Window, which sorts by grid position.
        /// </summary>
        public static string[] Items(Inventory inv) => inv.GetAllItems().Select(Text).ToArray();

        private static string Text(ItemDrop.ItemData i) => $"{i.m_dropPrefab.name} {i.m_stack}";

        [Fact]
        public void OpeningShowsEveryReachableChestAsOneWindow()
        {
            // The tombstone and the cart are not counted. The two chests give 50 plus 40, which
            // makes Wood 90.
            Run("chest piece_chest_wood 3 0 Wood*50;chest piece_chest_wood -3 0 Wood*40 Stone*20 SwordIron;" +
                "chest Player_tombstone 0 4 Flint*5;chest Cart 0 -4 Coal*3;build 0 2");
            var screen = _host.Run("use") + _host.Run("screen");
            Assert.Equal(new[] { "Wood 90", "Stone 20", "SwordIron 1" }, Window(_host));
            Assert.Contains("Chests: 2 · Kinds: 3 · Free slots: 16", screen);
        }

        [Fact]
        public void TakingFromAMergedSlotTakesFromTheChests()
        {
            Run("chest piece_chest_wood 3 0 Wood*50;chest piece_chest_wood -3 0 Wood*40;build 0 2;use");
            // Taking the merged slot gives a single stack of 50, which leaves 40 spread over the
            // chests.
            Assert.Contains("took 50 Wood", _host.Run("take 0 0"));
            Assert.Equal(40, _host.Chests.Sum(c => c.GetInventory().GetAllItems().Sum(i => i.m_stack)));
            Assert.Equal(new[] { "Wood 50" }, Items(_host.Player.GetInventory()));
        }

        [Fact]
        public void AMergedSlotGivesAtMostOneStackAtATime()
        {
            // There are 170 Wood in total. Each way out takes at most 50: the drop leaves 120, the
            // move to slot (7, 3) leaves 70, and the quick move leaves 20, which takeall then
            // collects.
            Run("chest piece_chest_wood 3 0 Wood*50;chest piece_chest_wood -3 0 Wood*100 Wood*20;build 0 2;use");
            var view = _host.Gui.m_currentContainer.GetInventory();
            var merged = view.GetItemAt(0, 0);
            Assert.Contains("split dialog: 1 to 50", _host.Run("split 0 0"));
            _host.Gui.SetupDragItem(merged, view, merged.m_stack);
            Assert.Equal(50, _host.Gui.m_dragAmount);
            Run("drop 0 0");
            Assert.Equal(new[] { 50 }, Object.FindObjectsOfType<ItemDrop>().Select(d => d.m_itemData.m_stack));
            Assert.True(_host.Player.GetInventory().MoveItemToThis(view, merged, merged.m_stack, 7, 3));
            Run("quick 0 0");
            Assert.Equal(new[] { "Wood 50", "Wood 50" }, Items(_host.Player.GetInventory()));
            Run("close;use;takeall");
            Assert.Equal(new[] { "Wood 50", "Wood 50", "Wood 20" }, Items(_host.Player.GetInventory()));
            Assert.All(_host.Chests, c => Assert.Empty(c.GetInventory().GetAllItems()));
        }

        [Fact]
        public void PuttingInStoresIntoTheChestsOrGivesBack()
        {
            // The stone goes to the chest that already holds Stone, giving 15 there.
            Run("chest piece_chest_wood 3 0 Wood*10;chest piece_chest_wood -3 0 Stone*5;build 0 2;give Stone*10;use;put Stone");
            Assert.Equal(new[] { "Stone 15" }, Items(_host.Chests[1].GetInventory()));
            Assert.Contains("Stone 15", Window(_host));

            // With both chests full of Resin, the Coal has nowhere to go and is returned.
            Run("add 1 Resin*450;add 2 Resin*450;give Coal*7;put Coal");
            Assert.Contains("message: No room in the chests: 7 × Coal returned to your inventory", _host.Run("screen"));
            Assert.Equal(new[] { "Coal 7" }, Items(_host.Player.GetInventory()));
        }

        [Fact]
        public void ChangesInRangeShowWhileOpen()
        {
            Run("chest piece_chest_wood 3 0 Wood*10;chest piece_chest_wood -3 0 Stone*5;build 0 2;use;add 1 Resin*4;wait 2");
            Assert.Contains("Resin 4", Window(_host));
            // Destroying the Stone chest removes its slot, and a new chest in range adds its Coal.
            Run("destroy 2;wait 2");
            Assert.Equal(new[] { "Wood 10", "Resin 4" }, Window(_host));
            Run("chest piece_chest_wood 0 5 Coal*2;wait 2");
            Assert.Contains("Coal 2", Window(_host));
        }

        [Fact]
        public void UnmergedStacksSplitAtTheStackSizeAndTheGridKeepsAFreeRow()
        {
            // 30 plus 40 Wood, left unmerged, is split into stacks of 50 and 20.
            Run("set UI.MergeStacks false;chest piece_chest_wood 3 0 Wood*30;chest piece_chest_wood -3 0 Wood*40;build 0 2;use");
            Assert.Equal(new[] { "Wood 50", "Wood 20" }, Window(_host));
            Assert.Equal(4, InventoryGui.instance.m_currentContainer.GetInventory().m_height);

            Run("close;chest piece_chest_blackmetal 0 5 Stone*1200;use");
            // 26 slots at 8 a row take 4 rows, plus a free one.
            Assert.Equal(26, Window(_host).Length);
            Assert.Equal(5, InventoryGui.instance.m_currentContainer.GetInventory().m_height);
        }

        [Fact]
        public void ContainersTheTerminalMayNotUseAreLeftOut()
        {
            // Chests 4 to 6 are made private to creator 42, covered by that creator's ward of
            // radius 1 at (-6, 0), or marked in use. Only Wood is left. The cart and the Karve
            // count only once IncludeCartsAndShips is on.
            Run("set General.ExcludeContainers barrel, reinforced;chest piece_chest_wood 3 0 Wood*1;chest piece_chest 0 3 Resin*1;" +
                "chest Cart 0 -4 Coal*1;chest Karve 4 4 Flint*1;chest piece_chest_wood -3 0 Stone*1;" +
                "chest piece_chest_wood -6 0 Feathers*1;chest piece_chest_wood 6 0 Thistle*1;build 0 0");
            var other = _host.Chests[4];
            other.m_privacy = Container.PrivacySetting.Private;
            other.m_nview.GetZDO().Set(ZDOVars.s_creator, 42L);
            var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = new Vector3(-6f, 0f, 0f);
            ward.m_radius = 1f;
            ward.m_creator = 42L;
            var inUse = _host.Chests[6].m_nview.GetZDO();
            inUse.m_owner = 2L;
            inUse.Set(ZDOVars.s_inUse, 1);

            Run("use");
            Assert.Equal(new[] { "Wood 1" }, Window(_host));
            Run("close;set General.IncludeCartsAndShips true;use");
            Assert.Equal(new[] { "Wood 1", "Coal 1", "Flint 1" }, Window(_host).OrderBy(s => s != "Wood 1"));
            Object.Destroy(ward.gameObject);
        }

        [Fact]
        public void AUniqueItemTakenOutLeavesItsOwnChestOnly()
        {
            Run("chest piece_chest_wood 3 0 SwordIron;chest piece_chest_wood -3 0 SwordIron;build 0 2");
            // Only the second chest's sword has quality 3, so the quality shows which chest the
            // taken sword came from.
            _host.Chests[1].GetInventory().GetAllItems()[0].m_quality = 3;
            Run("use;take 0 0");
            Assert.Equal(3, _host.Player.GetInventory().GetAllItems().Single().m_quality);
            Assert.Single(_host.Chests[0].GetInventory().GetAllItems());
            Assert.Empty(_host.Chests[1].GetInventory().GetAllItems());
        }

        [Fact]
        public void TheTerminalNeverSavesItsViewToItsOwnNetworkData()
        {
            Run("chest piece_chest_wood 3 0 Wood*10;build 0 2;use");
            // The chest stores its items in its network data, while the terminal has no item entry
            // there, even with its window open.
            Assert.NotNull(_host.Chests[0].m_nview.GetZDO().Get(ZDOVars.s_items));
            Assert.Null(_host.Terminals[0].m_nview.GetZDO().Get(ZDOVars.s_items));
            Assert.Equal(new[] { "Wood 10" }, Window(_host));
        }
    }
}
