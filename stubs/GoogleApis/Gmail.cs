// Stand-in for the Google.Apis.Gmail.v1 client library, which no registry here serves. It works
// in-process, with one mailbox store (labels and messages) shared by every GmailService in the
// process. The mailbox belongs to the signed-in user: "me", or that user's address, the first user
// of the Directory stand-in's users file. Messages come in through Send and Insert as base64url
// MIME text (Message.Raw), which is parsed with MimeKit; Get answers with the Payload part tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
    /// <summary>
    /// Unlike the real GmailService, this class does not derive from BaseClientService and is not
    /// disposable. It takes no part in HTTP, retries or credentials.
    /// </summary>
    public class GmailService
    {
        /// <summary>
        /// The initializer is ignored: no credential or application name is read from it. The real
        /// service uses them to authorize and send each request.
        /// </summary>
        public GmailService(BaseClientService.Initializer initializer)
        {
            Users = new UsersResource(this);
        }

        public UsersResource Users { get; }

        /// <summary>
        /// Only two of the real library's scope constants are here; the real class has more, such
        /// as GmailModify and MailGoogleCom. No request in this stub checks scopes, whereas the
        /// real API refuses calls that the granted scope does not cover.
        /// </summary>
        public static class Scope
        {
            public const string GmailReadonly = "https://www.googleapis.com/auth/gmail.readonly";
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }
    }

    /// <summary>
    /// The real UsersResource also has Drafts, Threads, History and Settings resources and a
    /// GetProfile method. Here there are only Labels and Messages, and the service argument is
    /// ignored.
    /// </summary>
    public class UsersResource
    {
        internal UsersResource(GmailService service)
        {
            Labels = new LabelsResource();
            Messages = new MessagesResource();
        }

        public LabelsResource Labels { get; }

        public MessagesResource Messages { get; }

        /// <summary>
        /// Only List, Get and Create exist here; the real LabelsResource also has Delete, Update
        /// and Patch.
        /// </summary>
        public class LabelsResource
        {
            public ListRequest List(string userId) => new ListRequest(userId);

            public GetRequest Get(string userId, string id) => new GetRequest(userId, id);

            public CreateRequest Create(Data.Label body, string userId) => new CreateRequest(body, userId);

            public class ListRequest
            {
                private readonly string userId;

                internal ListRequest(string userId)
                {
                    this.userId = userId;
                }

                public Data.ListLabelsResponse Execute() => GmailStore.ListLabels(userId);
            }

            public class GetRequest
            {
                private readonly string userId;
                private readonly string id;

                internal GetRequest(string userId, string id)
                {
                    this.userId = userId;
                    this.id = id;
                }

                public Data.Label Execute() => GmailStore.GetLabel(userId, id);
            }

            public class CreateRequest
            {
                private readonly Data.Label body;
                private readonly string userId;

                internal CreateRequest(Data.Label body, string userId)
                {
                    this.body = body;
                    this.userId = userId;
                }

                public Data.Label Execute() => GmailStore.CreateLabel(userId, body);
            }
        }

        /// <summary>
        /// The real MessagesResource also has Delete, Trash, Untrash, Import, BatchModify and an
        /// Attachments property. This stub offers only the six methods below.
        /// </summary>
        public class MessagesResource
        {
            public ListRequest List(string userId) => new ListRequest(userId);

            public GetRequest Get(string userId, string id) => new GetRequest(userId, id);

            public SendRequest Send(Data.Message body, string userId) => new SendRequest(body, userId);

            public InsertRequest Insert(Data.Message body, string userId) => new InsertRequest(body, userId);

            public ModifyRequest Modify(Data.ModifyMessageRequest body, string userId, string id) => new ModifyRequest(body, userId, id);

            public BatchDeleteRequest BatchDelete(Data.BatchDeleteMessagesRequest body, string userId) => new BatchDeleteRequest(body, userId);

            /// <summary>
            /// The real ListRequest also has MaxResults and IncludeSpamTrash. Here the page size is
            /// fixed at 100, which is the real default. Trash and spam are included only when the
            /// label ids or the query name them.
            /// </summary>
            public class ListRequest
            {
                private readonly string userId;

                internal ListRequest(string userId)
                {
                    this.userId = userId;
                }

                /// <summary>Only messages that carry every one of these labels are listed.</summary>
                public Repeatable<string> LabelIds { get; set; }

                /// <summary>A Gmail search query, such as "from:bob subject:report after:1700000000".</summary>
                public string Q { get; set; }

                /// <summary>
                /// Tokens are plain decimal offsets into the sorted result, for example "100" for
                /// the second page. The real tokens are opaque strings, so callers should only pass
                /// back what NextPageToken gave.
                /// </summary>
                public string PageToken { get; set; }

                public Data.ListMessagesResponse Execute() => GmailStore.ListMessages(userId, LabelIds, Q, PageToken);
            }

            /// <summary>
            /// The real GetRequest has a Format property (full, metadata, minimal, raw). This stub
            /// has none and always answers in the full format, so Raw is never filled in.
            /// </summary>
            public class GetRequest
            {
                private readonly string userId;
                private readonly string id;

                internal GetRequest(string userId, string id)
                {
                    this.userId = userId;
                    this.id = id;
                }

                public Data.Message Execute() => GmailStore.GetMessage(userId, id);
            }

            public class SendRequest
            {
                private readonly Data.Message body;
                private readonly string userId;

                internal SendRequest(Data.Message body, string userId)
                {
                    this.body = body;
                    this.userId = userId;
                }

                public Data.Message Execute() => GmailStore.AddMessage(userId, body, true);
            }

            /// <summary>
            /// The real InsertRequest has InternalDateSource and other options. Here InternalDate
            /// is always the time of the call, whatever the message's Date header says.
            /// </summary>
            public class InsertRequest
            {
                private readonly Data.Message body;
                private readonly string userId;

                internal InsertRequest(Data.Message body, string userId)
                {
                    this.body = body;
                    this.userId = userId;
                }

                public Data.Message Execute() => GmailStore.AddMessage(userId, body, false);
            }

            public class ModifyRequest
            {
                private readonly Data.ModifyMessageRequest body;
                private readonly string userId;
                private readonly string id;

                internal ModifyRequest(Data.ModifyMessageRequest body, string userId, string id)
                {
                    this.body = body;
                    this.userId = userId;
                    this.id = id;
                }

                public Data.Message Execute() => GmailStore.ModifyMessage(userId, id, body);
            }

            public class BatchDeleteRequest
            {
                private readonly Data.BatchDeleteMessagesRequest body;
                private readonly string userId;

                internal BatchDeleteRequest(Data.BatchDeleteMessagesRequest body, string userId)
                {
                    this.body = body;
                    this.userId = userId;
                }

                /// <summary>Deletes the messages for good; the answer has no content.</summary>
                public string Execute()
                {
                    GmailStore.BatchDelete(userId, body);
                    return null;
                }
            }

            /// <summary>
            /// Unlike the real library, MessagesResource has no Attachments property here. Callers
            /// must construct this GetRequest directly, and its service argument is ignored.
            /// </summary>
            public class AttachmentsResource
            {
                public class GetRequest
                {
                    private readonly string userId;
                    private readonly string messageId;
                    private readonly string id;

                    public GetRequest(GmailService service, string userId, string messageId, string id)
                    {
                        this.userId = userId;
                        this.messageId = messageId;
                        this.id = id;
                    }

                    public Data.MessagePartBody Execute() => GmailStore.GetAttachment(userId, messageId, id);
                }
            }
        }
    }

    /// <summary>A message as the store keeps it, with what the search needs worked out once.</summary>
    internal class StoredMessage
    {
        public string Id;
        public string ThreadId;
        public List<string> LabelIds;
        public long InternalDate;
        public long Sequence;
        public ulong HistoryId;
        public int SizeEstimate;
        public string Snippet;
        public Data.MessagePart Payload;
        public Dictionary<string, byte[]> Attachments;

        // Lower-case search texts.
        public string From;
        public string To;
        public string Cc;
        public string Bcc;
        public string DeliveredTo;
        public string Subject;
        public string AllText;
        public List<string> FileNames;
        public string MessageIdHeader;
        public string ListId;
    }

    /// <summary>The process-wide mailbox that every GmailService shares.</summary>
    internal static class GmailStore
    {
        private const int PageSize = 100;

        /// <summary>
        /// The real mailbox also lists CATEGORY_ labels and CHAT among its system labels. None of
        /// those exist here, so FindLabel rejects them, and a category: search term can never match
        /// a message.
        /// </summary>
        private static readonly string[] SystemLabelIds =
            { "INBOX", "SENT", "DRAFT", "TRASH", "SPAM", "STARRED", "UNREAD", "IMPORTANT" };

        private static readonly object Sync = new object();
        private static readonly List<Data.Label> UserLabels = new List<Data.Label>();
        private static readonly Dictionary<string, StoredMessage> Messages = new Dictionary<string, StoredMessage>();
        private static long sequence;
        private static ulong historyId = 1000;

        // --Errors and checks--------------------------------------------

        internal static GoogleApiException Error(HttpStatusCode status, string message)
        {
            return new GoogleApiException("gmail", message) { HttpStatusCode = status };
        }

        private static void CheckUser(string userId)
        {
            if (String.IsNullOrEmpty(userId))
                throw Error(HttpStatusCode.BadRequest, "Invalid user id specified in request/Delegation denied");
            if (userId == "me")
                return;
            string me = DirectoryService.SignedInEmail;
            if (!String.Equals(userId, me, StringComparison.OrdinalIgnoreCase))
                throw Error(HttpStatusCode.Forbidden, "Delegation denied for " + me);
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        // --Labels---------------------------------------------------------

        private static IEnumerable<Data.Label> AllLabels()
        {
            foreach (string id in SystemLabelIds)
                yield return new Data.Label { Id = id, Name = id, Type = "system" };
            foreach (Data.Label label in UserLabels)
                yield return label;
        }

        /// <summary>The stored label with this id (system ids in any letter case), or null.</summary>
        private static Data.Label FindLabel(string id)
        {
            if (String.IsNullOrEmpty(id))
                return null;
            foreach (Data.Label label in AllLabels())
            {
                if (label.Id == id || (label.Type == "system" && String.Equals(label.Id, id, StringComparison.OrdinalIgnoreCase)))
                    return label;
            }
            return null;
        }

        private static Data.Label CopyLabel(Data.Label label)
        {
            return new Data.Label
            {
                Id = label.Id,
                Name = label.Name,
                Type = label.Type,
                LabelListVisibility = label.LabelListVisibility,
                MessageListVisibility = label.MessageListVisibility,
                ETag = label.ETag
            };
        }

        /// <summary>Trash and spam stay out of every count and list that does not ask for them.</summary>
        private static bool InTrashOrSpam(StoredMessage msg) => msg.LabelIds.Contains("TRASH") || msg.LabelIds.Contains("SPAM");

        internal static Data.ListLabelsResponse ListLabels(string userId)
        {
            CheckUser(userId);
            lock (Sync)
            {
                return new Data.ListLabelsResponse { Labels = AllLabels().Select(CopyLabel).ToList() };
            }
        }

        internal static Data.Label GetLabel(string userId, string id)
        {
            CheckUser(userId);
            lock (Sync)
            {
                Data.Label label = FindLabel(id);
                if (label == null)
                    throw Error(HttpStatusCode.NotFound, "Requested entity was not found.");

                Data.Label copy = CopyLabel(label);
                bool hidesTrash = label.Id != "TRASH" && label.Id != "SPAM";
                List<StoredMessage> members = Messages.Values
                    .Where(m => m.LabelIds.Contains(label.Id) && !(hidesTrash && InTrashOrSpam(m)))
                    .ToList();
                List<StoredMessage> unread = members.Where(m => m.LabelIds.Contains("UNREAD")).ToList();
                copy.MessagesTotal = members.Count;
                copy.MessagesUnread = unread.Count;
                copy.ThreadsTotal = members.Select(m => m.ThreadId).Distinct().Count();
                copy.ThreadsUnread = unread.Select(m => m.ThreadId).Distinct().Count();
                return copy;
            }
        }

        internal static Data.Label CreateLabel(string userId, Data.Label body)
        {
            CheckUser(userId);
            if (body == null || String.IsNullOrWhiteSpace(body.Name))
                throw Error(HttpStatusCode.BadRequest, "Invalid label name");
            string name = body.Name.Trim();
            lock (Sync)
            {
                if (AllLabels().Any(l => String.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw Error(HttpStatusCode.Conflict, "Label name exists or conflicts");

                Data.Label label = new Data.Label
                {
                    Id = "Label_" + NewId(),
                    Name = name,
                    Type = "user",
                    LabelListVisibility = body.LabelListVisibility ?? "labelShow",
                    MessageListVisibility = body.MessageListVisibility ?? "show"
                };
                UserLabels.Add(label);
                return CopyLabel(label);
            }
        }

        // --Messages-------------------------------------------------------

        internal static Data.ListMessagesResponse ListMessages(string userId, Repeatable<string> labelIds, string q, string pageToken)
        {
            CheckUser(userId);
            lock (Sync)
            {
                List<string> wanted = new List<string>();
                if (labelIds != null)
                {
                    foreach (string id in labelIds)
                    {
                        Data.Label label = FindLabel(id);
                        if (label == null)
                            throw Error(HttpStatusCode.NotFound, "Invalid label: " + id);
                        wanted.Add(label.Id);
                    }
                }

                MailQuery query = new MailQuery(q ?? "");
                bool withTrash = wanted.Contains("TRASH") || wanted.Contains("SPAM") || query.AsksForTrashOrSpam;

                List<StoredMessage> found = Messages.Values
                    .Where(m => wanted.All(id => m.LabelIds.Contains(id)))
                    .Where(m => withTrash || !InTrashOrSpam(m))
                    .Where(m => query.Matches(m))
                    .OrderByDescending(m => m.InternalDate)
                    .ThenByDescending(m => m.Sequence)
                    .ToList();

                int start = 0;
                if (!String.IsNullOrEmpty(pageToken))
                {
                    if (!Int32.TryParse(pageToken, NumberStyles.None, CultureInfo.InvariantCulture, out start))
                        throw Error(HttpStatusCode.BadRequest, "Invalid pageToken");
                }

                List<Data.Message> page = found.Skip(start).Take(PageSize)
                    .Select(m => new Data.Message { Id = m.Id, ThreadId = m.ThreadId })
                    .ToList();
                int next = start + PageSize;

                return new Data.ListMessagesResponse
                {
                    Messages = page.Count > 0 ? page : null,
                    NextPageToken = next < found.Count ? next.ToString(CultureInfo.InvariantCulture) : null,
                    ResultSizeEstimate = found.Count
                };
            }
        }

        private static StoredMessage FindMessage(string id)
        {
            if (id != null && Messages.TryGetValue(id, out StoredMessage msg))
                return msg;
            throw Error(HttpStatusCode.NotFound, "Requested entity was not found.");
        }

        /// <summary>The message as Get answers it in the "full" format.</summary>
        private static Data.Message FullCopy(StoredMessage msg)
        {
            return new Data.Message
            {
                Id = msg.Id,
                ThreadId = msg.ThreadId,
                LabelIds = new List<string>(msg.LabelIds),
                Snippet = msg.Snippet,
                HistoryId = msg.HistoryId,
                InternalDate = msg.InternalDate,
                SizeEstimate = msg.SizeEstimate,
                Payload = CopyPart(msg.Payload)
            };
        }

        /// <summary>The message as Send, Insert and Modify answer it: ids and labels only.</summary>
        private static Data.Message MinimalCopy(StoredMessage msg)
        {
            return new Data.Message
            {
                Id = msg.Id,
                ThreadId = msg.ThreadId,
                LabelIds = new List<string>(msg.LabelIds)
            };
        }

        private static Data.MessagePart CopyPart(Data.MessagePart part)
        {
            if (part == null)
                return null;
            return new Data.MessagePart
            {
                PartId = part.PartId,
                MimeType = part.MimeType,
                Filename = part.Filename,
                Headers = part.Headers?.Select(h => new Data.MessagePartHeader { Name = h.Name, Value = h.Value }).ToList(),
                Body = part.Body == null ? null : new Data.MessagePartBody
                {
                    AttachmentId = part.Body.AttachmentId,
                    Size = part.Body.Size,
                    Data = part.Body.Data
                },
                Parts = part.Parts?.Select(CopyPart).ToList()
            };
        }

        internal static Data.Message GetMessage(string userId, string id)
        {
            CheckUser(userId);
            lock (Sync)
            {
                return FullCopy(FindMessage(id));
            }
        }

        /// <summary>
        /// Send (sent = true) and Insert. Send labels the message SENT, and INBOX as well when it is
        /// addressed to the signed-in user; Insert keeps the labels given in the body.
        /// </summary>
        internal static Data.Message AddMessage(string userId, Data.Message body, bool sent)
        {
            CheckUser(userId);
            if (body == null || String.IsNullOrEmpty(body.Raw))
                throw Error(HttpStatusCode.BadRequest, "'raw' RFC822 payload message string or uploading message via /upload/ URL required");

            MimeKit.MimeMessage mime = ParseRaw(body.Raw);
            string me = DirectoryService.SignedInEmail;
            List<string> labels = new List<string>();

            if (sent)
            {
                List<MimeKit.MailboxAddress> recipients = mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Concat(mime.Bcc.Mailboxes).ToList();
                if (recipients.Count == 0)
                    throw Error(HttpStatusCode.BadRequest, "Recipient address required");

                // The sender is the signed-in user when the message names none.
                if (mime.From.Count == 0)
                    mime.From.Add(new MimeKit.MailboxAddress("", me));

                labels.Add("SENT");
                if (recipients.Any(r => String.Equals(r.Address, me, StringComparison.OrdinalIgnoreCase)))
                    labels.Add("INBOX");
            }

            lock (Sync)
            {
                if (!sent && body.LabelIds != null)
                {
                    foreach (string id in body.LabelIds)
                    {
                        Data.Label label = FindLabel(id);
                        if (label == null)
                            throw Error(HttpStatusCode.BadRequest, "Invalid label: " + id);
                        if (!labels.Contains(label.Id))
                            labels.Add(label.Id);
                    }
                }

                StoredMessage msg = BuildStored(mime);
                msg.LabelIds = labels;
                // The real API threads a message only when its References or In-Reply-To header
                // and its Subject also fit the thread. This stub checks none of those headers; any
                // thread id already used by a stored message is accepted. An unknown id silently
                // starts a new thread named after the message's own id.
                msg.ThreadId = (body.ThreadId != null && Messages.Values.Any(m => m.ThreadId == body.ThreadId)) ? body.ThreadId : msg.Id;
                msg.Sequence = ++sequence;
                msg.HistoryId = ++historyId;
                msg.InternalDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Messages[msg.Id] = msg;
                return MinimalCopy(msg);
            }
        }

        internal static Data.Message ModifyMessage(string userId, string id, Data.ModifyMessageRequest body)
        {
            CheckUser(userId);
            if (body == null || ((body.AddLabelIds == null || body.AddLabelIds.Count == 0) && (body.RemoveLabelIds == null || body.RemoveLabelIds.Count == 0)))
                throw Error(HttpStatusCode.BadRequest, "No label add or removes specified");

            lock (Sync)
            {
                StoredMessage msg = FindMessage(id);
                List<string> add = ResolveLabels(body.AddLabelIds);
                List<string> remove = ResolveLabels(body.RemoveLabelIds);

                foreach (string labelId in add)
                {
                    if (!msg.LabelIds.Contains(labelId))
                        msg.LabelIds.Add(labelId);
                }
                foreach (string labelId in remove)
                    msg.LabelIds.Remove(labelId);

                msg.HistoryId = ++historyId;
                return MinimalCopy(msg);
            }
        }

        private static List<string> ResolveLabels(IList<string> ids)
        {
            List<string> result = new List<string>();
            if (ids == null)
                return result;
            foreach (string id in ids)
            {
                Data.Label label = FindLabel(id);
                if (label == null)
                    throw Error(HttpStatusCode.BadRequest, "Invalid label: " + id);
                result.Add(label.Id);
            }
            return result;
        }

        internal static void BatchDelete(string userId, Data.BatchDeleteMessagesRequest body)
        {
            CheckUser(userId);
            if (body == null || body.Ids == null || body.Ids.Count == 0 || body.Ids.Any(String.IsNullOrEmpty))
                throw Error(HttpStatusCode.BadRequest, "Invalid ids");
            lock (Sync)
            {
                foreach (string id in body.Ids)
                    Messages.Remove(id);
            }
        }

        internal static Data.MessagePartBody GetAttachment(string userId, string messageId, string id)
        {
            CheckUser(userId);
            lock (Sync)
            {
                StoredMessage msg = FindMessage(messageId);
                if (id == null || !msg.Attachments.TryGetValue(id, out byte[] data))
                    throw Error(HttpStatusCode.NotFound, "Requested entity was not found.");
                return new Data.MessagePartBody { AttachmentId = id, Size = data.Length, Data = Base64Url(data) };
            }
        }

        // --MIME-------------------------------------------------------------

        private static MimeKit.MimeMessage ParseRaw(string raw)
        {
            byte[] bytes;
            try
            {
                string text = Regex.Replace(raw, @"\s", "").Replace('-', '+').Replace('_', '/').TrimEnd('=');
                if (text.Length % 4 == 1)
                    throw new FormatException();
                text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
                bytes = Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                throw Error(HttpStatusCode.BadRequest, "Invalid value for ByteString: " + raw);
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    return MimeKit.MimeMessage.Load(stream);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is MimeKit.ParseException)
            {
                throw Error(HttpStatusCode.BadRequest, "Invalid RFC 822 message: " + ex.Message);
            }
        }

        /// <summary>Base64url with its '=' padding, as Gmail gives body and attachment data.</summary>
        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');

        /// <summary>Makes the stored form of a parsed message: payload tree, attachments, search texts.</summary>
        private static StoredMessage BuildStored(MimeKit.MimeMessage mime)
        {
            byte[] raw;
            using (MemoryStream stream = new MemoryStream())
            {
                mime.WriteTo(stream);
                raw = stream.ToArray();
            }

            // The top part's headers are all of the message's headers, in their written order.
            MimeKit.HeaderList topHeaders;
            using (MemoryStream stream = new MemoryStream(raw))
            {
                topHeaders = MimeKit.HeaderList.Load(stream);
            }

            StoredMessage msg = new StoredMessage
            {
                Id = NewId(),
                Attachments = new Dictionary<string, byte[]>(),
                FileNames = new List<string>(),
                SizeEstimate = raw.Length
            };
            msg.Payload = BuildPart(mime.Body, topHeaders, "", msg);

            string text = mime.TextBody;
            if (text == null && mime.HtmlBody != null)
                text = WebUtility.HtmlDecode(Regex.Replace(mime.HtmlBody, "<[^>]*>", " "));
            text = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            string snippet = text.Length > 200 ? text.Substring(0, 200) : text;
            msg.Snippet = snippet.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

            msg.From = AddressText(mime.From);
            msg.To = AddressText(mime.To);
            msg.Cc = AddressText(mime.Cc);
            msg.Bcc = AddressText(mime.Bcc);
            msg.DeliveredTo = (String.Join(" ", mime.Headers.Where(h => h.Field.Equals("Delivered-To", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value))
                + " " + msg.To + " " + msg.Cc + " " + msg.Bcc).ToLowerInvariant();
            msg.Subject = (mime.Subject ?? "").ToLowerInvariant();
            msg.MessageIdHeader = (mime.MessageId ?? "").ToLowerInvariant();
            msg.ListId = (mime.Headers["List-Id"] ?? "").ToLowerInvariant();
            msg.AllText = String.Join(" ", msg.Subject, msg.From, msg.To, msg.Cc, msg.Bcc, text.ToLowerInvariant(), String.Join(" ", msg.FileNames));
            return msg;
        }

        private static string AddressText(MimeKit.InternetAddressList list)
        {
            return String.Join(", ", list.Mailboxes.Select(m => (m.Name ?? "") + " <" + m.Address + ">")).ToLowerInvariant();
        }

        private static Data.MessagePart BuildPart(MimeKit.MimeEntity entity, MimeKit.HeaderList headers, string partId, StoredMessage msg)
        {
            Data.MessagePart part = new Data.MessagePart
            {
                PartId = partId,
                MimeType = entity.ContentType.MimeType.ToLowerInvariant(),
                Filename = "",
                Headers = headers.Select(h => new Data.MessagePartHeader { Name = h.Field, Value = h.Value }).ToList()
            };

            if (entity is MimeKit.Multipart multipart)
            {
                part.Body = new Data.MessagePartBody { Size = 0 };
                part.Parts = new List<Data.MessagePart>();
                string prefix = partId == "" ? "" : partId + ".";
                for (int i = 0; i < multipart.Count; i++)
                    part.Parts.Add(BuildPart(multipart[i], multipart[i].Headers, prefix + i.ToString(CultureInfo.InvariantCulture), msg));
                return part;
            }

            byte[] data;
            string fileName;
            using (MemoryStream stream = new MemoryStream())
            {
                if (entity is MimeKit.MimePart leaf)
                {
                    leaf.Content?.DecodeTo(stream);
                    fileName = leaf.FileName;
                }
                else
                {
                    if (entity is MimeKit.MessagePart attached)
                        attached.Message?.WriteTo(stream);
                    fileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
                }
                data = stream.ToArray();
            }

            if (!String.IsNullOrEmpty(fileName))
            {
                string attachmentId = "ANGjd" + NewId();
                msg.Attachments[attachmentId] = data;
                msg.FileNames.Add(fileName.ToLowerInvariant());
                part.Filename = fileName;
                part.Body = new Data.MessagePartBody { AttachmentId = attachmentId, Size = data.Length };
            }
            else
            {
                // As Gmail does, an empty body has a size and no data.
                part.Body = new Data.MessagePartBody { Size = data.Length, Data = data.Length > 0 ? Base64Url(data) : null };
            }
            return part;
        }

        // --Search helpers used by MailQuery---------------------------------

        /// <summary>The ids of the labels that a "label:" value names, by name or id.</summary>
        internal static List<string> LabelIdsNamed(string value)
        {
            string wanted = NormalizeLabelName(value);
            // Gmail's yellow star is the STARRED label.
            if (wanted == "^ss-sy")
                wanted = "starred";
            return AllLabels()
                .Where(l => NormalizeLabelName(l.Name) == wanted || NormalizeLabelName(l.Id) == wanted)
                .Select(l => l.Id)
                .ToList();
        }

        private static string NormalizeLabelName(string name) => Regex.Replace((name ?? "").ToLowerInvariant(), "[ /_-]+", "-");
    }

    /// <summary>
    /// A Gmail search query: words and "quoted phrases" match anywhere in the message, operator
    /// terms (from:, to:, cc:, bcc:, subject:, label:, in:, is:, has:, filename:, after:, before:,
    /// older:, newer:, older_than:, newer_than:, larger:, smaller:, size:, rfc822msgid:, list:,
    /// deliveredto:, category:) match their field; terms are joined by AND, or by OR, can be
    /// negated with '-' and grouped with parentheses or braces.
    /// </summary>
    internal class MailQuery
    {
        private readonly string text;
        private int pos;
        private readonly Func<StoredMessage, bool> predicate;

        public MailQuery(string query)
        {
            text = query;
            predicate = ParseSequence(')');
        }

        /// <summary>True when the query names trash or spam, so that those are not left out.</summary>
        public bool AsksForTrashOrSpam { get; private set; }

        public bool Matches(StoredMessage msg) => predicate(msg);

        private void SkipSpaces()
        {
            while (pos < text.Length && Char.IsWhiteSpace(text[pos]))
                pos++;
        }

        /// <summary>Terms up to the closing character (or the end), all of which must match.</summary>
        private Func<StoredMessage, bool> ParseSequence(char close)
        {
            List<Func<StoredMessage, bool>> terms = new List<Func<StoredMessage, bool>>();
            while (true)
            {
                SkipSpaces();
                if (pos >= text.Length)
                    break;
                if (text[pos] == close)
                {
                    pos++;
                    break;
                }
                if (text[pos] == ')' || text[pos] == '}')
                {
                    pos++;
                    continue;
                }
                terms.Add(ParseOr());
            }
            return m => terms.All(t => t(m));
        }

        private Func<StoredMessage, bool> ParseOr()
        {
            List<Func<StoredMessage, bool>> choices = new List<Func<StoredMessage, bool>> { ParseUnary() };
            while (true)
            {
                int saved = pos;
                SkipSpaces();
                if (pos + 2 <= text.Length && text.Substring(pos, 2) == "OR"
                    && (pos + 2 == text.Length || Char.IsWhiteSpace(text[pos + 2]) || text[pos + 2] == '(' || text[pos + 2] == '"'))
                {
                    pos += 2;
                    SkipSpaces();
                    choices.Add(ParseUnary());
                }
                else
                {
                    pos = saved;
                    break;
                }
            }
            if (choices.Count == 1)
                return choices[0];
            return m => choices.Any(c => c(m));
        }

        private Func<StoredMessage, bool> ParseUnary()
        {
            SkipSpaces();
            if (pos >= text.Length)
                return m => true;

            char c = text[pos];
            if (c == '-')
            {
                pos++;
                Func<StoredMessage, bool> inner = ParseUnary();
                return m => !inner(m);
            }
            if (c == '+')
            {
                pos++;
                return ParseUnary();
            }
            if (c == '(')
            {
                pos++;
                return ParseSequence(')');
            }
            if (c == '{')
            {
                // Braces hold alternatives: any one of them matches.
                pos++;
                List<Func<StoredMessage, bool>> choices = new List<Func<StoredMessage, bool>>();
                while (true)
                {
                    SkipSpaces();
                    if (pos >= text.Length)
                        break;
                    if (text[pos] == '}')
                    {
                        pos++;
                        break;
                    }
                    choices.Add(ParseUnary());
                }
                return m => choices.Count == 0 || choices.Any(ch => ch(m));
            }
            if (c == '"')
            {
                string phrase = ReadQuoted();
                return FreeText(phrase);
            }

            string word = ReadWord();
            if (word == "AROUND")
            {
                // A proximity operator: "a AROUND 5 b" needs both words, which the terms around
                // it already ask for. The distance is skipped.
                int saved = pos;
                SkipSpaces();
                string distance = ReadWord();
                if (!distance.All(Char.IsDigit) || distance.Length == 0)
                    pos = saved;
                return m => true;
            }

            int colon = word.IndexOf(':');
            if (colon > 0)
            {
                string op = word.Substring(0, colon).ToLowerInvariant();
                string value = word.Substring(colon + 1);
                List<string> values;
                if (value.Length == 0 && pos < text.Length && text[pos] == '"')
                {
                    values = new List<string> { ReadQuoted() };
                }
                else if (value.Length == 0 && pos < text.Length && (text[pos] == '(' || text[pos] == '{'))
                {
                    char close = text[pos] == '(' ? ')' : '}';
                    int end = text.IndexOf(close, pos + 1);
                    string inside = end < 0 ? text.Substring(pos + 1) : text.Substring(pos + 1, end - pos - 1);
                    pos = end < 0 ? text.Length : end + 1;
                    values = inside.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim('"')).ToList();
                    if (close == '}')
                    {
                        List<Func<StoredMessage, bool>> any = values.Select(v => Term(op, v) ?? FreeText(v)).ToList();
                        return m => any.Count == 0 || any.Any(t => t(m));
                    }
                }
                else
                {
                    values = new List<string> { value };
                }

                List<Func<StoredMessage, bool>> terms = new List<Func<StoredMessage, bool>>();
                foreach (string v in values)
                {
                    Func<StoredMessage, bool> term = Term(op, v);
                    if (term == null)
                        return FreeText(word);
                    terms.Add(term);
                }
                return m => terms.All(t => t(m));
            }

            return FreeText(word);
        }

        private string ReadQuoted()
        {
            pos++;
            int end = text.IndexOf('"', pos);
            string phrase = end < 0 ? text.Substring(pos) : text.Substring(pos, end - pos);
            pos = end < 0 ? text.Length : end + 1;
            return phrase;
        }

        private string ReadWord()
        {
            int start = pos;
            while (pos < text.Length && !Char.IsWhiteSpace(text[pos]) && text[pos] != '(' && text[pos] != ')'
                && text[pos] != '{' && text[pos] != '}' && text[pos] != '"')
            {
                pos++;
            }
            return text.Substring(start, pos - start);
        }

        private static Func<StoredMessage, bool> FreeText(string words)
        {
            string phrase = Regex.Replace(words.ToLowerInvariant(), @"\s+", " ").Trim();
            if (phrase.Length == 0)
                return m => true;
            return m => m.AllText.Contains(phrase);
        }

        private static Func<StoredMessage, bool> Contains(Func<StoredMessage, string> field, string value)
        {
            string v = value.ToLowerInvariant();
            if (v == "me")
                v = DirectoryService.SignedInEmail.ToLowerInvariant();
            return m => field(m).Contains(v);
        }

        private static Func<StoredMessage, bool> HasLabel(string labelId) => m => m.LabelIds.Contains(labelId);

        /// <summary>The test for one operator term, or null when the operator is not known.</summary>
        private Func<StoredMessage, bool> Term(string op, string value)
        {
            string v = value.ToLowerInvariant();
            switch (op)
            {
                case "from":
                    return Contains(m => m.From, value);
                case "to":
                    return Contains(m => m.To, value);
                case "cc":
                    return Contains(m => m.Cc, value);
                case "bcc":
                    return Contains(m => m.Bcc, value);
                case "deliveredto":
                    return Contains(m => m.DeliveredTo, value);
                case "subject":
                    return m => m.Subject.Contains(v);
                case "filename":
                    return m => m.FileNames.Any(f => f.Contains(v));
                case "rfc822msgid":
                    return m => m.MessageIdHeader == v.Trim('<', '>');
                case "list":
                    return m => m.ListId.Contains(v);

                case "label":
                case "l":
                case "in":
                case "is":
                    return LabelTerm(op, v);

                case "has":
                    switch (v)
                    {
                        case "attachment":
                            return m => m.FileNames.Count > 0;
                        case "userlabels":
                            return m => m.LabelIds.Any(id => id.StartsWith("Label_", StringComparison.Ordinal));
                        case "nouserlabels":
                            return m => !m.LabelIds.Any(id => id.StartsWith("Label_", StringComparison.Ordinal));
                        case "yellow-star":
                            return HasLabel("STARRED");
                        default:
                            return m => false;
                    }

                case "category":
                    return HasLabel("CATEGORY_" + value.ToUpperInvariant());

                case "after":
                case "newer":
                    {
                        long? bound = DateBound(v);
                        return m => bound.HasValue && m.InternalDate >= bound.Value;
                    }
                case "before":
                case "older":
                    {
                        long? bound = DateBound(v);
                        return m => bound.HasValue && m.InternalDate < bound.Value;
                    }
                case "older_than":
                case "newer_than":
                    {
                        long? bound = AgeBound(v);
                        if (op == "older_than")
                            return m => bound.HasValue && m.InternalDate < bound.Value;
                        return m => bound.HasValue && m.InternalDate >= bound.Value;
                    }

                case "size":
                case "larger":
                    {
                        long? size = SizeValue(v);
                        return m => size.HasValue && m.SizeEstimate > size.Value;
                    }
                case "smaller":
                    {
                        long? size = SizeValue(v);
                        return m => size.HasValue && m.SizeEstimate < size.Value;
                    }

                default:
                    return null;
            }
        }

        private Func<StoredMessage, bool> LabelTerm(string op, string v)
        {
            if (op == "in" && (v == "anywhere" || v == "all"))
            {
                AsksForTrashOrSpam = true;
                return m => true;
            }
            if (op == "is" && v == "read")
                return m => !m.LabelIds.Contains("UNREAD");
            if (op == "in" && v == "drafts")
                v = "draft";

            List<string> ids = GmailStoreLabels(v);
            if (ids.Contains("TRASH") || ids.Contains("SPAM"))
                AsksForTrashOrSpam = true;
            return m => ids.Any(id => m.LabelIds.Contains(id));
        }

        private static List<string> GmailStoreLabels(string name) => GmailStore.LabelIdsNamed(name);

        /// <summary>An after:/before: bound in Unix milliseconds: Unix seconds, or a date (local midnight).</summary>
        private static long? DateBound(string value)
        {
            if (value.Length > 0 && value.All(Char.IsDigit) && Int64.TryParse(value, out long seconds))
                return seconds * 1000;
            string[] formats = { "yyyy/M/d", "yyyy-M-d", "M/d/yyyy", "yyyy/MM/dd", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime date))
                return new DateTimeOffset(date).ToUnixTimeMilliseconds();
            return null;
        }

        /// <summary>The bound of older_than:/newer_than: ("3d", "2m", "1y") in Unix milliseconds.</summary>
        private static long? AgeBound(string value)
        {
            Match match = Regex.Match(value, @"^(\d+)([dmy])$");
            if (!match.Success)
                return null;
            int n = Int32.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset bound = match.Groups[2].Value == "d" ? now.AddDays(-n)
                : match.Groups[2].Value == "m" ? now.AddMonths(-n) : now.AddYears(-n);
            return bound.ToUnixTimeMilliseconds();
        }

        /// <summary>A size in bytes, with an optional K or M suffix.</summary>
        private static long? SizeValue(string value)
        {
            Match match = Regex.Match(value, @"^(\d+)([km]?)b?$");
            if (!match.Success)
                return null;
            long n = Int64.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            if (match.Groups[2].Value == "k")
                n *= 1024;
            else if (match.Groups[2].Value == "m")
                n *= 1024 * 1024;
            return n;
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>
    /// The real Label class also has a Color property. It is missing here, so label colours can be
    /// neither set nor read.
    /// </summary>
    public class Label
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string LabelListVisibility { get; set; }
        public string MessageListVisibility { get; set; }
        public int? MessagesTotal { get; set; }
        public int? MessagesUnread { get; set; }
        public int? ThreadsTotal { get; set; }
        public int? ThreadsUnread { get; set; }
        public string ETag { get; set; }
    }

    public class ListLabelsResponse
    {
        public IList<Label> Labels { get; set; }
    }

    public class Message
    {
        public string Id { get; set; }
        public string ThreadId { get; set; }
        public IList<string> LabelIds { get; set; }
        public string Snippet { get; set; }
        public ulong? HistoryId { get; set; }
        public long? InternalDate { get; set; }
        public MessagePart Payload { get; set; }
        public int? SizeEstimate { get; set; }
        public string Raw { get; set; }
        public string ETag { get; set; }
    }

    public class MessagePart
    {
        public string PartId { get; set; }
        public string MimeType { get; set; }
        public string Filename { get; set; }
        public IList<MessagePartHeader> Headers { get; set; }
        public MessagePartBody Body { get; set; }
        public IList<MessagePart> Parts { get; set; }
        public string ETag { get; set; }
    }

    public class MessagePartBody
    {
        public string AttachmentId { get; set; }
        public int? Size { get; set; }
        public string Data { get; set; }
    }

    public class MessagePartHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ListMessagesResponse
    {
        public IList<Message> Messages { get; set; }
        public string NextPageToken { get; set; }
        public long? ResultSizeEstimate { get; set; }
    }

    public class ModifyMessageRequest
    {
        public IList<string> AddLabelIds { get; set; }
        public IList<string> RemoveLabelIds { get; set; }
    }

    public class BatchDeleteMessagesRequest
    {
        public IList<string> Ids { get; set; }
    }
}
