// Stand-in for the Google.Apis.Tasks.v1 client library, which no registry here serves. It works
// in-process on one shared store: every TasksService instance sees the same task lists and tasks,
// kept in memory for the life of the process. "@default" is an alias of the first list ("My Tasks"),
// which always exists. Results are copies; changing them does not change the store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Google.Apis.Services;
using Google.Apis.Tasks.v1.Data;

namespace Google.Apis.Tasks.v1
{
    public class TasksService
    {
        /// <summary>
        /// The initializer is ignored, so credentials and application name have no effect here; the
        /// real TasksService uses them to build the HTTP client that sends each request to the
        /// Tasks REST API.
        /// </summary>
        public TasksService(BaseClientService.Initializer initializer)
        {
            Tasklists = new TasklistsResource();
            Tasks = new TasksResource();
        }

        public TasklistsResource Tasklists { get; }

        public TasksResource Tasks { get; }

        public static class Scope
        {
            public const string Tasks = "https://www.googleapis.com/auth/tasks";
        }
    }

    /// <summary>The process-wide store shared by every TasksService.</summary>
    internal static class TaskStore
    {
        internal const string DefaultAlias = "@default";

        internal class StoredList
        {
            public TaskList List;
            public List<Task> Tasks = new List<Task>();   // newest first, as new tasks go to the top
        }

        internal static readonly object Lock = new object();

        // Creation order; the first one is the default list.
        internal static readonly List<StoredList> Lists = new List<StoredList>();

        static long positionCounter = 0;

        static TaskStore()
        {
            Lists.Add(new StoredList { List = NewList("My Tasks") });
        }

        internal static string NewId() => Guid.NewGuid().ToString("N");

        internal static string NewETag() => "\"" + Guid.NewGuid().ToString("N") + "\"";

        internal static string Now() => FormatUtc(DateTimeOffset.UtcNow);

        internal static string FormatUtc(DateTimeOffset value)
        {
            return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Positions sort as strings; each new task gets a smaller one, so it comes first.</summary>
        internal static string NextPosition()
        {
            positionCounter++;
            return (99999999999999999L - positionCounter).ToString("D20", CultureInfo.InvariantCulture);
        }

        internal static TaskList NewList(string title)
        {
            string id = NewId();
            return new TaskList
            {
                Id = id,
                ETag = NewETag(),
                Kind = "tasks#taskList",
                SelfLink = "https://www.googleapis.com/tasks/v1/users/@me/lists/" + id,
                Title = title,
                Updated = Now(),
            };
        }

        /// <summary>The list with that id or "@default"; 404 if there is none. Call under Lock.</summary>
        internal static StoredList FindList(string tasklist)
        {
            if (String.IsNullOrEmpty(tasklist))
                throw Error(HttpStatusCode.BadRequest, "Missing task list id.");
            if (tasklist == DefaultAlias)
                return Lists[0];
            StoredList found = Lists.FirstOrDefault(l => l.List.Id == tasklist);
            if (found == null)
                throw Error(HttpStatusCode.NotFound, "Task list not found: " + tasklist);
            return found;
        }

        /// <summary>The index of the task in the list; 404 if it is not there. Call under Lock.</summary>
        internal static int FindTask(StoredList list, string task)
        {
            if (String.IsNullOrEmpty(task))
                throw Error(HttpStatusCode.BadRequest, "Missing task id.");
            int index = list.Tasks.FindIndex(t => t.Id == task);
            if (index < 0)
                throw Error(HttpStatusCode.NotFound, "Task not found: " + task);
            return index;
        }

        internal static Google.GoogleApiException Error(HttpStatusCode status, string message)
        {
            return new Google.GoogleApiException("tasks", message)
            {
                HttpStatusCode = status,
            };
        }

        static readonly Regex Rfc3339 = new Regex(
            @"^\d{4}-\d{2}-\d{2}[Tt]\d{2}:\d{2}:\d{2}(\.\d+)?([Zz]|[+-]\d{2}:\d{2})$");

        /// <summary>Parses an RFC 3339 timestamp; 400 naming the field if it is not one.</summary>
        internal static DateTimeOffset ParseRfc3339(string value, string field)
        {
            DateTimeOffset result;
            if (value == null || !Rfc3339.IsMatch(value)
                || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                throw Error(HttpStatusCode.BadRequest, "Invalid value for " + field + ": " + value);
            }
            return result;
        }

        internal static DateTimeOffset? ParseBound(string value, string field)
        {
            if (String.IsNullOrEmpty(value))
                return null;
            return ParseRfc3339(value, field);
        }

        internal static TaskList Copy(TaskList list)
        {
            return new TaskList
            {
                Id = list.Id,
                ETag = list.ETag,
                Kind = list.Kind,
                SelfLink = list.SelfLink,
                Title = list.Title,
                Updated = list.Updated,
            };
        }

        internal static Task Copy(Task task)
        {
            return new Task
            {
                Id = task.Id,
                ETag = task.ETag,
                Kind = task.Kind,
                SelfLink = task.SelfLink,
                Title = task.Title,
                Notes = task.Notes,
                Status = task.Status,
                Due = task.Due,
                Completed = task.Completed,
                Deleted = task.Deleted,
                Hidden = task.Hidden,
                Parent = task.Parent,
                Position = task.Position,
                Updated = task.Updated,
                Links = task.Links?.Select(l => l == null ? null : new Task.LinksData { Link = l.Link }).ToList(),
            };
        }

        /// <summary>
        /// The stored form of a task body written by Insert or Update: checks the status and the
        /// dates (400), keeps only the date of Due (as the real service does), and fills Completed
        /// when the task is completed.
        /// </summary>
        internal static Task FromBody(Task body)
        {
            if (body == null)
                throw Error(HttpStatusCode.BadRequest, "Missing task body.");

            string status = String.IsNullOrEmpty(body.Status) ? "needsAction" : body.Status;
            if (status != "needsAction" && status != "completed")
                throw Error(HttpStatusCode.BadRequest, "Invalid value for status: " + body.Status);

            string due = null;
            if (!String.IsNullOrEmpty(body.Due))
            {
                DateTime date = ParseRfc3339(body.Due, "due").Date;
                due = date.ToString("yyyy-MM-dd'T'00:00:00.000'Z'", CultureInfo.InvariantCulture);
            }

            string completed = null;
            if (status == "completed")
            {
                completed = String.IsNullOrEmpty(body.Completed)
                    ? Now()
                    : FormatUtc(ParseRfc3339(body.Completed, "completed"));
            }
            else if (!String.IsNullOrEmpty(body.Completed))
            {
                ParseRfc3339(body.Completed, "completed");
            }

            return new Task
            {
                Kind = "tasks#task",
                Title = body.Title,
                Notes = body.Notes,
                Status = status,
                Due = due,
                Completed = completed,
                Deleted = body.Deleted == true ? true : (bool?)null,
                Hidden = body.Hidden == true ? true : (bool?)null,
            };
        }

        internal static bool Before(string stamp, DateTimeOffset bound)
        {
            return DateTimeOffset.Parse(stamp, CultureInfo.InvariantCulture) < bound;
        }

        internal static bool After(string stamp, DateTimeOffset bound)
        {
            return DateTimeOffset.Parse(stamp, CultureInfo.InvariantCulture) > bound;
        }

        /// <summary>Reads a page token written by Page; 400 if it is not one.</summary>
        internal static int ParsePageToken(string token)
        {
            if (String.IsNullOrEmpty(token))
                return 0;
            int start;
            if (!Int32.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out start))
                throw Error(HttpStatusCode.BadRequest, "Invalid page token: " + token);
            return start;
        }
    }

    public class TasklistsResource
    {
        public ListRequest List() => new ListRequest();

        public GetRequest Get(string tasklist) => new GetRequest(tasklist);

        public InsertRequest Insert(TaskList body) => new InsertRequest(body);

        /// <summary>
        /// Unlike the real ListRequest, which has a MaxResults setting, this one has none, so the
        /// page size is always the fixed 1000 set in Execute.
        /// </summary>
        public class ListRequest
        {
            public string PageToken { get; set; }

            /// <summary>Accepted and ignored: the answers always carry every field.</summary>
            public string Fields { get; set; }

            public TaskLists Execute()
            {
                const int pageSize = 1000;
                lock (TaskStore.Lock)
                {
                    int start = TaskStore.ParsePageToken(PageToken);
                    List<TaskList> page = TaskStore.Lists.Skip(start).Take(pageSize)
                        .Select(l => TaskStore.Copy(l.List)).ToList();
                    int next = start + page.Count;
                    return new TaskLists
                    {
                        Kind = "tasks#taskLists",
                        ETag = TaskStore.NewETag(),
                        Items = page.Count > 0 ? page : null,
                        NextPageToken = next < TaskStore.Lists.Count
                            ? next.ToString(CultureInfo.InvariantCulture)
                            : null,
                    };
                }
            }
        }

        public class GetRequest
        {
            readonly string tasklist;

            internal GetRequest(string tasklist)
            {
                this.tasklist = tasklist;
            }

            public TaskList Execute()
            {
                lock (TaskStore.Lock)
                {
                    return TaskStore.Copy(TaskStore.FindList(tasklist).List);
                }
            }
        }

        public class InsertRequest
        {
            readonly TaskList body;

            internal InsertRequest(TaskList body)
            {
                this.body = body;
            }

            public TaskList Execute()
            {
                if (body == null || body.Title == null)
                    throw TaskStore.Error(HttpStatusCode.BadRequest, "A task list needs a title.");
                if (body.Title.Length > 1024)
                    throw TaskStore.Error(HttpStatusCode.BadRequest, "The task list title is longer than 1024 characters.");
                lock (TaskStore.Lock)
                {
                    TaskList created = TaskStore.NewList(body.Title);
                    TaskStore.Lists.Add(new TaskStore.StoredList { List = created });
                    return TaskStore.Copy(created);
                }
            }
        }
    }

    public class TasksResource
    {
        public ListRequest List(string tasklist) => new ListRequest(tasklist);

        public GetRequest Get(string tasklist, string task) => new GetRequest(tasklist, task);

        public InsertRequest Insert(Task body, string tasklist) => new InsertRequest(body, tasklist);

        public UpdateRequest Update(Task body, string tasklist, string task) => new UpdateRequest(body, tasklist, task);

        public DeleteRequest Delete(string tasklist, string task) => new DeleteRequest(tasklist, task);

        public class ListRequest
        {
            readonly string tasklist;

            internal ListRequest(string tasklist)
            {
                this.tasklist = tasklist;
            }

            public string PageToken { get; set; }

            /// <summary>Page size: 20 when unset, at most 100, as the real service has it.</summary>
            public int? MaxResults { get; set; }

            /// <summary>Completed tasks are listed unless this is false.</summary>
            public bool? ShowCompleted { get; set; }

            /// <summary>Deleted tasks are listed only when this is true.</summary>
            public bool? ShowDeleted { get; set; }

            /// <summary>Hidden tasks are listed only when this is true.</summary>
            public bool? ShowHidden { get; set; }

            // RFC 3339 bounds, inclusive. A task without a completion (due) date does not pass a
            // completion (due) bound.
            public string CompletedMin { get; set; }

            public string CompletedMax { get; set; }

            public string DueMin { get; set; }

            public string DueMax { get; set; }

            public string UpdatedMin { get; set; }

            /// <summary>Accepted and ignored: the answers always carry every field.</summary>
            public string Fields { get; set; }

            public Data.Tasks Execute()
            {
                if (MaxResults.HasValue && MaxResults.Value <= 0)
                    throw TaskStore.Error(HttpStatusCode.BadRequest, "Invalid value for maxResults: " + MaxResults.Value);
                int pageSize = Math.Min(MaxResults ?? 20, 100);

                DateTimeOffset? completedMin = TaskStore.ParseBound(CompletedMin, "completedMin");
                DateTimeOffset? completedMax = TaskStore.ParseBound(CompletedMax, "completedMax");
                DateTimeOffset? dueMin = TaskStore.ParseBound(DueMin, "dueMin");
                DateTimeOffset? dueMax = TaskStore.ParseBound(DueMax, "dueMax");
                DateTimeOffset? updatedMin = TaskStore.ParseBound(UpdatedMin, "updatedMin");
                int start = TaskStore.ParsePageToken(PageToken);

                lock (TaskStore.Lock)
                {
                    List<Task> matching = new List<Task>();
                    foreach (Task t in TaskStore.FindList(tasklist).Tasks)
                    {
                        if (t.Deleted == true && ShowDeleted != true)
                            continue;
                        if (t.Hidden == true && ShowHidden != true)
                            continue;
                        if (t.Status == "completed" && ShowCompleted == false)
                            continue;
                        if ((completedMin.HasValue || completedMax.HasValue) && t.Completed == null)
                            continue;
                        if (completedMin.HasValue && TaskStore.Before(t.Completed, completedMin.Value))
                            continue;
                        if (completedMax.HasValue && TaskStore.After(t.Completed, completedMax.Value))
                            continue;
                        if ((dueMin.HasValue || dueMax.HasValue) && t.Due == null)
                            continue;
                        if (dueMin.HasValue && TaskStore.Before(t.Due, dueMin.Value))
                            continue;
                        if (dueMax.HasValue && TaskStore.After(t.Due, dueMax.Value))
                            continue;
                        if (updatedMin.HasValue && TaskStore.Before(t.Updated, updatedMin.Value))
                            continue;
                        matching.Add(t);
                    }

                    List<Task> page = matching.Skip(start).Take(pageSize).Select(TaskStore.Copy).ToList();
                    int next = start + page.Count;
                    return new Data.Tasks
                    {
                        Kind = "tasks#tasks",
                        ETag = TaskStore.NewETag(),
                        // The real service leaves items out when there is nothing to list.
                        Items = page.Count > 0 ? page : null,
                        NextPageToken = next < matching.Count
                            ? next.ToString(CultureInfo.InvariantCulture)
                            : null,
                    };
                }
            }
        }

        public class GetRequest
        {
            readonly string tasklist;
            readonly string task;

            internal GetRequest(string tasklist, string task)
            {
                this.tasklist = tasklist;
                this.task = task;
            }

            /// <summary>Accepted and ignored: the answer always carries every field.</summary>
            public string Fields { get; set; }

            /// <summary>Deleted tasks can still be read, with Deleted set.</summary>
            public Task Execute()
            {
                lock (TaskStore.Lock)
                {
                    TaskStore.StoredList list = TaskStore.FindList(tasklist);
                    return TaskStore.Copy(list.Tasks[TaskStore.FindTask(list, task)]);
                }
            }
        }

        /// <summary>
        /// Unlike the real InsertRequest, which has Parent and Previous settings to place the new
        /// task, this one has neither, so every inserted task is a top-level task and goes to the
        /// head of the list.
        /// </summary>
        public class InsertRequest
        {
            readonly Task body;
            readonly string tasklist;

            internal InsertRequest(Task body, string tasklist)
            {
                this.body = body;
                this.tasklist = tasklist;
            }

            /// <summary>The new task goes to the top of the list.</summary>
            public Task Execute()
            {
                Task created = TaskStore.FromBody(body);
                lock (TaskStore.Lock)
                {
                    TaskStore.StoredList list = TaskStore.FindList(tasklist);
                    created.Id = TaskStore.NewId();
                    created.ETag = TaskStore.NewETag();
                    created.SelfLink = "https://www.googleapis.com/tasks/v1/lists/" + list.List.Id + "/tasks/" + created.Id;
                    created.Position = TaskStore.NextPosition();
                    created.Updated = TaskStore.Now();
                    list.Tasks.Insert(0, created);
                    return TaskStore.Copy(created);
                }
            }
        }

        public class UpdateRequest
        {
            readonly Task body;
            readonly string tasklist;
            readonly string task;

            internal UpdateRequest(Task body, string tasklist, string task)
            {
                this.body = body;
                this.tasklist = tasklist;
                this.task = task;
            }

            /// <summary>Replaces the task's writable fields; the id, position and parent stay.</summary>
            public Task Execute()
            {
                Task replacement = TaskStore.FromBody(body);
                lock (TaskStore.Lock)
                {
                    TaskStore.StoredList list = TaskStore.FindList(tasklist);
                    int index = TaskStore.FindTask(list, task);
                    Task old = list.Tasks[index];
                    replacement.Id = old.Id;
                    replacement.SelfLink = old.SelfLink;
                    replacement.Position = old.Position;
                    replacement.Parent = old.Parent;
                    replacement.Links = old.Links;
                    replacement.ETag = TaskStore.NewETag();
                    replacement.Updated = TaskStore.Now();
                    list.Tasks[index] = replacement;
                    return TaskStore.Copy(replacement);
                }
            }
        }

        public class DeleteRequest
        {
            readonly string tasklist;
            readonly string task;

            internal DeleteRequest(string tasklist, string task)
            {
                this.tasklist = tasklist;
                this.task = task;
            }

            /// <summary>Marks the task deleted: it is then listed only with ShowDeleted.</summary>
            public string Execute()
            {
                lock (TaskStore.Lock)
                {
                    TaskStore.StoredList list = TaskStore.FindList(tasklist);
                    Task stored = list.Tasks[TaskStore.FindTask(list, task)];
                    if (stored.Deleted != true)
                    {
                        stored.Deleted = true;
                        stored.ETag = TaskStore.NewETag();
                        stored.Updated = TaskStore.Now();
                    }
                    return "";
                }
            }
        }
    }
}

namespace Google.Apis.Tasks.v1.Data
{
    public class TaskList
    {
        public string ETag { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string SelfLink { get; set; }
        public string Title { get; set; }
        /// <summary>RFC 3339, UTC.</summary>
        public string Updated { get; set; }
    }

    public class TaskLists
    {
        public string ETag { get; set; }
        public IList<TaskList> Items { get; set; }
        public string Kind { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Task
    {
        /// <summary>RFC 3339, UTC; set when Status is "completed".</summary>
        public string Completed { get; set; }
        public bool? Deleted { get; set; }
        /// <summary>RFC 3339; only the date is kept (midnight UTC).</summary>
        public string Due { get; set; }
        public string ETag { get; set; }
        public bool? Hidden { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public IList<LinksData> Links { get; set; }
        public string Notes { get; set; }
        public string Parent { get; set; }
        public string Position { get; set; }
        public string SelfLink { get; set; }
        /// <summary>"needsAction" or "completed".</summary>
        public string Status { get; set; }
        public string Title { get; set; }
        /// <summary>RFC 3339, UTC.</summary>
        public string Updated { get; set; }

        public class LinksData
        {
            public string Link { get; set; }
        }
    }

    public class Tasks
    {
        public string ETag { get; set; }
        public IList<Task> Items { get; set; }
        public string Kind { get; set; }
        public string NextPageToken { get; set; }
    }
}
