/*
 * Tests that flood state travels over the routed RPC channel. A server world publishes its state
 * after a console command. The captured payload is replayed into a fresh client world, whose
 * state, water height, malformed-payload handling and message display are then checked. A second
 * test checks that a server keeps its own state when state is sent to it.
 */
using TheFloods.Example;
using Xunit;

namespace TheFloods.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Tides are off so the water sits exactly at sea level plus the set height, with no tide
        /// term in the height assertion.
        /// </summary>
        private const string NoTides = "[Tides]\nEnableTides = false\n";

        [Fact]
        public void AClientTakesTheServersStateAndShowsTheSameWater()
        {
            string payload = null;
            FloodState sent;
            using (ModWorld server = new ModWorld(NoTides))
            {
                // The handler overwrites payload on each call, so the last state the server sends
                // is the one replayed into the client.
                ZRoutedRpc.instance.Register<string>(FloodDirector.RpcState, (sender, state) => payload = state);
                server.Type("floods set 2.5");
                // The server's state is kept here before the world is disposed, so the client's
                // copy can be compared field by field afterwards.
                sent = server.State;
            }

            using (ModWorld client = new ModWorld(NoTides, server: false))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FloodDirector.RpcState, payload);
                // Two frames let the client apply the received state to its tiles before the
                // surface is read.
                client.World.Frames(2);
                Assert.Equal(sent.EventType, client.State.EventType);
                Assert.Equal(sent.Phase, client.State.Phase);
                Assert.Equal(sent.PeakMeters, client.State.PeakMeters);
                Assert.Equal(HostWorld.SeaLevel + 2.5f, client.World.WaterTiles[0].m_waterSurface.transform.position.y, 3);

                // This payload cannot be parsed, so the client logs it and keeps the Peak phase
                // from the earlier valid sync.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FloodDirector.RpcState, "garbage|1");
                Assert.Contains("The Floods: ignored malformed state sync.", client.Log);
                Assert.Equal(FloodPhase.Peak, client.State.Phase);

                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FloodDirector.RpcMessage, "A storm tide is building.");
                Assert.Contains("A storm tide is building.", client.Messages);
            }
        }

        [Fact]
        public void TheServerIgnoresIncomingState()
        {
            using (ModWorld server = new ModWorld())
            {
                server.Type("floods event drought peak");
                // A default FloodState is serialized and sent, but the server keeps the drought
                // peak it set itself.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FloodDirector.RpcState, new FloodState().Serialize());
                Assert.Equal(FloodEventType.Drought, server.State.EventType);
                Assert.Equal(FloodPhase.Peak, server.State.Phase);
            }
        }
    }
}
