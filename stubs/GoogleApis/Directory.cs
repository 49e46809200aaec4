// Stand-in for the Google.Apis.Admin.Directory.directory_v1 client library, which no registry
// here serves. It lists the domain's users from the JSON file that STUB_DIRECTORY_USERS names,
// or from directory_users.json beside this assembly. The first user is the signed-in user ("me")
// for the Gmail and Calendar stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        public DirectoryService(BaseClientService.Initializer initializer)
        {
            Users = new UsersResource();
        }

        public UsersResource Users { get; }

        /// <summary>The domain's users as the users file holds them, read anew on every call.</summary>
        internal static IList<User> LoadUsers()
        {
            string path = Environment.GetEnvironmentVariable("STUB_DIRECTORY_USERS");
            if (String.IsNullOrEmpty(path))
                path = Path.Combine(AppContext.BaseDirectory, "directory_users.json");
            return JsonConvert.DeserializeObject<Data.Users>(File.ReadAllText(path)).UsersValue ?? new List<User>();
        }

        /// <summary>The signed-in user's address: the first user of the users file.</summary>
        internal static string SignedInEmail => LoadUsers().FirstOrDefault()?.PrimaryEmail ?? "me@example.com";
    }

    public class UsersResource
    {
        public ListRequest List() => new ListRequest();

        public class ListRequest
        {
            public string Customer { get; set; }

            public string Domain { get; set; }

            public string PageToken { get; set; }

            /// <summary>A page holds 100 users unless the caller asks for another size.</summary>
            public int? MaxResults { get; set; }

            /// <summary>The users of one page; 400 when neither a customer nor a domain is named.</summary>
            public Data.Users Execute()
            {
                if (String.IsNullOrEmpty(Customer) && String.IsNullOrEmpty(Domain))
                    throw new Google.GoogleApiException("admin", "Bad Request") { HttpStatusCode = HttpStatusCode.BadRequest };
                IList<User> users = DirectoryService.LoadUsers();
                int start = String.IsNullOrEmpty(PageToken) ? 0 : Int32.Parse(PageToken);
                int next = start + (MaxResults ?? 100);
                return new Data.Users
                {
                    UsersValue = users.Skip(start).Take(next - start).ToList(),
                    NextPageToken = next < users.Count ? next.ToString() : null,
                };
            }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class User
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("primaryEmail")] public string PrimaryEmail { get; set; }
    }

    public class Users
    {
        [JsonProperty("users")] public IList<User> UsersValue { get; set; }

        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }
}
