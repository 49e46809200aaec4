/*
 * Drives the mail side of DaldaLioHandler against the shared StandIns server, where folders are
 * labels such as INBOX, DRAFT, SENT, STARRED and TRASH. Each test signs in a fresh handler,
 * creates its own messages through NewRecord, SetFieldValue and SaveRecord, and finds them again
 * by walking a label or by filtering on a field. The parameter passed to SaveRecord decides
 * whether a new message is sent or kept as a draft. The labelids field is how a saved message is
 * put under another label. Attachments and the one-call SendMail path are checked for round trips
 * and for their refusals.
 */
using System.IO.Compression;
using System.Text;
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    [Collection("stand-ins")]
    public class MailTests
    {
        /// <summary>
        /// A message sent to this address lands in INBOX, and its from field contains the address.
        /// </summary>
        private const string Me = "alice@example.com";
        private readonly StandIns standIns;

        public MailTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>Walks the current folder from its first record until the id turns up.</summary>
        private static bool WalkTo(DaldaLioHandler h, string id)
        {
            string r = h.GetFirstRecord();
            // Stops on the id, on END or on the error marker, so a missing id gives false instead
            // of looping.
            while (r != id && r != "END" && r != "!!ERROR!!")
                r = h.GetNextRecord();
            return r == id;
        }

        /// <summary>The body without line ends at its end: MIME ends a single-part text with one.</summary>
        private static string Body(DaldaLioHandler h) => h.GetFieldValue("body", "").Replace("\r\n", "\n").TrimEnd('\n');

        /// <summary>A new mail to bob with this subject, saved with optParam; returns its id.</summary>
        private static string NewMail(DaldaLioHandler h, string subject, string optParam, string from = "")
        {
            // GetFirstFolder starts the mail side so NewRecord has a folder; only an error is
            // checked, not which label comes first.
            Assert.NotEqual("!!ERROR!!", h.GetFirstFolder("mail"));
            Assert.True(h.NewRecord("mail"), h.GetLastError());
            Assert.True(h.SetFieldValue("to", "bob@example.com", ""), h.GetLastError());
            // from defaults to empty; the filter test passes a sender unique to the run so it can
            // filter on it.
            Assert.True(h.SetFieldValue("from", from, ""), h.GetLastError());
            Assert.True(h.SetFieldValue("subject", subject, ""), h.GetLastError());
            Assert.True(h.SetFieldValue("body", "Hello", ""), h.GetLastError());
            // With dontsend the message is kept as a draft, while an empty parameter sends it.
            string id = h.SaveRecord(optParam);
            Assert.NotEqual("!!ERROR!!", id);
            return id;
        }

        [Fact]
        public void MailSentToSelfIsReadBackFromInbox()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string subject = "Self " + Guid.NewGuid();
            // INBOX is the first label the walk gives.
            Assert.Equal("INBOX", h.GetFirstFolder("mail"));
            Assert.True(h.NewRecord("mail"), h.GetLastError());
            // Several recipients go in one to value separated by semicolons and are read back
            // joined by a comma and a space.
            h.SetFieldValue("to", Me + ";bob@example.com", "");
            h.SetFieldValue("cc", "carol@example.com", "");
            h.SetFieldValue("subject", subject, "");
            // The line break and the non-ASCII letters check that the body survives the MIME round
            // trip.
            h.SetFieldValue("body", "Hello\nGrüße aus Köln", "");
            string id = h.SaveRecord("");
            // After SaveRecord the current record already holds the sent body.
            Assert.Equal("Hello\nGrüße aus Köln", Body(h));

            // The walk's label gives its real counts.
            Assert.Equal("INBOX", h.GetFirstFolder("mail"));
            Assert.True(h.GetRecordCount() > 0);
            // The number of messages the walk reaches in INBOX must equal the label's
            // messagestotal property.
            Assert.Equal(h.GetRecordCount().ToString(), h.GetFolderProperty("messagestotal"));
            Assert.True(WalkTo(h, id), h.GetLastError());
            Assert.Contains(Me, h.GetFieldValue("from", ""));
            Assert.Equal(Me + ", bob@example.com", h.GetFieldValue("to", ""));
            Assert.Equal("carol@example.com", h.GetFieldValue("cc", ""));
            Assert.Equal(subject, h.GetFieldValue("subject", ""));
            Assert.Equal("Hello\nGrüße aus Köln", Body(h));
            // A message sent to oneself carries SENT and then INBOX, read as one label per line.
            Assert.Equal(new[] { "SENT", "INBOX" }, h.GetFieldValue("labelids", "").Split('\n'));
        }

        [Fact]
        public void DraftIsKeptUnderDraftAndCounted()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string subject = "Draft " + Guid.NewGuid();
            string id = NewMail(h, subject, "dontsend");
            // A message saved with dontsend is labelled DRAFT alone.
            Assert.Equal("DRAFT", h.GetFieldValue("labelids", ""));

            Assert.True(h.OpenFolder("DRAFT", "mail"), h.GetLastError());
            // The subject filter narrows the DRAFT walk to this one draft, so the count is 1.
            Assert.True(h.FilterByField("subject", subject, false));
            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(id, h.GetFirstRecord());
        }

        [Fact]
        public void FolderIsFilteredByFromSubjectDateAndLastModified()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string tag = Guid.NewGuid().ToString("N");
            // A minute before now, as local text, so both drafts are later than it.
            string before = DateTime.Now.AddMinutes(-1).ToString();
            string idA = NewMail(h, "Alpha " + tag, "dontsend", "a" + tag + "@example.com");
            string idB = NewMail(h, "Beta " + tag, "dontsend", "b" + tag + "@example.com");
            Assert.True(h.OpenFolder("DRAFT", "mail"), h.GetLastError());

            // Each sender is unique to this run, so filtering by from yields just one draft.
            Assert.True(h.FilterByField("from", "a" + tag + "@example.com", false));
            Assert.Equal(idA, h.GetFirstRecord());
            Assert.Equal("END", h.GetNextRecord());

            // With false the earlier from filter no longer applies: the subject alone now picks
            // the second draft.
            Assert.True(h.FilterByField("subject", "Beta " + tag, false));
            Assert.Equal(idB, h.GetFirstRecord());
            Assert.Equal("END", h.GetNextRecord());

            // The date is given as local text; a time a day ahead leaves the walk empty at once.
            Assert.True(h.FilterByField("after", before, true));
            Assert.Equal(idB, h.GetFirstRecord());
            Assert.True(h.FilterByField("after", DateTime.Now.AddDays(1).ToString(), true));
            Assert.Equal("END", h.GetFirstRecord());

            // WalkTo is used because the walk's order isn't pinned; both drafts changed after the
            // mark, and a mark a day ahead hides all of them.
            Assert.True(h.FilterByLastModified(before));
            Assert.True(WalkTo(h, idA));
            Assert.True(h.FilterByLastModified(DateTime.Now.AddDays(1).ToString()));
            Assert.Equal("END", h.GetFirstRecord());
        }

        [Fact]
        public void StoredMailIsLabelledAndFoundUnderNewLabel()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string name = "Project " + Guid.NewGuid();
            string id = NewMail(h, name, "");
            // On the mail side NewFolder makes a label and leaves it current, and a fresh label
            // holds no messages.
            Assert.True(h.NewFolder(name), h.GetLastError());
            string labelId = h.GetFolderProperty("id");
            Assert.Equal(name, h.GetFolderProperty("name"));
            Assert.Equal(0, h.GetRecordCount());

            Assert.True(h.OpenRecord(id, "mail"), h.GetLastError());
            // Setting labelids on an opened message and saving puts the message under the new
            // label; SaveRecord returns the same id and the subject is unchanged.
            Assert.True(h.SetFieldValue("labelids", labelId, ""));
            Assert.Equal(id, h.SaveRecord(""));
            Assert.Equal(name, h.GetFieldValue("subject", ""));

            Assert.True(h.OpenFolder(labelId, "mail"), h.GetLastError());
            // The label now counts exactly this one message.
            Assert.Equal("1", h.GetFolderProperty("messagestotal"));
            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(id, h.GetFirstRecord());
        }

        [Fact]
        public void MailReachedThroughGetAllRecordsIsSaved()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string subject = "All " + Guid.NewGuid();
            string id = NewMail(h, subject, "");
            // The filter is set before GetAllRecords, which then returns this message's id and
            // leaves it current for the edit.
            Assert.True(h.FilterByField("subject", subject, false));
            Assert.Equal(id, h.GetAllRecords("mail"));
            Assert.True(h.SetFieldValue("labelids", "STARRED", ""));
            Assert.Equal(id, h.SaveRecord(""));
            Assert.True(h.OpenFolder("STARRED", "mail"), h.GetLastError());
            Assert.True(WalkTo(h, id));
        }

        [Fact]
        public void MailIsNotDeletedButTrashedAndCleared()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string subject = "Trash " + Guid.NewGuid();
            string id = NewMail(h, subject, "");
            // Deleting a mail is refused outright; putting it under TRASH is how it is removed.
            Assert.False(h.DeleteRecord(id, true));
            Assert.Contains("Deletion of email records is unsupported.", h.GetLastError());

            Assert.True(h.OpenRecord(id, "mail"), h.GetLastError());
            Assert.True(h.SetFieldValue("labelids", "TRASH", ""));
            Assert.Equal(id, h.SaveRecord(""));
            Assert.True(h.OpenFolder("TRASH", "mail"), h.GetLastError());
            Assert.True(h.FilterByField("subject", subject, false));
            Assert.Equal(id, h.GetFirstRecord());

            // ClearDeletedRecords empties the trash, after which the message can no longer be
            // opened.
            Assert.True(h.ClearDeletedRecords(), h.GetLastError());
            Assert.False(h.OpenRecord(id, "mail"));
        }

        [Fact]
        public void AttachmentsAreSavedAndReadBack()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // Three kinds of attachment: raw bytes, gzip-compressed bytes that are read back
            // unpacked, and a file on disk; disposing the gzip stream before ToArray completes its
            // data.
            byte[] data = { 1, 2, 3, 250 };
            MemoryStream zipped = new MemoryStream();
            using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
                gzip.Write(Encoding.UTF8.GetBytes("zipped text"));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "file text");

            Assert.NotEqual("!!ERROR!!", h.GetFirstFolder("mail"));
            Assert.True(h.NewRecord("mail"));
            h.SetFieldValue("to", "bob@example.com", "");
            h.SetFieldValue("subject", "Files " + Guid.NewGuid(), "");
            Assert.True(h.AddAttachment(data, "data.bin", false), h.GetLastError());
            Assert.True(h.AddAttachment(zipped.ToArray(), "zipped.txt", true), h.GetLastError());
            Assert.True(h.AddAttachment(path, "file.txt"), h.GetLastError());
            // A path that doesn't exist is refused with code -400 and adds nothing, so the count
            // stays 3.
            Assert.False(h.AddAttachment("/no/such/file", "x.txt"));
            Assert.Contains("Code: -400", h.GetLastError());
            string id = h.SaveRecord("dontsend");
            // The count and names can be read on the saved draft and stay the same after reopening
            // it; indexes start at 0.
            Assert.Equal(3, h.GetAttachmentCount());
            Assert.Equal("file.txt", h.GetAttachmentName(2));

            Assert.True(h.OpenRecord(id, "mail"), h.GetLastError());
            Assert.Equal(3, h.GetAttachmentCount());
            Assert.Equal("file.txt", h.GetAttachmentName(2));
            Assert.NotEqual("", h.GetAttachmentCID(0));
            // An index past the last attachment gives the error marker.
            Assert.Equal("!!ERROR!!", h.GetAttachmentName(3));
            string fileName = "";
            // SaveAttachmentToContainer returns the bytes and sets fileName through ref.
            Assert.Equal(data, h.SaveAttachmentToContainer(0, ref fileName));
            Assert.Equal("data.bin", fileName);
            Assert.Equal("zipped text", Encoding.UTF8.GetString(h.SaveAttachmentToContainer(1, ref fileName)));
            string saved = Path.GetTempFileName();
            // SaveAttachmentToFile writes the attachment's content to the given path.
            Assert.True(h.SaveAttachmentToFile(saved, 2), h.GetLastError());
            Assert.Equal("file text", File.ReadAllText(saved));
        }

        [Fact]
        public void SendMailSendsWithCopiesAndAttachmentAndNeedsTo()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string subject = "SendMail " + Guid.NewGuid();
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "attached");
            // SendMail takes to, cc, bcc, subject, body, one attachment path and a body format,
            // and sends in one call.
            Assert.True(h.SendMail("bob@example.com", "carol@example.com", "dave@example.com", subject, "Grüße", path, "Plain Text"), h.GetLastError());

            Assert.True(h.OpenFolder("SENT", "mail"), h.GetLastError());
            Assert.True(h.FilterByField("subject", subject, false));
            Assert.NotEqual("END", h.GetFirstRecord());
            Assert.Equal("carol@example.com", h.GetFieldValue("cc", ""));
            Assert.Equal("dave@example.com", h.GetFieldValue("bcc", ""));
            Assert.Equal("Grüße", h.GetFieldValue("body", ""));
            Assert.Equal(1, h.GetAttachmentCount());
            // The attachment keeps the file's own name.
            Assert.Equal(Path.GetFileName(path), h.GetAttachmentName(0));

            // With no recipient the send fails; matching -4 followed by a carriage return keeps
            // the check from also accepting longer codes such as -400.
            Assert.False(h.SendMail("", "", "", subject, "", "", ""));
            Assert.Contains("Code: -4\r", h.GetLastError());
        }
    }
}
