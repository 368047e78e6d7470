using Xunit;
using static MaxMobileDataService.Tests.DataServiceTests;

namespace MaxMobileDataService.Tests
{
    // Address book entries, with the seeded entries of the data layer's stand-in (Acme Ltd and its contact Wile Coyote,
    // Globex, Jane Doe); tests change only the entries they create
    public class ClientTests
    {
        static string Search(string criteria)
        {
            return Batch(Master(), "{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"Name\"],\"Criteria\":{\"SearchType\":\"Basic\"," + criteria + "}}");
        }


        [Fact]
        public void ClientSearchFindsByNamePhoneAndEmail()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"Name\",\"Company\",\"Phone_1\",\"Email_1\",\"Web_Site\",\"Assigned_To\"],"
                + "\"Data\":[[\"Company:1\",\"Acme Ltd\",\"Acme Ltd\",\"+1 555-123-4567\",\"info@acme.example\",\"www.acme.example\",\"Master User\"]],\"Total\":\"1\",\"MandatoryUdfs\":\"0\"}]}",
                Batch(Master(), "{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"Name\",\"Company\",\"Phone_1\",\"Email_1\",\"Web_Site\",\"Assigned_To\"],"
                    + "\"Criteria\":{\"SearchType\":\"Basic\",\"LastNameOrCompany\":\"acme\"}}"));
            Assert.Contains("\"Data\":[[\"Company:1\",\"Acme Ltd\"]]", Search("\"Phone\":\"1234567\""));
            Assert.Contains("\"Data\":[[\"Company:1\",\"Acme Ltd\"],[\"Contact:2\",\"Wile Coyote\"]]", Search("\"Email\":\"*@acme.example\""));
            Assert.Contains("\"Data\":\"\",\"Total\":\"0\"", Search("\"LastNameOrCompany\":\"Nobody\""));
            // another user's private entry that may be read but not changed is read-only
            Assert.Contains("\"Data\":[[\"Individual:5\",\"1\"]]", Batch(SignedIn("AB:Sales", "JSMITH", "smith"),
                "{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"ReadOnly\"],\"Criteria\":{\"SearchType\":\"Basic\",\"LastNameOrCompany\":\"Private\"}}"));
        }

        [Fact]
        public void FavoriteListSearchAnswersTheListsEntries()
        {
            string s = Master();
            Assert.Contains("\"Data\":[[\"Key accounts\",\"FavoriteList:1\"]]", Batch(s, "{\"Type\":\"SearchFavoriteList\",\"Module\":\"A\"}"));
            Assert.Contains("\"Data\":[[\"Company:1\",\"Acme Ltd\"],[\"Individual:4\",\"Jane Doe\"]],\"Total\":\"2\"",
                Batch(s, "{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"Name\"],\"SearchFavoriteKey\":\"FavoriteList:1\"}"));
            Assert.Contains("\"Data\":\"\",\"Total\":\"0\"", Batch(s, "{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"Name\"],\"SearchFavoriteKey\":\"FavoriteList:99\"}"));
        }

        [Fact]
        public void WildcardsAndLastNameOrCompany()
        {
            // a pattern with * is taken as given, a plain value is a prefix
            Assert.Contains("\"Data\":[[\"Contact:2\",\"Wile Coyote\"]]", Search("\"LastNameOrCompany\":\"*yot*\""));
            Assert.Contains("\"Total\":\"0\"", Search("\"LastNameOrCompany\":\"yot\""));
            // the company name counts for companies only: Acme's contact isn't found by it
            Assert.Contains("\"Data\":[[\"Company:1\",\"Acme Ltd\"]]", Search("\"LastNameOrCompany\":\"Acme\""));
            Assert.Contains("\"Data\":[[\"Contact:2\",\"Wile Coyote\"]]", Search("\"LastNameOrCompany\":\"Coyote\""));
        }

        [Fact]
        public void CreateModifyAndDeleteEntries()
        {
            string s = Master();
            Assert.Contains("\"Data\":[[\"Company\",\"\",\"\"]]", Batch(s, "{\"Type\":\"NewCompany\",\"Fields\":[\"ClientType\",\"Key\",\"Name\"]}"));
            string company = Key(Batch(s, "{\"Type\":\"InsertClient\",\"ClientType\":\"Company\",\"Name\":\"Initech\",\"Web_Site\":\"www.initech.example\",\"City\":\"Austin\",\"Phone_1\":\"555 444 1111\",\"Email_1\":\"hello@initech.example\"}"));
            Assert.StartsWith("Company:", company);

            // a new contact takes its company's address and phones
            Assert.Contains("\"Data\":[[\"Contact\",\"555 444 1111\",\"Austin\"]]",
                Batch(s, "{\"Type\":\"NewContact\",\"ParentKey\":\"" + company + "\",\"Fields\":[\"ClientType\",\"Phone_1\",\"City\"]}"));
            string contact = Batch(s, "{\"Type\":\"InsertClient\",\"ClientType\":\"Contact\",\"ParentKey\":\"" + company + "\",\"First_Name\":\"Peter\",\"Last_Name\":\"Gibbons\",\"Fields\":[\"Key\",\"Name\",\"Company\"]}");
            Assert.Matches("\"Data\":\\[\"Contact:\\d+\",\"Peter Gibbons\",\"Initech\"\\]", contact);

            Assert.Contains("\"Data\":[[\"Individual\",\"\"]]", Batch(s, "{\"Type\":\"NewIndividual\",\"Fields\":[\"ClientType\",\"Last_Name\"]}"));
            string individual = Key(Batch(s, "{\"Type\":\"InsertClient\",\"ClientType\":\"Individual\",\"First_Name\":\"Milton\",\"Last_Name\":\"Waddams\"}"));
            Assert.Equal("{\"Responses\":[{\"Type\":\"ModifyClient\",\"Fields\":[\"Key\",\"City\",\"Email_2\"],\"Data\":[\"" + individual + "\",\"Basement\",\"milton@example.org\"]}]}",
                Batch(s, "{\"Type\":\"ModifyClient\",\"Key\":\"" + individual + "\",\"City\":\"Basement\",\"Email_2\":\"milton@example.org\",\"Fields\":[\"Key\",\"City\",\"Email_2\"]}"));
            Assert.Contains("\"Data\":[[\"" + individual + "\",\"Milton Waddams\"]]", Search("\"City\":\"basem\""));

            // deleting the company deletes its contact
            string deleted = Batch(s, "{\"Type\":\"DeleteClient\",\"Key\":\"" + company + "\"}");
            Assert.Contains("\"DeletedKeys\":[\"" + company + "\",\"" + Key(contact) + "\"]", deleted);
            Assert.Contains("\"Total\":\"0\"", Search("\"LastNameOrCompany\":\"Initech\""));
            Assert.Contains("\"Total\":\"0\"", Search("\"LastNameOrCompany\":\"Gibbons\""));
        }

        [Fact]
        public void MandatoryFieldsAndRightsAreChecked()
        {
            Assert.Contains("\"Error\":\"Last Name is a mandatory field and must be set in order to save.\"",
                Batch(Master(), "{\"Type\":\"InsertClient\",\"ClientType\":\"Individual\",\"First_Name\":\"No\"}"));
            Assert.Contains("\"Error\":\"ParentKey is required when inserting a contact\"",
                Batch(Master(), "{\"Type\":\"InsertClient\",\"ClientType\":\"Contact\",\"Last_Name\":\"Orphan\"}"));
            string j = SignedIn("AB:Sales", "JSMITH", "smith");
            Assert.Contains("\"Error\":\"You do not have sufficient rights to modify this record.\"", Batch(j, "{\"Type\":\"ModifyClient\",\"Key\":\"Company:1\",\"City\":\"X\"}"));
            Assert.Contains("\"Error\":\"You do not have sufficient rights to delete this record.\"", Batch(j, "{\"Type\":\"DeleteClient\",\"Key\":\"Company:1\"}"));
            Assert.Contains("\"Data\":[[\"Company:1\",\"Acme Ltd\"]]", Search("\"City\":\"Springfield\",\"ClientType\":\"Company\""));
        }

        [Fact]
        public void MatchingClientsByPhoneGetTheNote()
        {
            // only the last five digits of the first number count, whatever follows its separator
            Assert.Equal("{\"Responses\":[{\"Type\":\"SearchMatchingClients\",\"ExactMatch\":\"1\",\"Fields\":[\"Key\",\"Name\"],\"Data\":[[\"Company:1\",\"Acme Ltd\"]],\"Total\":\"1\"}]}",
                Batch(Master(), "{\"Type\":\"SearchMatchingClients\",\"Fields\":[\"Key\",\"Name\"],\"Phones\":[\"555-123-4567,9\"]}"));
            Assert.Equal("{\"Responses\":[{\"Type\":\"InsertNoteToMatchingClients\",\"DuplicatesFound\":\"0\",\"MatchFound\":\"1\"}]}",
                Batch(Master(), "{\"Type\":\"InsertNoteToMatchingClients\",\"Phones\":[\"5552223333\"],\"TextCol\":\"Called back\"}"));
            Assert.Contains("\"Data\":[[\"Phone Call: Jane Doe Called back\"]]",
                Batch(Master(), "{\"Type\":\"NoteSearch\",\"Fields\":[\"TextCol\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Individual:4\"}}"));
        }

        [Fact]
        public void CategoriesAndAccountManagersAreListed()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"ClientCategories\",\"Categories\":[\"Customer\",\"Partner\",\"Prospect\"]},"
                + "{\"Type\":\"ClientAccountManagers\",\"Fields\":[\"UserID\",\"DisplayName\"],\"Data\":[[\"JSMITH\",\"John Smith\"],[\"MASTER\",\"Master User\"]]}]}",
                Batch(Master(), "{\"Type\":\"ClientCategories\"},{\"Type\":\"ClientAccountManagers\"}"));
        }
    }
}
