// Stand-in for the Google.Apis.PeopleService.v1 client library, which no registry here serves.
// It works in-process: one shared store of contacts (people/<id>) and contact groups
// (contactGroups/<id>), shared by every PeopleServiceService instance. The system groups
// (myContacts, starred, friends, family, coworkers) always exist; every contact created is a
// member of myContacts. Callers get copies, never the stored objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService
    {
        /// <summary>
        /// The initializer is ignored here, so credentials, the application name and HTTP settings
        /// have no effect and no request leaves the process. The library's service builds its HTTP
        /// client from the initializer instead.
        /// </summary>
        public PeopleServiceService(BaseClientService.Initializer initializer)
        {
            People = new PeopleResource();
            ContactGroups = new ContactGroupsResource();
        }

        public PeopleResource People { get; }

        public ContactGroupsResource ContactGroups { get; }

        public static class Scope
        {
            public const string Contacts = "https://www.googleapis.com/auth/contacts";
        }
    }

    /// <summary>The process-wide store behind every PeopleServiceService.</summary>
    internal static class PeopleStore
    {
        internal const string PersonPrefix = "people/";
        internal const string GroupPrefix = "contactGroups/";
        internal const string MyContacts = "myContacts";

        internal static readonly object Lock = new object();

        private class StoredPerson
        {
            public Person Data;
            public long Seq;    // last-modified order
        }

        private static readonly Dictionary<string, StoredPerson> persons = new Dictionary<string, StoredPerson>();
        private static readonly List<ContactGroup> groups = new List<ContactGroup>();
        private static long seq;

        /// <summary>Every person field name that a field mask may carry.</summary>
        private static readonly HashSet<string> personFieldNames = new HashSet<string>
        {
            "addresses", "ageRanges", "biographies", "birthdays", "braggingRights", "calendarUrls", "clientData",
            "coverPhotos", "emailAddresses", "events", "externalIds", "genders", "imClients", "interests", "locales",
            "locations", "memberships", "metadata", "miscKeywords", "names", "nicknames", "occupations",
            "organizations", "phoneNumbers", "photos", "relations", "relationshipInterests", "relationshipStatuses",
            "residences", "sipAddresses", "skills", "taglines", "urls", "userDefined"
        };

        /// <summary>Fields that only the server writes.</summary>
        private static readonly HashSet<string> readOnlyFieldNames = new HashSet<string> { "metadata", "photos", "coverPhotos" };

        static PeopleStore()
        {
            string now = Rfc3339(DateTime.UtcNow);
            string[,] system =
            {
                { MyContacts, "My Contacts" },
                { "starred", "Starred" },
                { "friends", "Friends" },
                { "family", "Family" },
                { "coworkers", "Coworkers" },
            };
            for (int i = 0; i < system.GetLength(0); i++)
            {
                groups.Add(new ContactGroup
                {
                    ResourceName = GroupPrefix + system[i, 0],
                    ETag = NewETag(),
                    Name = system[i, 0],
                    FormattedName = system[i, 1],
                    GroupType = "SYSTEM_CONTACT_GROUP",
                    Metadata = new ContactGroupMetadata { UpdateTime = now },
                });
            }
        }

        internal static GoogleApiException Error(HttpStatusCode code, string message)
        {
            return new GoogleApiException("people", message) { HttpStatusCode = code };
        }

        internal static string NewETag() => "%" + Guid.NewGuid().ToString("N");

        internal static string Rfc3339(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        internal static T Copy<T>(T value) => value == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        // ---------------------------------------------------------------- field masks

        private static PropertyInfo PersonProperty(string field)
        {
            string name = Char.ToUpperInvariant(field[0]) + field.Substring(1);
            return typeof(Person).GetProperty(name);
        }

        /// <summary>Splits a comma-separated person field mask; 400 when it is empty or names an unknown field.</summary>
        internal static HashSet<string> ParseMask(string mask, string paramName)
        {
            if (String.IsNullOrWhiteSpace(mask))
                throw Error(HttpStatusCode.BadRequest, paramName + " mask is required. Please specify one or more valid paths.");
            var fields = new HashSet<string>();
            foreach (string part in mask.Split(','))
            {
                string field = part.Trim();
                if (field.StartsWith("person."))
                    field = field.Substring("person.".Length);
                if (!personFieldNames.Contains(field))
                    throw Error(HttpStatusCode.BadRequest, "Invalid " + paramName + " mask path: \"" + part.Trim() + "\".");
                fields.Add(field);
            }
            return fields;
        }

        /// <summary>A copy of the person carrying only the masked fields (resource name and ETag always).</summary>
        private static Person Project(Person stored, HashSet<string> fields)
        {
            Person copy = Copy(stored);
            foreach (PropertyInfo prop in typeof(Person).GetProperties())
            {
                if (prop.Name == nameof(Person.ResourceName) || prop.Name == nameof(Person.ETag))
                    continue;
                string field = Char.ToLowerInvariant(prop.Name[0]) + prop.Name.Substring(1);
                if (fields != null && !fields.Contains(field))
                    prop.SetValue(copy, null);
            }
            return copy;
        }

        // ---------------------------------------------------------------- lookups

        private static StoredPerson FindPerson(string resourceName)
        {
            if (String.IsNullOrEmpty(resourceName) || !resourceName.StartsWith(PersonPrefix) || resourceName.Length == PersonPrefix.Length)
                throw Error(HttpStatusCode.BadRequest, "Resource name \"" + resourceName + "\" is not a valid person resource name.");
            if (!persons.TryGetValue(resourceName, out StoredPerson sp))
                throw Error(HttpStatusCode.NotFound, "Requested entity was not found: " + resourceName);
            return sp;
        }

        private static ContactGroup FindGroup(string resourceName)
        {
            if (String.IsNullOrEmpty(resourceName) || !resourceName.StartsWith(GroupPrefix) || resourceName.Length == GroupPrefix.Length)
                throw Error(HttpStatusCode.BadRequest, "Resource name \"" + resourceName + "\" is not a valid contact group resource name.");
            ContactGroup group = groups.FirstOrDefault(g => g.ResourceName == resourceName);
            if (group == null)
                throw Error(HttpStatusCode.NotFound, "Requested entity was not found: " + resourceName);
            return group;
        }

        private static string GroupId(ContactGroup group) => group.ResourceName.Substring(GroupPrefix.Length);

        private static bool IsMember(Person person, string groupId)
        {
            return person.Memberships != null
                && person.Memberships.Any(m => m.ContactGroupMembership != null && m.ContactGroupMembership.ContactGroupId == groupId);
        }

        private static List<string> MembersOf(ContactGroup group)
        {
            string id = GroupId(group);
            return persons.Values.Where(sp => IsMember(sp.Data, id)).OrderBy(sp => sp.Seq).Select(sp => sp.Data.ResourceName).ToList();
        }

        /// <summary>A copy of the group with MemberCount, and up to maxMembers member names when asked.</summary>
        private static ContactGroup GroupCopy(ContactGroup group, int maxMembers)
        {
            ContactGroup copy = Copy(group);
            List<string> members = MembersOf(group);
            // The real service leaves a zero count out of its answer, so it reads as null.
            copy.MemberCount = members.Count > 0 ? members.Count : (int?)null;
            copy.MemberResourceNames = (maxMembers > 0 && members.Count > 0) ? members.Take(maxMembers).ToList() : null;
            return copy;
        }

        // ---------------------------------------------------------------- people

        internal static Person GetPerson(string resourceName, string personFields)
        {
            lock (Lock)
            {
                HashSet<string> fields = ParseMask(personFields, "personFields");
                return Project(FindPerson(resourceName).Data, fields);
            }
        }

        internal static List<Person> GetPeople(IList<string> resourceNames, string personFields)
        {
            lock (Lock)
            {
                if (resourceNames == null || resourceNames.Count == 0)
                    throw Error(HttpStatusCode.BadRequest, "resourceNames must be set.");
                if (resourceNames.Count > 200)
                    throw Error(HttpStatusCode.BadRequest, "At most 200 resource names may be requested at once.");
                HashSet<string> fields = ParseMask(personFields, "personFields");
                return resourceNames.Select(rn => Project(FindPerson(rn).Data, fields)).ToList();
            }
        }

        /// <summary>One page of the user's contacts, least recently modified first.</summary>
        internal static List<Person> ListConnections(string resourceName, string personFields, string pageToken, out string nextPageToken)
        {
            // The page size is fixed at 100 and the list request has no PageSize property, unlike
            // the library's list request. The next-page token is the decimal offset of the next
            // contact: with 250 contacts, pages start at 0, 100 and 200, and the third page gives
            // a null token because 200 + 100 is not below 250.
            const int pageSize = 100;
            lock (Lock)
            {
                if (resourceName != PersonPrefix + "me")
                    throw Error(HttpStatusCode.BadRequest, "Connections can only be listed for \"people/me\".");
                HashSet<string> fields = ParseMask(personFields, "personFields");
                int start = ParsePageToken(pageToken);
                List<StoredPerson> all = persons.Values.OrderBy(sp => sp.Seq).ToList();
                List<Person> page = all.Skip(start).Take(pageSize).Select(sp => Project(sp.Data, fields)).ToList();
                nextPageToken = (start + pageSize < all.Count) ? (start + pageSize).ToString() : null;
                return page;
            }
        }

        internal static int ParsePageToken(string pageToken)
        {
            if (String.IsNullOrEmpty(pageToken))
                return 0;
            if (!Int32.TryParse(pageToken, out int start) || start < 0)
                throw Error(HttpStatusCode.BadRequest, "Invalid page token: " + pageToken);
            return start;
        }

        internal static Person CreateContact(Person body)
        {
            lock (Lock)
            {
                if (body == null)
                    throw Error(HttpStatusCode.BadRequest, "A person is required.");
                Person person = Copy(body);
                person.ResourceName = PersonPrefix + "c" + Guid.NewGuid().ToString("N");
                person.ETag = NewETag();
                person.Photos = null;
                person.Memberships = NormaliseMemberships(person.Memberships);
                if (!IsMember(person, MyContacts))
                    person.Memberships.Insert(0, NewMembership(MyContacts));
                Normalise(person, null);
                persons[person.ResourceName] = new StoredPerson { Data = person, Seq = ++seq };
                return Copy(person);
            }
        }

        internal static Person UpdateContact(Person body, string resourceName, string updatePersonFields)
        {
            lock (Lock)
            {
                StoredPerson sp = FindPerson(resourceName);
                if (body == null)
                    throw Error(HttpStatusCode.BadRequest, "A person is required.");
                HashSet<string> fields = ParseMask(updatePersonFields, "updatePersonFields");
                foreach (string field in fields)
                {
                    if (readOnlyFieldNames.Contains(field))
                        throw Error(HttpStatusCode.BadRequest, "updatePersonFields mask path \"" + field + "\" is read-only.");
                }
                if (String.IsNullOrEmpty(body.ETag))
                    throw Error(HttpStatusCode.BadRequest, "Request must set person.etag for the contact being updated.");
                if (body.ETag != sp.Data.ETag)
                    throw Error(HttpStatusCode.BadRequest, "failedPrecondition: person.etag is different than the current person.etag. Clear local cache and get the latest person.");

                Person previous = sp.Data;
                Person updated = Copy(previous);
                Person given = Copy(body);
                foreach (string field in fields)
                {
                    // A mask field that ParseMask accepts but Person has no property for, such as
                    // "calendarUrls" or "clientData", gives a null PropertyInfo. It is passed over
                    // without error and nothing is stored for it, whereas the service stores such
                    // fields.
                    PropertyInfo prop = PersonProperty(field);
                    if (prop != null)
                        prop.SetValue(updated, prop.GetValue(given));
                }
                if (fields.Contains("memberships"))
                    updated.Memberships = NormaliseMemberships(updated.Memberships);
                updated.ETag = NewETag();
                Normalise(updated, previous);
                sp.Data = updated;
                sp.Seq = ++seq;
                return Copy(updated);
            }
        }

        internal static void DeleteContact(string resourceName)
        {
            lock (Lock)
            {
                FindPerson(resourceName);
                // The person's group memberships live on the person, so they go with it.
                persons.Remove(resourceName);
            }
        }

        private static Membership NewMembership(string groupId)
        {
            return new Membership
            {
                ContactGroupMembership = new ContactGroupMembership
                {
                    ContactGroupId = groupId,
                    ContactGroupResourceName = GroupPrefix + groupId,
                }
            };
        }

        /// <summary>Checks the contact group memberships a caller wrote (400 for unknown groups) and fills both id forms.</summary>
        private static List<Membership> NormaliseMemberships(IList<Membership> given)
        {
            var result = new List<Membership>();
            if (given == null)
                return result;
            foreach (Membership m in given)
            {
                if (m?.ContactGroupMembership == null)
                    continue;   // domain memberships are the server's to set
                string rn = m.ContactGroupMembership.ContactGroupResourceName;
                if (String.IsNullOrEmpty(rn) && !String.IsNullOrEmpty(m.ContactGroupMembership.ContactGroupId))
                    rn = GroupPrefix + m.ContactGroupMembership.ContactGroupId;
                ContactGroup group = groups.FirstOrDefault(g => g.ResourceName == rn);
                if (group == null)
                    throw Error(HttpStatusCode.BadRequest, "Invalid contact group membership: " + (rn ?? "(none)"));
                if (!result.Any(r => r.ContactGroupMembership.ContactGroupResourceName == rn))
                    result.Add(NewMembership(GroupId(group)));
            }
            return result;
        }

        /// <summary>Fills the values the server derives: display names, formatted addresses, primary flags.</summary>
        private static void Normalise(Person person, Person previous)
        {
            if (person.Names != null)
            {
                for (int i = 0; i < person.Names.Count; i++)
                {
                    Name name = person.Names[i];
                    if (name == null)
                        continue;
                    Name prev = (previous?.Names != null && i < previous.Names.Count) ? previous.Names[i] : null;
                    ParseUnstructured(name);
                    string structured = Join(" ", name.HonorificPrefix, name.GivenName, name.MiddleName, name.FamilyName, name.HonorificSuffix);
                    // A display name the caller wrote is kept; one merely echoed back from a read is
                    // recomputed, so it follows changes to the name parts.
                    bool displaySet = name.DisplayName != null && (prev == null || name.DisplayName != prev.DisplayName);
                    if (!displaySet)
                    {
                        bool unstructuredSet = name.UnstructuredName != null && (prev == null || name.UnstructuredName != prev.UnstructuredName);
                        name.DisplayName = (structured != "" && !unstructuredSet) ? structured : (name.UnstructuredName ?? structured);
                    }
                    if (name.UnstructuredName == null || (prev != null && name.UnstructuredName == prev.UnstructuredName))
                        name.UnstructuredName = name.DisplayName;
                    bool lastFirstSet = name.DisplayNameLastFirst != null && (prev == null || name.DisplayNameLastFirst != prev.DisplayNameLastFirst);
                    if (!lastFirstSet)
                    {
                        string given = Join(" ", name.HonorificPrefix, name.GivenName, name.MiddleName);
                        string family = Join(", ", Join(" ", name.FamilyName, name.HonorificSuffix), given);
                        name.DisplayNameLastFirst = String.IsNullOrEmpty(name.FamilyName) ? name.DisplayName : family;
                    }
                }
            }
            if (person.Addresses != null)
            {
                foreach (Address addr in person.Addresses)
                {
                    if (addr == null || !String.IsNullOrEmpty(addr.FormattedValue))
                        continue;
                    addr.FormattedValue = Join("\n",
                        addr.PoBox, addr.StreetAddress, addr.ExtendedAddress,
                        Join(" ", Join(", ", addr.City, addr.Region), addr.PostalCode),
                        addr.Country ?? addr.CountryCode);
                }
            }
            if (person.ImClients != null)
            {
                for (int i = 0; i < person.ImClients.Count; i++)
                {
                    if (person.ImClients[i] != null && person.ImClients[i].Metadata == null)
                        person.ImClients[i].Metadata = new FieldMetadata { Primary = (i == 0) };
                }
            }
        }

        /// <summary>
        /// A name written only as free text gets its parts from it, as the real service does:
        /// "Ann Marie Lee" gives given name "Ann", middle name "Marie" and family name "Lee".
        /// </summary>
        private static void ParseUnstructured(Name name)
        {
            if (Join("", name.HonorificPrefix, name.GivenName, name.MiddleName, name.FamilyName, name.HonorificSuffix) != "")
                return;
            string text = name.UnstructuredName ?? name.DisplayName;
            if (String.IsNullOrWhiteSpace(text))
                return;
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            name.GivenName = words[0];
            if (words.Length > 1)
                name.FamilyName = words[words.Length - 1];
            if (words.Length > 2)
                name.MiddleName = String.Join(" ", words, 1, words.Length - 2);
        }

        private static string Join(string separator, params string[] parts)
        {
            return String.Join(separator, parts.Where(p => !String.IsNullOrEmpty(p)));
        }

        // ---------------------------------------------------------------- contact groups

        internal static List<ContactGroup> ListGroups(string pageToken, out string nextPageToken)
        {
            // The page size is fixed at 30 and the list request has no PageSize to set, unlike the
            // library's list request. With only the five system groups, the first page holds them
            // all and the token is null, because 0 + 30 is not below 5.
            const int pageSize = 30;
            lock (Lock)
            {
                int start = ParsePageToken(pageToken);
                List<ContactGroup> page = groups.Skip(start).Take(pageSize).Select(g => GroupCopy(g, 0)).ToList();
                nextPageToken = (start + pageSize < groups.Count) ? (start + pageSize).ToString() : null;
                return page;
            }
        }

        internal static ContactGroup GetGroup(string resourceName, int? maxMembers)
        {
            lock (Lock)
            {
                if (maxMembers < 0)
                    throw Error(HttpStatusCode.BadRequest, "maxMembers must not be negative.");
                return GroupCopy(FindGroup(resourceName), maxMembers ?? 0);
            }
        }

        internal static ContactGroup CreateGroup(CreateContactGroupRequest body)
        {
            lock (Lock)
            {
                string name = body?.ContactGroup?.Name?.Trim();
                if (String.IsNullOrEmpty(name))
                    throw Error(HttpStatusCode.BadRequest, "contactGroup.name must be set.");
                if (groups.Any(g => g.GroupType == "USER_CONTACT_GROUP" && g.Name == name))
                    throw Error(HttpStatusCode.Conflict, "Contact group name already exists: " + name);
                var group = new ContactGroup
                {
                    ResourceName = GroupPrefix + Guid.NewGuid().ToString("N"),
                    ETag = NewETag(),
                    Name = name,
                    FormattedName = name,
                    GroupType = "USER_CONTACT_GROUP",
                    Metadata = new ContactGroupMetadata { UpdateTime = Rfc3339(DateTime.UtcNow) },
                };
                groups.Add(group);
                return GroupCopy(group, 0);
            }
        }

        internal static ModifyContactGroupMembersResponse ModifyMembers(string resourceName, ModifyContactGroupMembersRequest body)
        {
            lock (Lock)
            {
                ContactGroup group = FindGroup(resourceName);
                // Only additions are modelled. The request type has no ResourceNamesToRemove, and
                // an empty or missing add list is a 400 here, whereas the service also takes
                // removals and accepts a request that only removes.
                if (body?.ResourceNamesToAdd == null || body.ResourceNamesToAdd.Count == 0)
                    throw Error(HttpStatusCode.BadRequest, "resourceNamesToAdd must be set.");
                if (body.ResourceNamesToAdd.Count > 1000)
                    throw Error(HttpStatusCode.BadRequest, "At most 1000 resource names may be added at once.");
                string id = GroupId(group);
                var notFound = new List<string>();
                bool changed = false;
                foreach (string rn in body.ResourceNamesToAdd)
                {
                    if (rn == null || !persons.TryGetValue(rn, out StoredPerson sp))
                    {
                        notFound.Add(rn);
                        continue;
                    }
                    if (IsMember(sp.Data, id))
                        continue;
                    if (sp.Data.Memberships == null)
                        sp.Data.Memberships = new List<Membership>();
                    sp.Data.Memberships.Add(NewMembership(id));
                    changed = true;
                }
                if (changed)
                {
                    group.ETag = NewETag();
                    group.Metadata.UpdateTime = Rfc3339(DateTime.UtcNow);
                }
                return new ModifyContactGroupMembersResponse { NotFoundResourceNames = notFound.Count > 0 ? notFound : null };
            }
        }
    }

    public class PeopleResource
    {
        public GetRequest Get(string resourceName) => new GetRequest(resourceName);

        public GetBatchGetRequest GetBatchGet() => new GetBatchGetRequest();

        public CreateContactRequest CreateContact(Person body) => new CreateContactRequest(body);

        public UpdateContactRequest UpdateContact(Person body, string resourceName) => new UpdateContactRequest(body, resourceName);

        public DeleteContactRequest DeleteContact(string resourceName) => new DeleteContactRequest(resourceName);

        public class GetRequest
        {
            private readonly string resourceName;

            public GetRequest(string resourceName)
            {
                this.resourceName = resourceName;
            }

            public string PersonFields { get; set; }

            /// <summary>
            /// Execute reads the in-process store and throws GoogleApiException with the status set
            /// by PeopleStore.Error. The library's Execute sends an HTTP request and throws that
            /// exception from the server's error answer.
            /// </summary>
            public Person Execute() => PeopleStore.GetPerson(resourceName, PersonFields);
        }

        public class GetBatchGetRequest
        {
            public Repeatable<string> ResourceNames { get; set; }

            public string PersonFields { get; set; }

            public GetPeopleResponse Execute()
            {
                List<string> names = ResourceNames?.ToList();
                List<Person> people = PeopleStore.GetPeople(names, PersonFields);
                var responses = new List<PersonResponse>();
                for (int i = 0; i < people.Count; i++)
                    responses.Add(new PersonResponse { RequestedResourceName = names[i], Person = people[i] });
                return new GetPeopleResponse { Responses = responses };
            }
        }

        public class CreateContactRequest
        {
            private readonly Person body;

            public CreateContactRequest(Person body)
            {
                this.body = body;
            }

            public Person Execute() => PeopleStore.CreateContact(body);
        }

        public class UpdateContactRequest
        {
            private readonly Person body;
            private readonly string resourceName;

            public UpdateContactRequest(Person body, string resourceName)
            {
                this.body = body;
                this.resourceName = resourceName;
            }

            /// <summary>Comma-separated person fields to replace, e.g. "names,emailAddresses".</summary>
            public string UpdatePersonFields { get; set; }

            public Person Execute() => PeopleStore.UpdateContact(body, resourceName, UpdatePersonFields);
        }

        public class DeleteContactRequest
        {
            private readonly string resourceName;

            public DeleteContactRequest(string resourceName)
            {
                this.resourceName = resourceName;
            }

            /// <summary>
            /// Execute returns nothing here; the library's delete request returns an Empty response
            /// object.
            /// </summary>
            public void Execute() => PeopleStore.DeleteContact(resourceName);
        }

        /// <summary>
        /// ConnectionsResource has no List method and PeopleResource has no Connections property,
        /// so callers construct ListRequest directly. In the library, the request comes from
        /// service.People.Connections.List(resourceName).
        /// </summary>
        public class ConnectionsResource
        {
            public class ListRequest
            {
                private readonly string resourceName;

                /// <summary>
                /// The service argument is ignored, because every request reads the one static
                /// store.
                /// </summary>
                public ListRequest(PeopleServiceService service, string resourceName)
                {
                    this.resourceName = resourceName;
                }

                public string PersonFields { get; set; }

                public string PageToken { get; set; }

                public ListConnectionsResponse Execute()
                {
                    List<Person> page = PeopleStore.ListConnections(resourceName, PersonFields, PageToken, out string next);
                    return new ListConnectionsResponse
                    {
                        // The real service leaves the list out when there are no contacts.
                        Connections = page.Count > 0 ? page : null,
                        NextPageToken = next,
                    };
                }
            }
        }
    }

    public class ContactGroupsResource
    {
        public ContactGroupsResource()
        {
            Members = new MembersResource();
        }

        public MembersResource Members { get; }

        public ListRequest List() => new ListRequest();

        public GetRequest Get(string resourceName) => new GetRequest(resourceName);

        public CreateRequest Create(CreateContactGroupRequest body) => new CreateRequest(body);

        public class ListRequest
        {
            public string PageToken { get; set; }

            public ListContactGroupsResponse Execute()
            {
                List<ContactGroup> page = PeopleStore.ListGroups(PageToken, out string next);
                return new ListContactGroupsResponse { ContactGroups = page, NextPageToken = next };
            }
        }

        public class GetRequest
        {
            private readonly string resourceName;

            public GetRequest(string resourceName)
            {
                this.resourceName = resourceName;
            }

            /// <summary>How many member resource names to return; none when unset.</summary>
            public int? MaxMembers { get; set; }

            /// <summary>Partial-response selector; the stand-in always answers with the whole group.</summary>
            public string Fields { get; set; }

            public ContactGroup Execute() => PeopleStore.GetGroup(resourceName, MaxMembers);
        }

        public class CreateRequest
        {
            private readonly CreateContactGroupRequest body;

            public CreateRequest(CreateContactGroupRequest body)
            {
                this.body = body;
            }

            public ContactGroup Execute() => PeopleStore.CreateGroup(body);
        }

        public class MembersResource
        {
            public ModifyRequest Modify(ModifyContactGroupMembersRequest body, string resourceName) => new ModifyRequest(body, resourceName);

            public class ModifyRequest
            {
                private readonly ModifyContactGroupMembersRequest body;
                private readonly string resourceName;

                public ModifyRequest(ModifyContactGroupMembersRequest body, string resourceName)
                {
                    this.body = body;
                    this.resourceName = resourceName;
                }

                public ModifyContactGroupMembersResponse Execute() => PeopleStore.ModifyMembers(resourceName, body);
            }
        }
    }
}

namespace Google.Apis.PeopleService.v1.Data
{
    /// <summary>
    /// Person here carries only some of the library's properties. Mask names such as coverPhotos,
    /// externalIds, locations, sipAddresses, miscKeywords and metadata have no property, so a mask
    /// naming them is accepted, but nothing is returned or stored for them.
    /// </summary>
    public class Person
    {
        public string ResourceName { get; set; }
        public string ETag { get; set; }
        public IList<Address> Addresses { get; set; }
        public IList<AgeRangeType> AgeRanges { get; set; }
        public IList<Biography> Biographies { get; set; }
        public IList<Birthday> Birthdays { get; set; }
        public IList<BraggingRights> BraggingRights { get; set; }
        public IList<EmailAddress> EmailAddresses { get; set; }
        public IList<Event> Events { get; set; }
        public IList<Gender> Genders { get; set; }
        public IList<ImClient> ImClients { get; set; }
        public IList<Interest> Interests { get; set; }
        public IList<Locale> Locales { get; set; }
        public IList<Membership> Memberships { get; set; }
        public IList<Name> Names { get; set; }
        public IList<Nickname> Nicknames { get; set; }
        public IList<Occupation> Occupations { get; set; }
        public IList<Organization> Organizations { get; set; }
        public IList<PhoneNumber> PhoneNumbers { get; set; }
        public IList<Photo> Photos { get; set; }
        public IList<Relation> Relations { get; set; }
        public IList<RelationshipInterest> RelationshipInterests { get; set; }
        public IList<RelationshipStatus> RelationshipStatuses { get; set; }
        public IList<Residence> Residences { get; set; }
        public IList<Skill> Skills { get; set; }
        public IList<Tagline> Taglines { get; set; }
        public IList<Url> Urls { get; set; }
        public IList<UserDefined> UserDefined { get; set; }
    }

    public class FieldMetadata
    {
        public bool? Primary { get; set; }
    }

    public class Date
    {
        public int? Year { get; set; }
        public int? Month { get; set; }
        public int? Day { get; set; }
    }

    public class Name
    {
        public string DisplayName { get; set; }
        public string DisplayNameLastFirst { get; set; }
        public string UnstructuredName { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string HonorificPrefix { get; set; }
        public string HonorificSuffix { get; set; }
    }

    public class Address
    {
        public string Type { get; set; }
        public string FormattedValue { get; set; }
        public string PoBox { get; set; }
        public string StreetAddress { get; set; }
        public string ExtendedAddress { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
    }

    public class AgeRangeType
    {
        public string AgeRange { get; set; }
    }

    public class Biography
    {
        public string Value { get; set; }
        public string ContentType { get; set; }
    }

    public class Birthday
    {
        public Date Date { get; set; }
        public string Text { get; set; }
    }

    public class BraggingRights
    {
        public string Value { get; set; }
    }

    public class EmailAddress
    {
        public string Value { get; set; }
        public string Type { get; set; }
        public string DisplayName { get; set; }
    }

    public class Event
    {
        public Date Date { get; set; }
        public string Type { get; set; }
    }

    public class Gender
    {
        public string Value { get; set; }
    }

    public class ImClient
    {
        public FieldMetadata Metadata { get; set; }
        public string Username { get; set; }
        public string Type { get; set; }
        public string Protocol { get; set; }
        public string FormattedProtocol { get; set; }
    }

    public class Interest
    {
        public string Value { get; set; }
    }

    public class Locale
    {
        public string Value { get; set; }
    }

    public class Membership
    {
        public ContactGroupMembership ContactGroupMembership { get; set; }
        public DomainMembership DomainMembership { get; set; }
    }

    public class ContactGroupMembership
    {
        public string ContactGroupId { get; set; }
        public string ContactGroupResourceName { get; set; }
    }

    public class DomainMembership
    {
        public bool? InViewerDomain { get; set; }
    }

    public class Nickname
    {
        public string Value { get; set; }
        public string Type { get; set; }
    }

    public class Occupation
    {
        public string Value { get; set; }
    }

    public class Organization
    {
        public string Type { get; set; }
        public bool? Current { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string Domain { get; set; }
        public string Title { get; set; }
        public string JobDescription { get; set; }
        public string Location { get; set; }
        public string Symbol { get; set; }
        public Date StartDate { get; set; }
        public Date EndDate { get; set; }
    }

    public class PhoneNumber
    {
        public string Value { get; set; }
        public string Type { get; set; }
    }

    public class Photo
    {
        public string Url { get; set; }
    }

    public class Relation
    {
        public string Person { get; set; }
        public string Type { get; set; }
    }

    public class RelationshipInterest
    {
        public string Value { get; set; }
    }

    public class RelationshipStatus
    {
        public string Value { get; set; }
    }

    public class Residence
    {
        public string Value { get; set; }
        public bool? Current { get; set; }
    }

    public class Skill
    {
        public string Value { get; set; }
    }

    public class Tagline
    {
        public string Value { get; set; }
    }

    public class Url
    {
        public string Value { get; set; }
        public string Type { get; set; }
    }

    public class UserDefined
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ContactGroup
    {
        public string ResourceName { get; set; }
        public string ETag { get; set; }
        public string Name { get; set; }
        public string FormattedName { get; set; }
        public string GroupType { get; set; }
        public int? MemberCount { get; set; }
        public IList<string> MemberResourceNames { get; set; }
        public ContactGroupMetadata Metadata { get; set; }
    }

    public class ContactGroupMetadata
    {
        public bool? Deleted { get; set; }
        /// <summary>RFC 3339 UTC time of the group's last change.</summary>
        public string UpdateTime { get; set; }
    }

    public class CreateContactGroupRequest
    {
        public ContactGroup ContactGroup { get; set; }
    }

    public class ModifyContactGroupMembersRequest
    {
        public IList<string> ResourceNamesToAdd { get; set; }
    }

    public class ModifyContactGroupMembersResponse
    {
        public IList<string> NotFoundResourceNames { get; set; }
    }

    public class ListContactGroupsResponse
    {
        public IList<ContactGroup> ContactGroups { get; set; }
        public string NextPageToken { get; set; }
    }

    public class ListConnectionsResponse
    {
        public IList<Person> Connections { get; set; }
        public string NextPageToken { get; set; }
    }

    public class GetPeopleResponse
    {
        public IList<PersonResponse> Responses { get; set; }
    }

    public class PersonResponse
    {
        public string RequestedResourceName { get; set; }
        public Person Person { get; set; }
    }
}
