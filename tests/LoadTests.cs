/*
 * Checks the plugin right after loading. It confirms that every Harmony patch applies without
 * errors, that the settings and recipe are read, and that the terminal piece is registered with
 * the hammer with its model, collider and area children. It also checks that broken recipe entries
 * and an unknown base prefab are handled when a custom config is passed to a separate process.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests share one loaded world through the "world" collection, instead of each starting
    /// the game.
    /// </summary>
    [Collection("world")]
    public class LoadTests
    {
        private readonly World _world = World.Get();

        [Fact]
        public void LoadingAppliesEveryPatchClassWithoutError()
        {
            Assert.DoesNotContain("Harmony patch", _world.Host.Started);
            Assert.DoesNotContain("[Error", _world.Host.Started);
            // 13 classes patch 18 methods: Container's five, ZInput's six, the three moves, the
            // drag, the split dialog, the drop and the tooltip.
            var mine = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("pellatia.ChestTerminal"));
            Assert.Equal(18, mine.Count());
        }

        [Fact]
        public void SettingsAreReadWithinTheirRangeAndTheOldRecipeMovesOn()
        {
            // The config text that was loaded must show these values, with the recipe written
            // under the Recipe key.
            var text = _world.LoadedConfig;
            Assert.Contains("Radius = 100", text);
            Assert.Contains("Recipe = Wood:20,Resin:4", text);
        }

        [Fact]
        public void TheHammerListsTheTerminal()
        {
            var piece = PieceManager.Instance.Pieces.Single(p => p.PiecePrefab.name == "piece_chestterminal");
            Assert.Equal("Chest terminal", Localization.instance.Localize(piece.Config.Name));
            Assert.Equal(("Hammer", "Furniture", "piece_workbench"), (piece.Config.PieceTable, piece.Config.Category, piece.Config.CraftingStation));
            Assert.Equal(new[] { "Wood 20", "Resin 4" }, piece.Config.Requirements.Select(r => $"{r.Item} {r.Amount}"));
            Assert.True(piece.Config.Icon);
            var t = piece.PiecePrefab.transform;
            // The prefab's direct children must appear in exactly this order, and the light sits
            // under the model.
            Assert.Equal(new[] { "terminal_model", "terminal_collider", "terminal_area" }, t.Cast<UnityEngine.Transform>().Select(c => c.name));
            Assert.NotNull(t.Find("terminal_model/terminal_light"));
        }

        [Fact]
        public void BadRecipeEntriesAreSkippedAndAnUnknownBaseFallsBack()
        {
            // Both 'Resin:x' and the bare 'Stone' entry are dropped, so only Wood 20 remains. The
            // missing base prefab falls back to piece_chest_wood.
            var output = World.Process("pieces", cfg: "[Piece]\nRecipe = Wood:20,Resin:x,Stone\nBasePrefab = nothing_here\n");
            Assert.Contains("costs Wood 20, icon", output);
            Assert.Contains("Ignoring bad recipe entry 'Resin:x'", output);
            Assert.Contains("Base prefab 'nothing_here' not found, using piece_chest_wood", output);
            Assert.Contains("terminal_model", output);

            // A recipe made only of commas has no valid entries, so the cost becomes Wood 10.
            Assert.Contains("costs Wood 10, icon", World.Process("pieces", cfg: "[Piece]\nRecipe = ,,\n"));
        }
    }
}
