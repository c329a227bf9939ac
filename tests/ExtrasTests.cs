/*
 * Checks how the terminal works alongside other mods. Items stashed into a closed terminal end up
 * in the chests, or on the ground when the chests are full. Items added by a mod name that mod in
 * their tooltip and can be found by searching for it. A settings mod lists the options in the
 * game's language, and a rarity mod drives the Magic tab. Several tests start a separate process
 * with one extra mod loaded, and then check its printed output.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class ExtrasTests : InWorld
    {
        [Fact]
        public void ItemsAnotherModPutsIntoAClosedTerminalMoveToTheChests()
        {
            // The stashed 30 Wood joins the second chest, which already holds 10, giving 40, and
            // the terminal's own inventory is left empty.
            Run("chest piece_chest_wood 3 0 Stone*5;chest piece_chest_wood -3 0 Wood*10;build 0 2;stash Wood*30;wait 1");
            Assert.Equal(new[] { "Wood 40" }, WindowTests.Items(_host.Chests[1].GetInventory()));
            Assert.Empty(_host.Terminals[0].GetInventory().GetAllItems());

            // Resin fills both chests, so the 4 Coal can only drop at the terminal's spot (0, 2).
            // It is then the only ItemDrop in the scene, at height 1.5.
            Run("add 1 Resin*450;add 2 Resin*450;stash Coal*4;wait 1");
            Assert.Contains("Coal 4 at (0, 2)", _host.Run("ground"));
            Assert.Equal(1.5f, UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single().transform.position.y);
        }

        [Fact]
        public void AModsItemNamesItsModInTheTooltipAndTheSearch()
        {
            // The mod line comes last, after a blank line. Vanilla items get no such line, and
            // setting UI.ModInTooltip to false removes it.
            Assert.EndsWith("\n\nMod: Forge Expansion", _host.Run("tooltip SteelIngot").TrimEnd());
            Assert.DoesNotContain("Mod:", _host.Run("tooltip Wood"));
            Assert.DoesNotContain("Mod:", Run("set UI.ModInTooltip false;tooltip SteelIngot"));

            // Searching for the mod's name finds only its ingot. Searching "valheim" finds Wood,
            // but neither the ingot nor the pie.
            Run("chest piece_chest_wood 3 0 Wood*5 SteelIngot*2 PumpkinPie;build 0 2;use;type forge expansion");
            Assert.Equal(new[] { "SteelIngot 2" }, WindowTests.Window(_host));
            Run("click X;type valheim");
            Assert.Equal(new[] { "Wood 5" }, WindowTests.Window(_host));
        }

        [Fact]
        public void SeneaLApiListsTheSettingsInTheGamesLanguage()
        {
            // No settings are registered in this process, so only the child process started with
            // seneal-api can fill the list.
            Assert.Empty(SeneaL.API.ModSettings.All);
            var output = World.Process("settings;lang Russian;settings", with: "seneal-api");
            // Only the output before the "> lang" command is read, so these are the seven English
            // lines. Each reads "name = value (description)".
            var english = output.Split("> lang")[0].Split('\n').Where(l => l.StartsWith("Chest terminal: ")).ToArray();
            Assert.Equal(7, english.Length);
            Assert.Equal("Chest terminal: Sorting = Category (Order of items in the terminal. Also switched with the button next to the search field.)", english[3]);
            Assert.Contains("Chest terminal: Chest radius = 20 (", english[0]);
            Assert.Contains("Chest terminal: Сортировка = Category (", output);
            Assert.Contains("Chest terminal: Радиус сундуков = 20 (", output);
        }

        [Theory]
        [InlineData("epicloot", "Epic Loot rarity found")]
        [InlineData("pov", "Path of Valheiman rarity found")]
        public void ARarityModDrivesTheMagicTabItsChipsAndTheSearch(string mod, string found)
        {
            // The @epic and @rare suffixes give items a rarity. Splitting on "> screen" and
            // skipping the first part leaves one piece of text for each screen command.
            var output = World.Process("chest piece_chest_wood 3 0 SwordIron@epic SwordIron KnifeFlint@rare Wood*5;build 0 2;use;" +
                "click Magic;screen;click Epic;screen;click All;type epic;screen", with: mod);
            var screens = output.Split("> screen").Skip(1).ToArray();
            Assert.Contains(found, output);
            // The Magic tab lists only the two items with a rarity, and its chip row offers one
            // chip for each rarity.
            Assert.Contains("  (0, 0) Iron sword (Epic)\n  (1, 0) Flint knife (Rare)\n  bar", screens[0]);
            Assert.Contains("[*Magic*]", screens[0]);
            Assert.Contains("  bar: [*All*]  [Rare]  [Epic]\n", screens[0]);
            Assert.Contains("  (0, 0) Iron sword (Epic)\n  bar", screens[1]);
            Assert.Contains("  bar: [All]  [Rare]  [*Epic*]\n", screens[1]);
            // Typing "epic" matches the rarity, so only the epic sword remains.
            Assert.Contains("  (0, 0) Iron sword (Epic)\n  bar: {epic}", screens[2]);
        }
    }
}
