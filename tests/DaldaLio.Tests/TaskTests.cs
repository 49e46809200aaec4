/*
 * Exercises the task side of DaldaLioHandler against the shared StandIns server, where folders are
 * task lists and records are tasks. Tests make lists with NewFolder, save tasks with NewRecord,
 * SetFieldValue and SaveRecord, and check them by walking, by filters and by counts. The handler
 * keeps a current list for record calls, and several tests pin which list that is after NewFolder,
 * a folder walk, GetAllRecords or OpenFolder. Due dates go in as RFC 3339 text but come back as
 * local time strings, which Local reproduces for comparison.
 */
using System.Threading;
using DaldaLio;
using Xunit;

namespace DaldaLio.Tests
{
    [Collection("stand-ins")]
    public class TaskTests
    {
        private readonly StandIns standIns;

        public TaskTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Turns RFC 3339 text into the local DateTime string that the due field returns, so
        /// comparisons hold in any time zone.
        /// </summary>
        private static string Local(string rfc3339)
        {
            return DateTimeOffset.Parse(rfc3339).LocalDateTime.ToString();
        }

        /// <summary>Opens a new task list of its own; the handler's folder is then that list.</summary>
        private static string NewList(DaldaLioHandler handler)
        {
            // The folder walk is started first so that NewFolder acts on the task side; the new
            // list then becomes current.
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("task"));
            Assert.True(handler.NewFolder("list " + Guid.NewGuid()), handler.GetLastError());
            return handler.GetFolderProperty("id");
        }

        private static string Save(DaldaLioHandler handler, string title, string due, string status)
        {
            Assert.True(handler.NewRecord("task"), handler.GetLastError());
            handler.SetFieldValue("title", title, "");
            handler.SetFieldValue("due", due, "");
            handler.SetFieldValue("status", status, "");
            string id = handler.SaveRecord("");
            Assert.NotEqual("!!ERROR!!", id);
            return id;
        }

        /// <summary>The ids that a walk from GetFirstRecord (or the given first id) reaches.</summary>
        private static List<string> Walk(DaldaLioHandler handler, string first = null)
        {
            List<string> ids = new List<string>();
            // When a first id is given, such as one GetAllRecords returned, the walk continues
            // from it with GetNextRecord instead of calling GetFirstRecord.
            for (string id = first ?? handler.GetFirstRecord(); id != "END"; id = handler.GetNextRecord())
            {
                Assert.NotEqual("!!ERROR!!", id);
                ids.Add(id);
            }
            return ids;
        }

        [Fact]
        public void CreateTaskGoesToTheDefaultList()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            string title = "create " + Guid.NewGuid();
            // CreateTask saves to the @default list without any folder being opened first.
            string id = handler.CreateTask("2030-05-17T00:00:00Z", title, "some notes");
            Assert.NotEqual("!!ERROR!!", id);

            Assert.True(handler.OpenFolder("@default", "task"), handler.GetLastError());
            // Walks until the new id and fails on END; the found task stays current for the reads
            // below.
            for (string walked = handler.GetFirstRecord(); walked != id; walked = handler.GetNextRecord())
                Assert.NotEqual("END", walked);
            Assert.Equal(title, handler.GetFieldValue("title", ""));
            Assert.Equal("some notes", handler.GetFieldValue("notes", ""));
            // due is read back as local time text, so the expected value passes through Local.
            Assert.Equal(Local("2030-05-17T00:00:00Z"), handler.GetFieldValue("due", ""));
            Assert.Equal("needsAction", handler.GetFieldValue("status", ""));

            // An empty due date makes CreateTask fail with code -1000.
            Assert.Equal("!!ERROR!!", handler.CreateTask("", title, ""));
            Assert.Contains("Code: -1000", handler.GetLastError());
        }

        [Fact]
        public void TaskInANewListIsSavedOpenedAndCompleted()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            string listId = NewList(handler);
            // A later list becomes the task handler's own current list.
            Assert.True(handler.NewFolder("other " + Guid.NewGuid()), handler.GetLastError());
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("task"));
            // Reaching listId in the folder walk makes that list current again, so the task below
            // is saved there and is the only one counted.
            for (string folder = handler.GetNextFolder(); folder != listId; folder = handler.GetNextFolder())
                Assert.NotEqual("END", folder);

            Assert.True(handler.NewRecord("task"), handler.GetLastError());
            handler.SetFieldValue("title", "new task", "");
            handler.SetFieldValue("notes", "its notes", "");
            // The time of day is dropped: 10:00 UTC is kept as midnight, as dueraw shows below.
            handler.SetFieldValue("due", "2031-02-03T10:00:00Z", "");
            string id = handler.SaveRecord("");
            Assert.NotEqual("!!ERROR!!", id);

            Assert.True(handler.OpenRecord(id, "task"), handler.GetLastError());
            Assert.Equal("2031-02-03T00:00:00.000Z", handler.GetFieldValue("dueraw", ""));
            Assert.Equal("", handler.GetFieldValue("completedraw", ""));
            // Completing the task leaves its notes and due date unchanged after the save.
            Assert.True(handler.SetFieldValue("status", "completed", ""), handler.GetLastError());
            Assert.Equal(id, handler.SaveRecord(""));
            Assert.True(handler.OpenRecord(id, "task"), handler.GetLastError());
            Assert.Equal("completed", handler.GetFieldValue("status", ""));
            Assert.Equal("its notes", handler.GetFieldValue("notes", ""));
            Assert.Equal(Local("2031-02-03T00:00:00Z"), handler.GetFieldValue("due", ""));
            Assert.Equal(1, handler.GetRecordCount());
        }

        [Fact]
        public void CountAndPropertiesOfAnEmptyListAndTheDefaultList()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            // CreateTask makes sure the default list holds at least one task; GetFirstFolder then
            // gives the default list's id.
            Assert.NotEqual("!!ERROR!!", handler.CreateTask("2030-01-01T00:00:00Z", "count " + Guid.NewGuid(), ""));
            string defaultId = handler.GetFirstFolder("task");
            string name = "empty " + Guid.NewGuid();
            Assert.True(handler.NewFolder(name), handler.GetLastError());

            // A new list counts 0 and is read through the task-list keys title, id and updated.
            Assert.Equal(0, handler.GetRecordCount());
            Assert.Equal(name, handler.GetFolderProperty("title"));
            Assert.NotEqual("", handler.GetFolderProperty("id"));
            Assert.NotEqual("", handler.GetFolderProperty("updated"));

            Assert.True(handler.OpenFolder("@default", "task"), handler.GetLastError());
            // At least one, not an exact count, because other tests also add to the default list.
            Assert.True(handler.GetRecordCount() >= 1, handler.GetLastError());
            Assert.Equal(defaultId, handler.GetFolderProperty("id"));
            Assert.NotEqual("", handler.GetFolderProperty("title"));
        }

        [Fact]
        public void RecordCallsActOnTheListTheWalkReached()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("task"));
            // The task goes into the list that GetFirstFolder made current.
            string id = Save(handler, "walked " + Guid.NewGuid(), "2030-03-03T00:00:00Z", "needsAction");

            // GetAllRecords walks the default list while the task handler holds a new list.
            NewList(handler);
            // Walk is given the first id from GetAllRecords so that GetNextRecord continues that
            // same walk; OpenRecord then still finds the task.
            Assert.Contains(id, Walk(handler, handler.GetAllRecords("task")));
            Assert.True(handler.OpenRecord(id, "task"), handler.GetLastError());

            // A filter that keeps nothing leaves an empty list, which counts 0.
            Assert.True(handler.FilterByField("dueMin", "2099-01-01", false), handler.GetLastError());
            // Under this filter GetAllRecords returns END at once.
            Assert.Equal("END", handler.GetAllRecords("task"));
            Assert.Equal(0, handler.GetRecordCount());
        }

        [Fact]
        public void FiltersByDueCompletionAndLastModified()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            NewList(handler);
            string early = Save(handler, "early", "2030-01-10T00:00:00Z", "needsAction");
            string middle = Save(handler, "middle", "2030-06-15T00:00:00Z", "completed");
            string late = Save(handler, "late", "2030-12-20T00:00:00Z", "needsAction");

            // dueMin with false, then dueMax added with true, leave only the middle task: the
            // early and late due dates fall outside the window, and the count follows the filter.
            Assert.True(handler.FilterByField("dueMin", "2030-06-01", false), handler.GetLastError());
            Assert.True(handler.FilterByField("dueMax", "2030-07-01", true), handler.GetLastError());
            Assert.Equal(new[] { middle }, Walk(handler));
            Assert.Equal(1, handler.GetRecordCount());

            // With false this replaces the due window, so the two tasks not completed remain,
            // walked late before early.
            Assert.True(handler.FilterByField("showCompleted", "false", false), handler.GetLastError());
            Assert.Equal(new[] { late, early }, Walk(handler));

            // The sleeps keep the mark strictly between the earlier saves and the edit, so only
            // the edited task is newer than it.
            Thread.Sleep(20);
            string mark = DateTime.Now.ToString("o");
            Thread.Sleep(20);
            Assert.True(handler.OpenRecord(early, "task"), handler.GetLastError());
            handler.SetFieldValue("title", "early, changed", "");
            Assert.Equal(early, handler.SaveRecord(""));
            Assert.True(handler.FilterByLastModified(mark), handler.GetLastError());
            Assert.Equal(new[] { early }, Walk(handler));
        }

        [Fact]
        public void DeletedTaskLeavesTheWalkAndShowsWithShowDeleted()
        {
            DaldaLioHandler handler = standIns.SignedIn();
            string listId = NewList(handler);
            string id = Save(handler, "doomed " + Guid.NewGuid(), "2030-04-04T00:00:00Z", "needsAction");

            // The task is deleted from its own list, though another list is current.
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("task"));
            // DeleteRecord finds the task by id even though another list is current.
            Assert.True(handler.DeleteRecord(id, false), handler.GetLastError());

            Assert.True(handler.OpenFolder(listId, "task"), handler.GetLastError());
            // The deleted task leaves both the walk and the count; showDeleted brings it back with
            // deleted read as true.
            Assert.Equal("END", handler.GetFirstRecord());
            Assert.Equal(0, handler.GetRecordCount());
            Assert.True(handler.FilterByField("showDeleted", "true", false), handler.GetLastError());
            Assert.Equal(new[] { id }, Walk(handler));
            Assert.Equal("true", handler.GetFieldValue("deleted", ""));
        }
    }
}
