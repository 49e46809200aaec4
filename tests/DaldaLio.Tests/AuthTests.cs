using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    [Collection("stand-ins")]
    public class AuthTests
    {
        private readonly StandIns standIns;

        public AuthTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void CallsBeforeSignInReportNotAuthenticated()
        {
            DaldaLioHandler handler = new DaldaLioHandler();
            Assert.True(handler.Disconnect(), handler.GetLastError());

            Assert.Equal("!!ERROR!!", handler.GetFirstFolder("mail"));
            Assert.Contains("Code: -16001", handler.GetLastError());
        }
    }
}
