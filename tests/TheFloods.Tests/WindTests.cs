/*
 * Tests the strong winds event. Start and peak commands return fixed replies and post fixed player
 * messages. A peak gale fells trees over waited time until its caps stop it, and a nearby
 * workbench blocks the test treefall. A felled tree shows up as a null entry in the world's tree
 * list.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class WindTests
    {
        [Fact]
        public void AGaleFellsTreesWithinTheCaps()
        {
            // A treefall chance of 1 makes every eligible attempt fell a tree, which makes the
            // counts deterministic.
            using (ModWorld mod = new ModWorld("[Strong Winds]\nTreefall chance = 1\n"))
            {
                Assert.Equal("Strong Winds: event started.", mod.Type("strongwinds start"));
                Assert.Equal("Something moves through the trees.", mod.Messages.Last());
                Assert.Equal("Strong Winds: event forced to peak.", mod.Type("strongwinds peak"));
                Assert.Equal("The gale is tearing through the forest.", mod.Messages.Last());

                // Two 64 m zones of trees with a 120 s cooldown each, and three falls per player.
                mod.World.Wait(100f);
                // At 100 s, each zone has felled one tree and is still cooling down.
                Assert.Equal(2, mod.World.Trees.Count(t => t == null));
                mod.World.Wait(150f);
                // At 250 s, both cooldowns have expired and would allow four falls, but the
                // per-player limit of three stops the count at 3.
                Assert.Equal(3, mod.World.Trees.Count(t => t == null));
                Assert.StartsWith("Strong Winds: intensity=1.00 treefalls=3/12", mod.Type("strongwinds status"));

                Assert.Equal("Strong Winds: event stopped.", mod.Type("strongwinds stop"));
                // Stopping the winds leaves the flood phase Dormant.
                Assert.Equal(FloodPhase.Dormant, mod.State.Phase);
            }
        }

        [Fact]
        public void TreesNearABaseAreSpared()
        {
            using (ModWorld mod = new ModWorld())
            {
                // A GameObject named piece_workbench, with a collider, is placed at (46, 36, 0)
                // near the trees.
                GameObject workbench = new GameObject("piece_workbench");
                workbench.transform.position = new Vector3(46f, 36f, 0f);
                workbench.AddComponent<BoxCollider>();
                // While the workbench exists, no tree passes the safety checks and none are
                // felled.
                Assert.Equal("Strong Winds: no valid nearby tree passed safety checks.", mod.Type("strongwinds testtree"));
                Assert.DoesNotContain(mod.World.Trees, t => t == null);

                Object.Destroy(workbench);
                // Once the workbench is destroyed, the test treefall fells exactly one tree.
                Assert.Equal("Strong Winds: test treefall triggered using native tree damage.", mod.Type("strongwinds testtree"));
                Assert.Single(mod.World.Trees, t => t == null);
            }
        }
    }
}
