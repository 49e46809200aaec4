/*
 * Checks the static converters of DaldaLioHandler with no server: RFC 3339 text round-trips a
 * local time, and the mail, calendar and task helpers turn a field name and value into query text.
 */
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    public class FilterTests
    {
        [Fact]
        public void PublicConvertersBuildTheFilterStrings()
        {
            DateTime when = new DateTime(2030, 5, 17, 14, 30, 0, DateTimeKind.Local);
            string rfc = DaldaLioHandler.ToRfc3339String(when);
            Assert.StartsWith("2030-05-17T14:30:00.000", rfc);
            Assert.Equal(when, DaldaLioHandler.FromRfc3339String(rfc));

            Assert.Equal("subject:", DaldaLioHandler.ToMailQFilterName("Subject"));
            Assert.Equal("timeMax=2030-05-17", DaldaLioHandler.ToCalFilterString("TimeMax", "2030-05-17"));
            // A name the calendar helper doesn't map falls back to a q= text search, and an
            // unknown task name gives an empty string.
            Assert.Equal("q=lunch", DaldaLioHandler.ToCalFilterString("anything", "lunch"));
            Assert.Equal("dueMin=" + rfc, DaldaLioHandler.ToTaskFilterString("dueMin", "2030-05-17 14:30"));
            Assert.Equal("", DaldaLioHandler.ToTaskFilterString("unknown", "x"));
        }
    }
}
