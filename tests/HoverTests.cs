/*
 * Checks what the terminal shows when looked at or placed as a ghost. This includes the hover text
 * with the chest count and radius, and the range circle held in the child "terminal_area". It also
 * covers highlighting the chests in range, the settings that shrink the radius or turn the
 * displays off, and how long the chest count is kept before being counted again.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class HoverTests : InWorld
    {
        /// <summary>
        /// With the terminal at the origin, the chests lie 5, 15, 15 and 30 m away, so the default
        /// 20 m radius reaches the first three.
        /// </summary>
        private void ThreeNearAndOneFar() =>
            Run("chest piece_chest_wood 5 0;chest piece_chest_wood -15 0;chest piece_chest_wood 0 15;chest piece_chest_wood 0 30;build 0 0");

        /// <summary>
        /// The circle counts as shown only while the terminal_area child is active.
        /// </summary>
        private bool CircleOn(UnityEngine.GameObject piece) => piece.transform.Find("terminal_area").gameObject.activeSelf;

        [Fact]
        public void LookingShowsTheCountTheCircleAndTheChestsInRange()
        {
            ThreeNearAndOneFar();
            var look = _host.Run("look");
            Assert.Contains("Chest terminal\n[E] Open terminal (3 chests, 20 m)", look);
            Assert.Contains("circle: on, radius 20 (", look);
            Assert.Contains("highlighted chests: 1, 2, 3\n", look);
            // A second of frames has passed since: the circle went off 0.3 s after the look.
            Assert.False(CircleOn(_host.Terminals[0].gameObject));
        }

        [Fact]
        public void TheGhostShowsItsCircleAndTheChestsAroundIt()
        {
            // A ghost at (0, 20) is 10, 10 and 25 m from these chests, so it reaches chests 1 and
            // 2. At (0, 35) the distances are 25, 5 and 10, so it reaches chests 2 and 3.
            Run("chest piece_chest_wood 0 10;chest piece_chest_wood 0 30;chest piece_chest_wood 0 45");
            var ghost = _host.Run("ghost 0 20");
            Assert.Contains("ghost: on, radius 20", ghost);
            Assert.Contains("highlighted chests: 1, 2\n", ghost);
            Assert.Contains("highlighted chests: 2, 3\n", _host.Run("ghost 0 35"));
            var area = _host.Player.m_placementGhost.transform.Find("terminal_area").gameObject;
            Assert.Contains("ghost: none", _host.Run("ghost off"));
            // Unity's bool conversion is false for a destroyed object, so this shows that removing
            // the ghost also destroyed its circle.
            Assert.False(area);
        }

        [Fact]
        public void TheRadiusAndTheTwoDisplaySettingsAreFollowed()
        {
            ThreeNearAndOneFar();
            // At 10 m, only the chest 5 m away is still in range.
            var look = Run("set General.Radius 10;look");
            Assert.Contains("Open terminal (1 chests, 10 m)", look);
            Assert.Contains("circle: on, radius 10", look);
            Assert.Contains("highlighted chests: 1\n", look);

            // The two display settings only affect the circle and the highlights. The hover count
            // still reports one chest.
            look = Run("set UI.HighlightChests false;look");
            Assert.Contains("circle: on", look);
            Assert.Contains("highlighted chests: none", look);
            look = Run("set UI.ShowRadius false;look");
            Assert.Contains("circle: off", look);
            Assert.Contains("Open terminal (1 chests, 10 m)", look);
        }

        [Fact]
        public void TheChestCountIsReusedForASecond()
        {
            ThreeNearAndOneFar();
            var terminal = _host.Terminals[0];
            Assert.Contains("(3 chests", terminal.GetHoverText());
            // Right after the chest is destroyed, the hover text still shows the kept count of 3.
            // Only after 1.2 s of frames is it counted again as 2.
            UnityEngine.Object.DestroyImmediate(_host.Chests[0].gameObject);
            Assert.Contains("(3 chests", terminal.GetHoverText());
            _host.Frames(1.2f);
            Assert.Contains("(2 chests", terminal.GetHoverText());
        }
    }
}
