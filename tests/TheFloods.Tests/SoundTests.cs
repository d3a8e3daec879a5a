/*
 * Checks the storm's three looping audio sources, found by their object name, and how their
 * volumes follow storm strength. It also checks how they change when the player stands in a sealed
 * shelter.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheFloods.Tests
{
    public class SoundTests
    {
        private static AudioSource[] Loops() => Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.gameObject.name == "TheBrokenCycle_StormAudio").ToArray();

        /// <summary>
        /// Single throws unless exactly one loop has that clip, so a missing or duplicated loop
        /// fails the test.
        /// </summary>
        private static float Volume(string clip) => Loops().Single(s => s.clip != null && s.clip.name == clip).volume;

        [Fact]
        public void StormLoopsFadeInWithTheStormAndOutAfterIt()
        {
            using (ModWorld mod = new ModWorld())
            {
                // In the open at great flood peak, all three loops play. The loudwind and
                // windthroughtrees loops are audible, and stormoutside is silent.
                mod.Type("floods event greatflood peak");
                mod.World.Wait(10f);
                Assert.Equal(3, Loops().Count(s => s.isPlaying));
                Assert.True(Volume("loudwind") > 0.5f);
                Assert.True(Volume("windthroughtrees") > 0f);
                Assert.Equal(0f, Volume("stormoutside"));

                // After stop, ten seconds bring every loop down to volume 0.
                mod.Type("floods stop");
                mod.World.Wait(10f);
                Assert.All(Loops(), s => Assert.Equal(0f, s.volume));
            }
        }

        [Fact]
        public void InASealedShelterOnlyTheIndoorLoopPlaysUntilTheDoorOpens()
        {
            using (ModWorld mod = new ModWorld())
            {
                Vector3 at = mod.World.LocalPlayer.transform.position;
                // A 6×6 m box of piece-layer parts around the player: the roof 3 m up, walls at x
                // ±3 and z +3, and the door at z −3.
                Build("wood_roof", at + new Vector3(0f, 3f, 0f), new Vector3(6f, 0.2f, 6f));
                Build("wood_wall", at + new Vector3(3f, 1.5f, 0f), new Vector3(0.2f, 3f, 6f));
                Build("wood_wall", at + new Vector3(-3f, 1.5f, 0f), new Vector3(0.2f, 3f, 6f));
                Build("wood_wall", at + new Vector3(0f, 1.5f, 3f), new Vector3(6f, 3f, 0.2f));
                GameObject door = Build("wood_door", at + new Vector3(0f, 1.5f, -3f), new Vector3(2f, 3f, 0.2f));
                door.AddComponent<Door>();
                door.AddComponent<ZNetView>();

                mod.Type("floods event greatflood peak");
                mod.World.Wait(10f);
                // Sealed in, only stormoutside is heard.
                Assert.True(Volume("stormoutside") > 0.5f);
                Assert.Equal(0f, Volume("loudwind"));
                Assert.Equal(0f, Volume("windthroughtrees"));

                // With the door open the shelter is no longer sealed.
                door.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, 1);
                mod.World.Wait(10f);
                Assert.Equal(0f, Volume("stormoutside"));
                Assert.True(Volume("loudwind") > 0.5f);
            }
        }

        /// <summary>
        /// Builds one part on the piece layer, with a box collider of the given size and a Piece
        /// component.
        /// </summary>
        private static GameObject Build(string name, Vector3 at, Vector3 size)
        {
            GameObject piece = new GameObject(name);
            piece.layer = LayerMask.NameToLayer("piece");
            piece.transform.position = at;
            piece.AddComponent<BoxCollider>().size = size;
            piece.AddComponent<Piece>();
            return piece;
        }
    }
}
