/*
 * Drives the console through ModWorld.Type, which returns only the chat lines a command added,
 * joined by newlines. It checks each command's reply in a host world, then in a client world.
 */
using Xunit;

namespace TheFloods.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void CommandsAnswerAndBadInputGetsItsUsage()
        {
            using (ModWorld mod = new ModWorld())
            {
                // StartsWith is used where a reply runs over several lines or ends in live values.
                // Equal pins replies that must match exactly, such as each bad-argument usage
                // message.
                Assert.StartsWith("The Floods: floods status | floods schedule", mod.Type("floods help"));
                Assert.StartsWith("event=None phase=Dormant day=10", mod.Type("floods status"));
                Assert.StartsWith("scheduler quiet=", mod.Type("floods schedule"));
                Assert.StartsWith("Strong Winds: strongwinds start", mod.Type("strongwinds help"));
                Assert.StartsWith("Strong Winds: intensity=0.00 treefalls=0/12", mod.Type("strongwinds status"));
                Assert.Equal("The Floods: use a dryness value such as 0.75", mod.Type("floods dryness abc"));
                Assert.Equal("The Floods: use a number such as 2.5", mod.Type("floods set x"));
                Assert.StartsWith("The Floods: choose stormtide, flashsurge", mod.Type("floods event volcano"));
                Assert.Equal("Unknown command: hello", mod.Type("hello"));
            }
        }

        [Fact]
        public void AClientIsToldToUseTheHost()
        {
            // With server false, both the floods and strongwinds command families refuse to act
            // and point the player to the host.
            using (ModWorld mod = new ModWorld(server: false))
            {
                Assert.Equal("The Floods: commands must be run by the world host/server.", mod.Type("floods status"));
                Assert.Equal("The Floods: commands must be run by the world host/server.", mod.Type("strongwinds start"));
            }
        }
    }
}
