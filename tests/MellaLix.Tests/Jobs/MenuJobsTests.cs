using UnityEngine.SceneManagement;
using Xunit;

namespace MellaLix.Tests.Jobs
{
    public class MenuJobsTests
    {
        [Fact]
        public void M0_BootShowsTitleButtonsAndRecordBar()
        {
            GameSession.Start("-batchmode");
            string screen = GameSession.Screen();
            foreach (string s in new[] { "[PLAY]", "[SKINS]", "[SETTINGS]", "[QUIT]", "BEST WAVE 0" })
                Assert.Contains(s, screen);
        }

        [Fact]
        public void M2_PlayLoadsTheArena()
        {
            GameSession.StartArena();
            Assert.Equal("Arena_SummonersRift", SceneManager.GetActiveScene().name);
            Assert.Contains("WAVE 1", GameSession.Screen());
        }
    }
}
