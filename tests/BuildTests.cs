/*
 * Runs a host with seed 1 and no commands, then checks the startup log line and that the settings
 * file written by the mod holds these defaults.
 */
using Xunit;

namespace Tests
{
    public class BuildTests
    {
        [Fact]
        public void StartedHostInitialisesTheModAndWritesItsSettings()
        {
            var host = new HostRun();
            string output = host.Run(1);
            Assert.Contains("[PSYCHOPATH] v1.0.0 initialized.", output);
            string cfg = host.Cfg;
            Assert.Contains("[PSYCHOPATH]", cfg);
            Assert.Contains("QuestKillMode = true", cfg);
            Assert.Contains("CompanionMode = false", cfg);
            Assert.Contains("ReopenBottle = false", cfg);
            Assert.Contains("ZahirAudio = \"Full\"", cfg);
        }
    }
}
