/*
 * Exercises the Drive side of DaldaLioHandler against the shared StandIns server. Each test signs
 * in a fresh handler and builds its own folders and files through OpenFolder, NewFolder,
 * NewRecord, SetFieldValue and SaveRecord. It then walks folders and records and checks fields,
 * counts and deletes. The handler keeps a current folder and a current record between calls, so
 * order matters: a folder is opened or made before records are added, and GetNextFolder or
 * GetNextRecord continue the walk that the matching GetFirst call began. The store outlives each
 * test, so names carry a Guid and assertions look for the test's own ids rather than exact totals.
 */
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    /// <summary>
    /// Joins the xUnit collection whose single StandIns fixture is shared by every class in it;
    /// test parallelization is turned off for the assembly, so these tests run one at a time.
    /// </summary>
    [Collection("stand-ins")]
    public class DriveTests
    {
        private readonly StandIns standIns;

        /// <summary>
        /// xUnit passes in the collection's one StandIns instance here.
        /// </summary>
        public DriveTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        // Opens root, makes a new folder there and saves the named files into it; returns the folder's id.
        private static string FolderWithFiles(DaldaLioHandler h, string folderName, params string[] fileNames)
        {
            // Opening root first makes NewFolder create the folder at the top of the Drive, and
            // NewFolder leaves the new folder current, which is why its id can be read next.
            Assert.True(h.OpenFolder("root", "drive"), h.GetLastError());
            Assert.True(h.NewFolder(folderName), h.GetLastError());
            string folderId = h.GetFolderProperty("id");
            foreach (string name in fileNames)
            {
                // Each file is a new record in the current folder; SaveRecord returns its id or
                // the !!ERROR!! marker, so only failure is checked here.
                Assert.True(h.NewRecord("drive"), h.GetLastError());
                Assert.True(h.SetFieldValue("name", name, ""), h.GetLastError());
                Assert.True(h.SetFieldValue("description", "about " + name, ""), h.GetLastError());
                Assert.NotEqual("!!ERROR!!", h.SaveRecord(""));
            }
            // The last saved file stays the current record, which a caller can use to read that
            // file's id.
            return folderId;
        }

        [Fact]
        public void WalkOfAnEmptyDriveEndsAndThenFindsANewFolder()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // Empties the Drive that other tests have filled.
            for (string id = h.GetFirstFolder("drive"); id != "END"; id = h.GetFirstFolder("drive"))
                Assert.True(h.DeleteRecord(id, true), h.GetLastError());
            // Once the Drive is empty, the next call of the walk also gives END.
            Assert.Equal("END", h.GetNextFolder());

            Assert.True(h.OpenFolder("root", "drive"), h.GetLastError());
            Assert.True(h.NewFolder("First " + Guid.NewGuid()), h.GetLastError());
            // A folder made after emptying is the first, and only, one the walk returns.
            Assert.Equal(h.GetFolderProperty("id"), h.GetFirstFolder("drive"));
        }

        [Fact]
        public void FilesSavedInANewFolderAreWalkedCountedAndRead()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string reports = "Reports " + Guid.NewGuid();
            // The fresh folder stays current for the checks below, so the count and walk cover
            // only its two files.
            string folderId = FolderWithFiles(h, reports, "a.txt", "b.txt");

            Assert.Equal(reports, h.GetFolderProperty("name"));
            Assert.Equal(2, h.GetRecordCount());
            Assert.NotEqual("END", h.GetFirstRecord());
            Assert.Equal("a.txt", h.GetFieldValue("name", ""));
            Assert.Equal("about a.txt", h.GetFieldValue("description", ""));
            // No mime type was set, so the saved file reports the generic binary type.
            Assert.Equal("application/octet-stream", h.GetFieldValue("mimetype", ""));
            // modifiedtime comes back as date text that DateTime.Parse reads; a window of one
            // minute either side allows for delays.
            Assert.InRange(DateTime.Parse(h.GetFieldValue("modifiedtime", "")), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.NotEqual("END", h.GetNextRecord());
            // title reads the same value that was saved as name.
            Assert.Equal("b.txt", h.GetFieldValue("title", ""));
            Assert.Equal("END", h.GetNextRecord());

            // A subfolder is not one of the folder's records.
            Assert.True(h.NewFolder("Sub"), h.GetLastError());
            // NewFolder made Sub current, so the parent is reopened by the id the helper returned
            // before counting again.
            Assert.True(h.OpenFolder(folderId, "drive"), h.GetLastError());
            Assert.Equal(2, h.GetRecordCount());
        }

        [Fact]
        public void FoldersAreWalkedAndAnOpenedFileIsRenamedInPlace()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // The first folder gets no files; the second keeps old.txt, whose id is read while it
            // is still the current record.
            string first = FolderWithFiles(h, "Reports " + Guid.NewGuid());
            string second = FolderWithFiles(h, "Second " + Guid.NewGuid(), "old.txt");
            string fileId = h.GetFieldValue("id", "");
            string trashed = FolderWithFiles(h, "Trashed " + Guid.NewGuid());
            // With false the folder goes to the trash, and the walk below must no longer reach it.
            Assert.True(h.DeleteRecord(trashed, false), h.GetLastError());

            List<string> walked = new List<string>();
            // Contains is used because folders from other tests share the store.
            for (string id = h.GetFirstFolder("drive"); id != "END"; id = h.GetNextFolder())
            {
                Assert.NotEqual("!!ERROR!!", id);
                walked.Add(id);
            }
            Assert.Contains(first, walked);
            Assert.Contains(second, walked);
            Assert.DoesNotContain(trashed, walked);

            Assert.True(h.OpenFolder(second, "drive"), h.GetLastError());
            // The file is opened inside its own folder so that the save below updates it instead
            // of making a new one.
            Assert.True(h.OpenRecord(fileId, "drive"), h.GetLastError());
            Assert.True(h.SetFieldValue("name", "new.txt", ""), h.GetLastError());
            // Saving an opened record returns the same id: the file is renamed in place, and the
            // description set at creation survives.
            Assert.Equal(fileId, h.SaveRecord(""));
            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(fileId, h.GetFirstRecord());
            Assert.Equal("new.txt", h.GetFieldValue("name", ""));
            Assert.Equal("about old.txt", h.GetFieldValue("description", ""));
        }

        [Fact]
        public void DeleteTrashesOrDeletesForGood()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // The two ids are taken in the order the files were saved.
            FolderWithFiles(h, "Deletes " + Guid.NewGuid(), "trash.txt", "gone.txt");
            string trashId = h.GetFirstRecord();
            string goneId = h.GetNextRecord();

            // With false the first file is trashed and leaves the folder's count and walk.
            Assert.True(h.DeleteRecord(trashId, false), h.GetLastError());
            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(goneId, h.GetFirstRecord());
            // A trashed file is no longer recognised as a record.
            Assert.False(h.DeleteRecord(trashId, false));
            // The refusal carries the same code that an unknown folder id gets below.
            Assert.Contains("Code: -16003", h.GetLastError());

            // With true the second file is deleted for good, so the folder walks to END at once.
            Assert.True(h.DeleteRecord(goneId, true), h.GetLastError());
            Assert.Equal("END", h.GetFirstRecord());
            // A file deleted for good can't be opened again, while the trashed one still opens and
            // reports trashed as true.
            Assert.False(h.OpenRecord(goneId, "drive"));
            Assert.True(h.OpenRecord(trashId, "drive"), h.GetLastError());
            Assert.Equal("true", h.GetFieldValue("trashed", ""));
        }

        [Fact]
        public void UnknownFoldersAndFieldsAreRefused()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // An unknown folder id is refused with the same code a trashed file gets.
            Assert.False(h.OpenFolder("no-such-" + Guid.NewGuid(), "drive"));
            Assert.Contains("Code: -16003", h.GetLastError());

            FolderWithFiles(h, "Fields " + Guid.NewGuid(), "f.txt");
            // The helper left f.txt as the current record; its id can't be set, and an unknown
            // field name is refused both for writing and for reading, where reading gives the
            // !!ERROR!! marker.
            Assert.False(h.SetFieldValue("id", "x", ""));
            Assert.Contains("Code: -16017", h.GetLastError());
            Assert.False(h.SetFieldValue("colour", "red", ""));
            Assert.Contains("Code: -16013", h.GetLastError());
            Assert.Equal("!!ERROR!!", h.GetFieldValue("colour", ""));
            Assert.Contains("Code: -16013", h.GetLastError());
        }
    }
}
