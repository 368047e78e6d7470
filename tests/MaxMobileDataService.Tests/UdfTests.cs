using Xunit;
using static MaxMobileDataService.Tests.DataServiceTests;

namespace MaxMobileDataService.Tests
{
    // User-defined fields of the seeded entries (Acme Ltd has Revenue 1250000.5 and Region North), label customization,
    // saved searches and favourite lists; values are changed on Globex (Company:3) only, the filter is set for JSMITH only
    public class UdfTests
    {
        const string ValueFields = "\"Fields\":[\"Type_Id\",\"Description\",\"Type\",\"Style\",\"ReadOnly\",\"Value\"]";

        [Fact]
        public void DefinitionsFilterValuesAndItems()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"ClientUdfDefinitions\",\"Fields\":[\"Type_Id\",\"Description\",\"Type\",\"Style\",\"ReadOnly\",\"Mandatory\"],\"Data\":["
                + "[\"106\",\"Account code\",\"4\",\"0\",\"1\",\"0\"],[\"102\",\"First order\",\"3\",\"0\",\"0\",\"0\"],[\"107\",\"Old rating\",\"4\",\"0\",\"0\",\"0\"],"
                + "[\"105\",\"Preferred\",\"1\",\"3\",\"0\",\"0\"],[\"104\",\"Region\",\"1\",\"1\",\"0\",\"0\"],[\"103\",\"Remarks\",\"4\",\"80\",\"0\",\"0\"],"
                + "[\"101\",\"Revenue\",\"2\",\"2\",\"0\",\"0\"]]}]}",
                Batch(Master(), "{\"Type\":\"ClientUdfDefinitions\"}"));

            // the field in an inactive folder isn't listed with the values, blank ones are; here in descending order
            Assert.Equal("{\"Responses\":[{\"Type\":\"ClientUdfList\"," + ValueFields + ",\"Data\":[[\"101\",\"Revenue\",\"2\",\"2\",\"0\",\"1250000.50\"],"
                + "[\"103\",\"Remarks\",\"4\",\"80\",\"0\",\"\"],[\"104\",\"Region\",\"1\",\"1\",\"0\",\"North\"],[\"105\",\"Preferred\",\"1\",\"3\",\"0\",\"\"],"
                + "[\"102\",\"First order\",\"3\",\"0\",\"0\",\"\"],[\"106\",\"Account code\",\"4\",\"0\",\"1\",\"\"]]}]}",
                Batch(Master(), "{\"Type\":\"ClientUdfList\",\"Key\":\"Company:1\",\"SortOrder\":\"D\"," + ValueFields + "}"));
            Assert.Equal("{\"Responses\":[{\"Type\":\"UdfItems\",\"Items\":[[\"1\",\"North\"],[\"2\",\"South\"]],\"Values\":[\"1\"],\"Type_Id\":\"104\",\"Style\":\"1\"}]}",
                Batch(Master(), "{\"Type\":\"UdfItems\",\"Key\":\"Company:1\",\"Type_Id\":\"104\"}"));

            string j = SignedIn("AB:Sales", "JSMITH", "smith");
            Assert.Equal("{\"Responses\":[{\"Type\":\"ClientSetUdfFilter\"},{\"Type\":\"ClientUdfDefinitions\",\"Fields\":[\"Type_Id\",\"Description\"],"
                + "\"Data\":[[\"104\",\"Region\"],[\"101\",\"Revenue\"]]}]}",
                Batch(j, "{\"Type\":\"ClientSetUdfFilter\",\"Keys\":[\"101\",\"104\",\"999\"]},{\"Type\":\"ClientUdfDefinitions\",\"Fields\":[\"Type_Id\",\"Description\"]}"));
            // the client's filter is not the cases' one
            Assert.Contains("\"Data\":[[\"201\",\"Severity\"]]", Batch(j, "{\"Type\":\"CSUdfDefinitions\",\"Fields\":[\"Type_Id\",\"Description\"]}"));
            // the filter is the user's setting, kept for the next session
            Assert.Contains("\"Data\":[[\"104\",\"Region\"],[\"101\",\"Revenue\"]]",
                Batch(SignedIn("AB:Sales", "JSMITH", "smith"), "{\"Type\":\"ClientUdfList\",\"Key\":\"Company:1\",\"Fields\":[\"Type_Id\",\"Description\"]}"));
        }

        [Fact]
        public void NewRecordsListEachSystemUdfOnceWithItsName()
        {
            Assert.Contains("[{\"Type_Id\":\"60025\",\"Description\":\"Categories\",\"Value\":\"\"},{\"Type_Id\":\"60028\",\"Description\":\"Products/Services\",\"Value\":\"\"}],",
                Batch(Master(), "{\"Type\":\"NewAppointment\",\"ParentKey\":\"Company:3\",\"AppointmentFields\":[\"UdfValues\"]}"));
            Assert.Contains("{\"Type_Id\":\"60025\",\"Description\":\"Categories\",\"Value\":\"\"},{\"Type_Id\":\"60028\",\"Description\":\"Products/Services\",\"Value\":\"\"}]]]",
                Batch(Master(), "{\"Type\":\"NewOpportunity\",\"ParentKey\":\"Company:3\",\"Fields\":[\"UdfValues\"]}"));
        }

        [Fact]
        public void UpdatedValuesAreReadBackFormatted()
        {
            string s = Master();
            Assert.Equal("{\"Responses\":[{\"Type\":\"UdfUpdate\"}]}", Batch(s, "{\"Type\":\"UdfUpdate\",\"Key\":\"Company:3\",\"Values\":["
                + "{\"Type_Id\":\"103\",\"Value\":\"Pays on time\"},{\"Type_Id\":\"101\",\"Value\":\"99.5\"},{\"Type_Id\":\"102\",\"Value\":\"1796119200000\"},"
                + "{\"Type_Id\":\"104\",\"Value\":[\"2\",\"7\"]},{\"Type_Id\":\"105\",\"Value\":[\"1\"]}]}"));
            // numbers with the field's places, dates at noon, list fields by their items' names
            Assert.Equal("{\"Responses\":[{\"Type\":\"ClientUdfList\",\"Fields\":[\"Type_Id\",\"Value\"],\"Data\":[[\"106\",\"\"],[\"102\",\"1796126400000\"],"
                + "[\"105\",\"Yes\"],[\"104\",\"South\"],[\"103\",\"Pays on time\"],[\"101\",\"99.50\"]]}]}",
                Batch(s, "{\"Type\":\"ClientUdfList\",\"Key\":\"Company:3\",\"Fields\":[\"Type_Id\",\"Value\"]}"));

            // an empty value deletes
            Batch(s, "{\"Type\":\"UdfUpdate\",\"Key\":\"Company:3\",\"Values\":[{\"Type_Id\":\"103\",\"Value\":\"\"}]}");
            Assert.Contains("[\"103\",\"\"]", Batch(s, "{\"Type\":\"ClientUdfList\",\"Key\":\"Company:3\",\"Fields\":[\"Type_Id\",\"Value\"]}"));
        }

        [Fact]
        public void UnmodifiableAndMandatoryFieldsAnswerErrors()
        {
            string j = SignedIn("AB:Sales", "JSMITH", "smith");
            Assert.Equal("{\"Responses\":[{\"Type\":\"UdfItems\",\"Error\":\"You do not have enough rights to modify this field.\"}]}",
                Batch(j, "{\"Type\":\"UdfItems\",\"Key\":\"Company:1\",\"Type_Id\":\"59900\"}"));
            // the website is mandatory for companies (the address book's mandatory field settings)
            Assert.Equal("{\"Responses\":[{\"Type\":\"ModifyClient\",\"Error\":\"Website is a mandatory field and must be set in order to save.\"}]}",
                Batch(Master(), "{\"Type\":\"ModifyClient\",\"Key\":\"Company:1\",\"Web_Site\":\"\"}"));
        }

        [Fact]
        public void LabelCustomizationSavedSearchesAndFavorites()
        {
            string s = Master();
            Assert.Equal("{\"Responses\":[{\"Type\":\"LabelCustomization\",\"CustomizationID\":\"7,1796112000000\",\"Fields\":[\"ID\",\"CustomString\"],"
                + "\"Data\":[[\"lblClient\",\"Customer\"],[\"lblOpportunity\",\"Deal\"],[\"msgDelete\",\"Remove this customer?\"]]},"
                + "{\"Type\":\"SearchCatalogList\",\"Fields\":[\"Name\",\"Key\"],\"Data\":[[\"Springfield clients\",\"SearchCatalog:1\"]]},"
                + "{\"Type\":\"SearchFavoritesList\",\"Fields\":[\"Name\",\"Key\"],\"Data\":[[\"Key accounts\",\"FavoriteList:1\"]]}]}",
                Batch(s, "{\"Type\":\"LabelCustomization\"},{\"Type\":\"SearchCatalogList\",\"Module\":\"A\"},{\"Type\":\"SearchFavoriteList\",\"Module\":\"A\"}"));
            // the saved search's string, run as the client search, finds the Springfield company (not its contact)
            Assert.Contains("\"Data\":[[\"Company:1\",\"Acme Ltd\"]],\"Total\":\"1\"",
                Batch(s, "{\"Type\":\"ClientSearch\",\"Fields\":[\"Key\",\"Name\"],\"SearchCatalogKey\":\"SearchCatalog:1\"}"));
        }
    }
}
