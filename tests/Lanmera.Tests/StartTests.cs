/*
 * Starts a dedicated-server player on a free loopback port and waits for its listening line and
 * its line saying the ocean bootstrap was suppressed. It then asks for one object's position
 * through the process's command input and expects the process to quit cleanly.
 */
using Xunit;

namespace Lanmera.Tests
{
    public class StartTests
    {
        [Fact]
        public void Player_RunsTheGameHooksAndFrames_ThenQuits()
        {
            // The using declaration disposes the run when the test ends, even when an assertion
            // throws first.
            using var run = new PlayerRun("--server --join-code 1234 --allow-insecure-localhost --listen-address 127.0.0.1 --port " + PlayerRun.FreePort());
            // SubsystemRegistration and AfterSceneLoad hooks of MultiplayerBootstrap and OceanBootstrap, then
            // MultiplayerBootstrap.Start on the first frame.
            Assert.True(run.WaitFor("dedicated server listening"), run.Output);
            Assert.Contains("[visuals] dedicated server process; ocean bootstrap suppressed.", run.Output);
            run.Send("where Multiplayer Bootstrap");
            Assert.True(run.WaitFor("Multiplayer Bootstrap position (0.00, 0.00, 0.00)"), run.Output);
            Assert.True(run.Quit(), run.Output);
        }
    }
}
