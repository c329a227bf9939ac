/*
 * Checks the toolbar buttons. The sort button cycles through the orders and saves the choice to
 * the config file. Store all moves the backpack into the chests but leaves the hotbar, quest items
 * and equipped items. Tidy up merges partial stacks across chests and reports how many stacks it
 * merged, or that nothing needed to be done.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class ToolTests : InWorld
    {
        /// <summary>
        /// Reads the saved value from the config file itself, which shows that each click is stored
        /// to disk and not only kept in memory.
        /// </summary>
        private string SortInConfig() => System.IO.File.ReadAllLines(_host.Plugin.Config.ConfigFilePath).Single(l => l.StartsWith("Sort = "));

        [Fact]
        public void TheSortButtonCyclesTheOrderAndKeepsIt()
        {
            // The default Category order puts the materials first and the sword last.
            Run("chest piece_chest_wood 3 0 Stone*20 Wood*45 Resin*10 SwordIron;build 0 2;use");
            Assert.Equal(new[] { "Wood 45", "Stone 20", "Resin 10", "SwordIron 1" }, WindowTests.Window(_host));
            // Each button is labelled with the current order. Clicking it moves to the next one in
            // the cycle Category, Name, Amount, Recent, and back to Category.
            Run("click By category");
            Assert.Equal("Sort = Name", SortInConfig());
            Assert.Equal(new[] { "SwordIron 1", "Resin 10", "Stone 20", "Wood 45" }, WindowTests.Window(_host));
            Run("click By name");
            Assert.Equal("Sort = Amount", SortInConfig());
            Assert.Equal("Wood 45", WindowTests.Window(_host)[0]);
            // Flint is put in first and Coal a second later, so after reopening the Recent order
            // shows Coal before Flint.
            Run("click By amount;give Flint*3;put Flint;wait 1;give Coal*2;put Coal;close;use");
            Assert.Equal("Sort = Recent", SortInConfig());
            Assert.Equal(new[] { "Coal 2", "Flint 3" }, WindowTests.Window(_host).Take(2));
            Run("click Recently added");
            Assert.Equal("Sort = Category", SortInConfig());
        }

        [Fact]
        public void StoreAllMovesTheBackpackRowsBelowTheHotbar()
        {
            Run("chest piece_chest_wood 3 0 Wood*1;build 0 2;give Torch Club Hammer Hoe Tankard Bow ShieldWood KnifeFlint " +
                "Stone*5 Resin*7 HildirKey_forestcrypt SwordIron;equip SwordIron;use");
            // Only the Stone and Resin are stored, and the message counts units: 5 plus 7 gives
            // 12. The other ten items stay in the inventory.
            Assert.Contains("message: Stored 12 items", Run("click Store all;screen"));
            var left = _host.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).ToList();
            Assert.Equal(10, left.Count);
            Assert.Contains("HildirKey_forestcrypt", left);
            Assert.Contains("SwordIron", left);
            // Every item left is on the hotbar row (y 0), is a quest item, or is equipped.
            Assert.All(_host.Player.GetInventory().GetAllItems(), i => Assert.True(i.m_gridPos.y == 0 || i.m_shared.m_questItem || i.m_equipped));
            Assert.Equal(new[] { "Wood 1", "Stone 5", "Resin 7" }, WindowTests.Items(_host.Chests[0].GetInventory()));
            Assert.Contains("message: Nothing to store", Run("click Store all;screen"));
        }

        [Fact]
        public void TidyMergesPartialStacksAcrossTheChests()
        {
            Run("chest piece_chest_wood 3 0 Wood*30;chest piece_chest_wood -3 0 Wood*30;chest piece_chest_wood 0 5 Wood*30;build 0 2;use");
            // The 90 Wood in three stacks of 30 is packed into 50 and 40. The message reports 1
            // stack merged, and a second click finds nothing to do.
            Assert.Contains("message: Chests tidied: 1 stacks merged", Run("click Tidy up;screen"));
            var stacks = _host.Chests.SelectMany(c => c.GetInventory().GetAllItems()).Select(i => i.m_stack).OrderBy(n => n);
            Assert.Equal(new[] { 40, 50 }, stacks);
            Assert.Contains("message: The chests are already tidy", Run("click Tidy up;screen"));
        }
    }
}
