/*
 * Tests the contact side of DaldaLioHandler: contact groups are the folders,
 * contactGroups/myContacts among them, and "people/" resource names are the record ids. Contacts
 * are made by CreateContact or by NewRecord, SetFieldValue and SaveRecord, where SetFieldValue's
 * third argument picks the type (work, home, mobile) of a typed field. Tests then walk or reopen
 * contacts to read fields back, filter by name fields, compare group properties with counts, and
 * delete. One test writes a contact through the People API client, outside the handler, so the
 * handler reads data it did not write.
 */
using System;
using DaldaLio;
using Google.Apis.PeopleService.v1;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Xunit;

namespace DaldaLio.Tests
{
    [Collection("stand-ins")]
    public class ContactTests
    {
        /// <summary>
        /// Contacts saved through a newly made group are also found under this group.
        /// </summary>
        private const string MyContacts = "contactGroups/myContacts";
        private readonly StandIns standIns;

        public ContactTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>Walks the open folder's records; true when one has the given id.</summary>
        private static bool WalkFinds(DaldaLioHandler h, string id)
        {
            // The walk stops at the first match and leaves that contact current, so callers can
            // read its fields right after.
            for (string rec = h.GetFirstRecord(); rec != "END"; rec = h.GetNextRecord())
            {
                Assert.NotEqual("!!ERROR!!", rec);
                if (rec == id)
                    return true;
            }
            return false;
        }

        /// <summary>A new group holding one new contact; the group stays open.</summary>
        private static string NewGroupWithContact(DaldaLioHandler h, string given, string org)
        {
            // Listing contact groups first puts the handler on contacts before NewFolder makes a
            // group, which stays current for the save.
            Assert.StartsWith("contactGroups/", h.GetFirstFolder("contact"));
            Assert.True(h.NewFolder("G " + Guid.NewGuid()), h.GetLastError());
            Assert.True(h.NewRecord("contact"), h.GetLastError());
            Assert.True(h.SetFieldValue("givenname", given, ""), h.GetLastError());
            Assert.True(h.SetFieldValue("organizationname", org, "work"), h.GetLastError());
            // Contacts are saved with an empty argument, unlike the calendar saves.
            string id = h.SaveRecord("");
            Assert.StartsWith("people/", id);
            return id;
        }

        [Fact]
        public void CreateContactIsFoundInMyContacts()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string tag = Guid.NewGuid().ToString("N");
            // myContacts is the first group listed.
            Assert.Equal(MyContacts, h.GetFirstFolder("contact"));
            string id = h.CreateContact("Ann" + tag, "Lee", "Acme" + tag, tag + "@x.test", "555-0100", "https://x.test/" + tag, "1 Main St, Town");
            Assert.StartsWith("people/", id);

            // The folder list was read before the contact existed; the walk still finds it.
            Assert.True(WalkFinds(h, id));
            // CreateContact stores organization, email, phone, url and formatted address under the
            // "work" type, as these reads show.
            Assert.Equal("Ann" + tag, h.GetFieldValue("givenname", ""));
            Assert.Equal("Lee", h.GetFieldValue("familyname", ""));
            Assert.Equal("Acme" + tag, h.GetFieldValue("organizationname", "work"));
            Assert.Equal(tag + "@x.test", h.GetFieldValue("emailaddress", "work"));
            Assert.Equal("555-0100", h.GetFieldValue("phonenumber", "work"));
            Assert.Equal("https://x.test/" + tag, h.GetFieldValue("url", "work"));
            Assert.Equal("1 Main St, Town", h.GetFieldValue("addressformatted", "work"));

            // An empty given name makes CreateContact return the marker with code -1000.
            Assert.Equal("!!ERROR!!", h.CreateContact("", "Lee", "", "", "", "", ""));
            Assert.Contains("Code: -1000", h.GetLastError());
        }

        [Fact]
        public void NewRecordIsSavedInNewGroupAndMyContactsAndUpdated()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string tag = Guid.NewGuid().ToString("N");
            h.GetFirstFolder("contact");
            Assert.True(h.NewFolder("Friends " + tag), h.GetLastError());
            // The group id is taken now, because OpenFolder below moves the handler to myContacts.
            string group = h.GetFolderProperty("id");
            Assert.True(h.NewRecord("contact"), h.GetLastError());
            Assert.True(h.SetFieldValue("givenname", "Bo" + tag, ""));
            Assert.True(h.SetFieldValue("familyname", "Berg", ""));
            // Two emails of types work and home are kept apart by type and read back separately
            // below.
            Assert.True(h.SetFieldValue("emailaddress", "w" + tag + "@x.test", "work"));
            Assert.True(h.SetFieldValue("emailaddress", "h" + tag + "@x.test", "home"));
            Assert.True(h.SetFieldValue("phonenumber", "555-0101", "mobile"));
            // Address parts set one by one read back through "addressformatted" as street, a
            // newline, then city, a comma, region and zip.
            Assert.True(h.SetFieldValue("addressstreet", "2 High St", "home"));
            Assert.True(h.SetFieldValue("addresscity", "Oslo", "home"));
            Assert.True(h.SetFieldValue("addressregion", "OS", "home"));
            Assert.True(h.SetFieldValue("addresszip", "0150", "home"));
            Assert.True(h.SetFieldValue("imusername", "bo." + tag, "work"));
            // "imprimary" takes "True" and reads back as lowercase "true".
            Assert.True(h.SetFieldValue("imprimary", "True", "work"), h.GetLastError());
            Assert.True(h.SetFieldValue("organizationname", "Org" + tag, "work"));
            string id = h.SaveRecord("");
            Assert.StartsWith("people/", id);

            // The group made by NewFolder is still the open folder and now has a member.
            Assert.True(WalkFinds(h, id));
            Assert.True(h.OpenFolder(MyContacts, "contact"));
            Assert.True(WalkFinds(h, id));
            Assert.Equal("h" + tag + "@x.test", h.GetFieldValue("emailaddress", "home"));
            Assert.Equal("w" + tag + "@x.test", h.GetFieldValue("emailaddress", "work"));
            Assert.Equal("555-0101", h.GetFieldValue("phonenumber", "mobile"));
            Assert.Equal("Oslo", h.GetFieldValue("addresscity", "home"));
            Assert.Equal("2 High St\nOslo, OS 0150", h.GetFieldValue("addressformatted", "home"));
            Assert.Equal("true", h.GetFieldValue("imprimary", "work"));
            Assert.Equal("Org" + tag, h.GetFieldValue("organizationname", "work"));
            // The membership value holds group ids without the "contactGroups/" prefix, so the
            // check strips it.
            Assert.Contains(group.Replace("contactGroups/", ""), h.GetFieldValue("contactgroupmembership", ""));

            Assert.True(h.SetFieldValue("familyname", "Dahl", ""));
            // Saving the walked contact updates it: reopened, familyname has changed and givenname
            // is kept.
            Assert.Equal(id, h.SaveRecord(""));
            Assert.True(h.OpenRecord(id, "contact"), h.GetLastError());
            Assert.Equal("Dahl", h.GetFieldValue("familyname", ""));
            Assert.Equal("Bo" + tag, h.GetFieldValue("givenname", ""));
        }

        [Fact]
        public void CountAndPropertiesOfBothGroups()
        {
            DaldaLioHandler h = standIns.SignedIn();
            NewGroupWithContact(h, "Cy", "Org");
            string group = h.GetFolderProperty("id");
            // The new group counts its one member right after the save.
            Assert.Equal(1, h.GetRecordCount());

            Assert.True(h.OpenFolder(group, "contact"));
            Assert.StartsWith("G ", h.GetFolderProperty("name"));
            // "membercount" is a string property, 1 here. Made groups report USER_CONTACT_GROUP
            // and myContacts SYSTEM_CONTACT_GROUP.
            Assert.Equal("1", h.GetFolderProperty("membercount"));
            Assert.Equal("USER_CONTACT_GROUP", h.GetFolderProperty("grouptype"));

            Assert.True(h.OpenFolder(MyContacts, "contact"));
            Assert.Equal("myContacts", h.GetFolderProperty("name"));
            Assert.Equal("SYSTEM_CONTACT_GROUP", h.GetFolderProperty("grouptype"));
            // The record count of myContacts equals its membercount property.
            Assert.Equal(h.GetFolderProperty("membercount"), h.GetRecordCount().ToString());
        }

        [Fact]
        public void EmptyGroupCountsZeroAndWalksToEnd()
        {
            DaldaLioHandler h = standIns.SignedIn();
            h.GetFirstFolder("contact");
            Assert.True(h.NewFolder("Empty " + Guid.NewGuid()), h.GetLastError());
            // An empty group counts 0, and GetLastError then reports code 0, not an error code.
            Assert.Equal(0, h.GetRecordCount());
            Assert.Contains("Code: 0", h.GetLastError());
            Assert.Equal("END", h.GetFirstRecord());
        }

        [Fact]
        public void FilterByGivenNameAndOrganizationName()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string tag = Guid.NewGuid().ToString("N");
            string id = NewGroupWithContact(h, "Di" + tag, "Firm" + tag);
            // A second match by given name whose organization has no name.
            Assert.True(h.NewRecord("contact"));
            Assert.True(h.SetFieldValue("givenname", "Ed" + tag, ""));
            Assert.True(h.SetFieldValue("organizationtitle", "Chief", "work"));
            Assert.StartsWith("people/", h.SaveRecord(""));

            Assert.True(h.OpenFolder(MyContacts, "contact"));
            // Matching ignores case: "DI" + tag finds "Di" + tag here, and "firm" + tag finds
            // "Firm" + tag below.
            Assert.True(h.FilterByField("givenname", "DI" + tag, false));
            Assert.Equal(1, h.GetRecordCount());
            Assert.Equal(id, h.GetFirstRecord());
            Assert.Equal("END", h.GetNextRecord());

            Assert.True(h.FilterByField("organizationname", "firm" + tag, false));
            // GetAllRecords starts the filtered walk the same way GetFirstRecord does, with the
            // one match and then "END".
            Assert.Equal(id, h.GetAllRecords("contact"));
            Assert.Equal("END", h.GetNextRecord());
        }

        [Fact]
        public void FilterMatchingNothingGivesEnd()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // The group's contact, like others in myContacts, has no family name.
            NewGroupWithContact(h, "Fay", "Org");
            // A random Guid as family name matches no contact, so the count is 0 and both walk
            // starts give "END".
            Assert.True(h.FilterByField("familyname", Guid.NewGuid().ToString(), false));
            Assert.Equal(0, h.GetRecordCount());
            Assert.Equal("END", h.GetFirstRecord());
            Assert.Equal("END", h.GetAllRecords("contact"));
        }

        [Fact]
        public void ContactMadeElsewhereReadsAndTakesAPhone()
        {
            DaldaLioHandler h = standIns.SignedIn();
            // Made as the Contacts app makes it: a birthday without a year, a phone without a type.
            PeopleServiceService people = new PeopleServiceService(new BaseClientService.Initializer());
            string id = people.People.CreateContact(new Person
            {
                Names = new List<Name> { new Name { GivenName = "Ida" } },
                Birthdays = new List<Birthday> { new Birthday { Date = new Date { Month = 2, Day = 29 } } },
                PhoneNumbers = new List<PhoneNumber> { new PhoneNumber { Value = "555-0102" } },
            }).Execute().ResourceName;

            Assert.True(h.OpenRecord(id, "contact"), h.GetLastError());
            // A birthday with no year reads back as month and day in the current culture's "M"
            // format. Year 2000 is a leap year, so that month and day can form a DateTime for the
            // comparison.
            Assert.Equal(new DateTime(2000, 2, 29).ToString("M"), h.GetFieldValue("birthday", ""));
            // The phone written elsewhere has no type. Setting a "mobile" phone on this contact
            // and saving it still works, and the new number reads back by that type.
            Assert.True(h.SetFieldValue("phonenumber", "555-0103", "mobile"), h.GetLastError());
            Assert.Equal(id, h.SaveRecord(""));
            Assert.Equal("555-0103", h.GetFieldValue("phonenumber", "mobile"));
        }

        [Fact]
        public void FormattedAddressCanBeSet()
        {
            DaldaLioHandler h = standIns.SignedIn();
            h.GetFirstFolder("contact");
            Assert.True(h.NewRecord("contact"));
            // "addressformatted" can be set directly on an unsaved new record. It reads back,
            // newline kept, as "addressformattedvalue".
            Assert.True(h.SetFieldValue("addressformatted", "PO Box 9\nBergen", "home"), h.GetLastError());
            Assert.Equal("PO Box 9\nBergen", h.GetFieldValue("addressformattedvalue", "home"));
        }

        [Fact]
        public void DeletedContactIsGoneAndCannotBeOpened()
        {
            DaldaLioHandler h = standIns.SignedIn();
            string id = h.CreateContact("Hal", "", "", "", "", "", "");
            Assert.True(h.OpenRecord(id, "contact"));
            // The contact is opened before DeleteRecord, which is passed true here, unlike the
            // calendar delete.
            Assert.True(h.DeleteRecord(id, true), h.GetLastError());

            Assert.True(h.OpenFolder(MyContacts, "contact"));
            Assert.False(WalkFinds(h, id));
            // Once deleted, the contact is missing from myContacts, and opening it fails with code
            // -16003.
            Assert.False(h.OpenRecord(id, "contact"));
            Assert.Contains("Code: -16003", h.GetLastError());
        }
    }
}
