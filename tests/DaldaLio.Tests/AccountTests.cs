using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    [Collection("stand-ins")]
    public class AccountTests
    {
        private readonly StandIns standIns;

        public AccountTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void AccountsComeFromTheUsersFileAndOpenById()
        {
            // Walks the three accounts in order, then checks that OpenAccount moves the cursor:
            // after opening the second, GetNextAccount gives the third.
            DaldaLioHandler handler = standIns.SignedIn();
            Assert.Equal("104213370000000000001", handler.GetFirstAccount());
            Assert.Equal("104213370000000000002", handler.GetNextAccount());
            Assert.Equal("104213370000000000003", handler.GetNextAccount());
            Assert.Equal("END", handler.GetNextAccount());

            Assert.True(handler.OpenAccount("104213370000000000002"), handler.GetLastError());
            Assert.Equal("104213370000000000003", handler.GetNextAccount());
            Assert.False(handler.OpenAccount("no-such-account"));
            Assert.Contains("Code: -16003", handler.GetLastError());

            // The list is loaded by OpenAccount when GetFirstAccount has not run.
            DaldaLioHandler fresh = standIns.SignedIn();
            // Opening the last account leaves nothing after it, so the first GetNextAccount
            // already gives END.
            Assert.True(fresh.OpenAccount("104213370000000000003"), fresh.GetLastError());
            Assert.Equal("END", fresh.GetNextAccount());
        }

        [Fact]
        public void UsersFileWithNoUsersIsAnError()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            string old = Environment.GetEnvironmentVariable("STUB_DIRECTORY_USERS");
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{ \"users\": [] }");
            Environment.SetEnvironmentVariable("STUB_DIRECTORY_USERS", path);
            try
            {
                // The handler was made before the variable changed, so this shows the users file
                // is read when the list is first needed.
                Assert.Equal("!!ERROR!!", handler.GetFirstAccount());
                Assert.Contains("GetFirstAccount", handler.GetLastError());
                // OpenAccount loads the same list, so it fails with the GetFirstAccount error too.
                Assert.False(handler.OpenAccount("104213370000000000001"));
                Assert.Contains("GetFirstAccount", handler.GetLastError());
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_DIRECTORY_USERS", old);
                File.Delete(path);
            }
        }

        [Fact]
        public void AccountsOfEveryPageAreListed()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            string old = Environment.GetEnvironmentVariable("STUB_DIRECTORY_USERS");
            string path = Path.GetTempFileName();
            // Writes 101 users sharing one address, so only the ids tell them apart; opening u101
            // shows the last entry is reached, which by the test's name lies past the first page.
            File.WriteAllText(path, "{ \"users\": [" + String.Join(",", Enumerable.Range(1, 101).Select(i => "{ \"id\": \"u" + i + "\", \"primaryEmail\": \"alice@example.com\" }")) + "] }");
            Environment.SetEnvironmentVariable("STUB_DIRECTORY_USERS", path);
            try
            {
                Assert.Equal("u1", handler.GetFirstAccount());
                Assert.True(handler.OpenAccount("u101"), handler.GetLastError());
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_DIRECTORY_USERS", old);
                File.Delete(path);
            }
        }

        [Fact]
        public void SetLoggerWritesLinesUntilSwitchedOff()
        {
            // On Linux the backslashes are part of one file name, relative to the working
            // directory when there is no Desktop folder.
            string log = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\GARNOVIO\\GMANIPULATOR\\LogFile_DaldaLio.txt";
            // Only text past the file's old length is checked, so lines left by earlier runs don't
            // count.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            DaldaLioHandler handler = new DaldaLioHandler();
            handler.SetLogger(true);
            // Logging is switched on before LoadSession, and the text asserted below includes both
            // Authenticator and Task lines.
            Assert.True(handler.LoadSession(standIns.MacSession()), handler.GetLastError());
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("mail"));
            Assert.True(handler.NewRecord("mail"), handler.GetLastError());
            Assert.True(handler.AddAttachment(new byte[] { 1, 2 }, "a.bin", false), handler.GetLastError());
            handler.SetLogger(false);

            string written = ReadFrom(log, start);
            Assert.Contains("Starting Authenticator logging", written);
            Assert.Contains("Entered AddAttachment", written);
            Assert.Contains("Stopping Authenticator logging", written);
            Assert.Contains("Stopping Task logging", written);

            // With logging off, one more AddAttachment must leave the file at the same length.
            long end = new FileInfo(log).Length;
            Assert.True(handler.AddAttachment(new byte[] { 3 }, "b.bin", false), handler.GetLastError());
            Assert.Equal(end, new FileInfo(log).Length);
        }

        [Fact]
        public void SavingARecordTwiceKeepsOneCopy()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            string summary = "Twice " + Guid.NewGuid();
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("calendar"));
            Assert.True(handler.NewRecord("event"));
            handler.SetFieldValue("summary", summary, "");
            handler.SetFieldValue("start", "2026-01-02 10:00", "");
            handler.SetFieldValue("end", "2026-01-02 11:00", "");
            // A second SaveRecord of the same record must return the same id and replace the
            // event, so the old summary is gone and the new one appears once.
            string id = handler.SaveRecord("");
            Assert.NotEqual("!!ERROR!!", id);
            handler.SetFieldValue("summary", summary + " changed", "");
            Assert.Equal(id, handler.SaveRecord(""));
            Assert.Equal(0, Count(handler, "summary", summary));
            Assert.Equal(1, Count(handler, "summary", summary + " changed"));

            string subject = "Draft " + Guid.NewGuid();
            Assert.True(handler.OpenFolder("DRAFT", "mail"), handler.GetLastError());
            Assert.True(handler.NewRecord("mail"));
            handler.SetFieldValue("to", "bob@example.com", "");
            handler.SetFieldValue("subject", subject, "");
            // Saving the draft twice with dontsend must also leave one message with that subject
            // in the DRAFT folder.
            Assert.NotEqual("!!ERROR!!", handler.SaveRecord("dontsend"));
            Assert.NotEqual("!!ERROR!!", handler.SaveRecord("dontsend"));
            Assert.Equal(1, Count(handler, "subject", subject));
        }

        /// <summary>
        /// Counts records of the open folder whose field equals value, walking GetFirstRecord and
        /// GetNextRecord until END and failing the test on any error.
        /// </summary>
        private static int Count(DaldaLioHandler handler, string field, string value)
        {
            int count = 0;
            for (string id = handler.GetFirstRecord(); id != "END"; id = handler.GetNextRecord())
            {
                Assert.NotEqual("!!ERROR!!", id);
                if (handler.GetFieldValue(field, "") == value)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the log can be read even if the logger still holds it
        /// open, then returns the text from offset to the end.
        /// </summary>
        private static string ReadFrom(string path, long offset)
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(offset, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
