/*
 * Checks the search bar above the terminal window. Typing filters the slots by item name or
 * category, and X clears the filter. Category tabs and subgroup chips narrow the list further, and
 * the labels follow the game's language. While the text field has focus, the game receives no key
 * presses. With the SeneaL UI mod loaded, the same bar is placed inside that mod's chest panel,
 * and the grid is moved down to make room.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class SearchTests : InWorld
    {
        /// <summary>
        /// Keeps only the prefab name, so the asserts ignore the stack sizes.
        /// </summary>
        private string[] Window() => WindowTests.Window(_host).Select(s => s.Split(' ')[0]).ToArray();

        /// <summary>The bar's rows as the host prints them.</summary>
        private string[] Bar() => _host.Run("screen").Split('\n').Where(l => l.StartsWith("  bar: ")).ToArray();

        [Fact]
        public void TypingFiltersByNameAndCategoryAndXClears()
        {
            Run("chest piece_chest_wood 3 0 Wood*5 FineWood*5 Stone*5 SwordIron;build 0 2;use;type wood");
            // Sorting Wood first makes the check pass whatever order the two matches come in.
            Assert.Equal(new[] { "Wood", "FineWood" }, Window().OrderByDescending(n => n == "Wood"));
            // The "materials" category matches Wood, FineWood and Stone, but not the sword.
            // Clearing the filter shows all four again.
            Run("click X;type materials");
            Assert.Equal(3, Window().Length);
            Run("click X");
            Assert.Equal(4, Window().Length);
            // With the field empty, the first bar row shows empty braces and then the placeholder
            // text.
            Assert.Contains("{}  Search item or category...", Bar()[0]);
        }

        [Fact]
        public void TabsAndChipsFilterByCategoryAndSubgroup()
        {
            Run("chest piece_chest_wood 3 0 Wood*5 SwordIron AxeBronze;build 0 2;use");
            // Without a rarity mod, the Magic tab does not appear.
            Assert.DoesNotContain("[Magic]", Bar()[1]);
            Run("click Weapons");
            Assert.Equal(new[] { "SwordIron", "AxeBronze" }, Window());
            Assert.Contains("[*Weapons*]", Bar()[1]);
            // The third bar row holds the chips, one for each weapon subgroup present, with All
            // selected.
            Assert.Equal("  bar: [*All*]  [Swords]  [Axes]", Bar()[2]);
            Run("click Swords");
            Assert.Equal(new[] { "SwordIron" }, Window());
            Assert.Equal("  bar: [All]  [*Swords*]  [Axes]", Bar()[2]);
            // One group alone, with nothing selected, shows no chips.
            Run("click Materials");
            Assert.Equal(new[] { "Wood" }, Window());
            // With no chips to show, the third row shows the chest summary.
            Assert.StartsWith("  bar: Chests: 1", Bar()[2]);
        }

        [Fact]
        public void RussianFollowsTheGame()
        {
            Run("lang Russian;chest piece_chest_wood 3 0 Wood*5;build 0 2");
            Assert.Contains("Открыть терминал (сундуков: 1, 20 м)", _host.Run("look"));
            Run("use");
            var bar = Bar();
            Assert.StartsWith("  bar: [*Все*]  [Материалы]  [Еда]  [Зелья]", bar[1]);
            // The summary line is translated too, with one chest, one kind of item and 9 free
            // slots.
            Assert.Contains("Сундуков: 1 · Видов: 1 · Свободно ячеек: 9", bar[2]);
        }

        [Fact]
        public void TheGameReadsNoKeysWhileTheFieldHasFocus()
        {
            Run("chest piece_chest_wood 3 0 Wood*5;build 0 2");
            // Typing gives the field focus, and then T reaches the game only after Escape. Focus
            // then returns for "c", and E stays blocked until Return. The final {abc} shows that
            // Escape removed the focus but kept the text.
            Assert.Contains("the game read T: yes", Run("use;press T"));
            Assert.Contains("the game read T: no", Run("type ab;press T"));
            Assert.Contains("the game read T: yes", Run("key Escape;press T"));
            Assert.Contains("the game read E: no", Run("type c;press E"));
            Assert.Contains("the game read E: yes", Run("key Return;press E"));
            Assert.Contains("{abc}", Bar()[0]);
        }

        [Fact]
        public void WithSeneaLUiTheBarIsMountedIntoTheChestPanel()
        {
            // Screens 0 to 3 come after opening, typing "sword", reopening, and clicking
            // Materials.
            var output = World.Process("chest piece_chest_wood 3 0 Wood*5 SwordIron Stone*2;build 0 2;use;screen;" +
                "type sword;press T;screen;key Escape;press T;close;use;screen;click Materials;screen", with: "seneal-ui");
            var screens = output.Split("> screen").Skip(1).ToArray();
            Assert.Contains("Terminal search placed inside the SeneaL UI chest panel", output);
            Assert.Contains("  bar: {} Search item or category...", screens[0]);
            Assert.Contains("(0, 0) Iron sword\n  grid", screens[1]);
            Assert.Contains("the game read T: no", output);
            Assert.Contains("the game read T: yes", output);
            Assert.Contains("  (0, 0) Wood 5\n  (1, 0) Stone 2\n  grid", screens[3]);
            Assert.Contains("[*Materials*]", screens[3]);
            Assert.Contains("  bar: [*All*]  [Wood]  [Stone & minerals]", screens[3]);
            // The grid moves down under the bar (further with a chip row), and back when the
            // window closes, so opening again moves it the same way.
            var grids = screens.Select(s => s.Split('\n').First(l => l.StartsWith("  grid at y "))).ToArray();
            Assert.NotEqual("  grid at y -40", grids[0]);
            Assert.Equal(grids[0], grids[2]);
            // Substring(12) removes the "  grid at y " prefix. A smaller y means the grid sits
            // lower, under the added chip row.
            Assert.True(float.Parse(grids[3].Substring(12)) < float.Parse(grids[2].Substring(12)));
        }
    }
}
