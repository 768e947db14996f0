using Xunit;

namespace mapUpdate.Tests
{
    public class StartTests
    {
        [Fact]
        public void GeneralStartRelaunchesPrivilegedAndOpensMainScreen()
        {
            using (var s = new AppSession())
            {
                s.Start();
                string screen = s.Expect(") 007 ===");
                Assert.Contains("lblSDInsertMsg: Please insert the map SD card.", screen);
                Assert.Contains("menu Language/English [on]", screen);
                Assert.True(screen.Contains("menu Restore/Restore/No data [disabled]"), screen);
                s.Send("btnEndClick:");
                Assert.Equal(0, s.WaitExit());
            }
        }
    }
}
