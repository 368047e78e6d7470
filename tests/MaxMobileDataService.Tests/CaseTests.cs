using Xunit;
using static MaxMobileDataService.Tests.DataServiceTests;

namespace MaxMobileDataService.Tests
{
    // Cases and opportunities of the seeded company Acme Ltd (Company:1, its contact Wile Coyote is Contact:2); new
    // opportunities take the default opportunity's competitor Globex; tests change only what they create
    public class CaseTests
    {
        const string CaseFields = "\"Fields\":[\"Key\",\"Subject\",\"Contact_Name\",\"Status_Name\",\"Assigned_To_Name\",\"Case_Resolved_By\",\"SolutionNote\"]";

        [Fact]
        public void OpenAssignResolveAndDeleteACase()
        {
            string s = Master();
            Assert.Contains("\"Data\":[[\"Company:1\",\"Open\",\"Acme Ltd\"]]",
                Batch(s, "{\"Type\":\"NewCase\",\"ParentKey\":\"Company:1\",\"Fields\":[\"Parent_Key\",\"Status_Name\",\"Parent_Name\"]}"));
            string inserted = Batch(s, "{\"Type\":\"InsertCase\",\"Parent_Key\":\"Company:1\",\"Contact_Key\":\"Contact:2\",\"Subject\":\"Rocket skates misfire\","
                + "\"Type_Code\":\"2\",\"Fields\":[\"Key\",\"Case_Number\",\"Contact_Name\",\"Type_Name\",\"Status_Name\"]}");
            string c = Key(inserted);
            Assert.Contains("\"Data\":[\"" + c + "\",\"CS" + c.Substring(7) + "\",\"Wile Coyote\",\"Problem\",\"Open\"]", inserted);

            string search = "{\"Type\":\"CaseSearch\"," + CaseFields + ",\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Company:1\"}}";
            Assert.Contains("[\"" + c + "\",\"Rocket skates misfire\",\"Wile Coyote\",\"Open\",\"\",\"\",\"\"]", Batch(s, search));

            Assert.Contains("\"Data\":[\"" + c + "\",\"Rocket skates misfire\",\"Wile Coyote\",\"Assigned\",\"John Smith\",\"\",\"\"]",
                Batch(s, "{\"Type\":\"ModifyCase\",\"Key\":\"" + c + "\",\"Action\":\"Assign\",\"Status_Code\":\"2\",\"Assigned_To\":\"JSMITH\"," + CaseFields + "}"));
            Assert.Contains("\"Data\":[\"" + c + "\",\"Rocket skates misfire\",\"Wile Coyote\",\"Resolved\",\"Master User\",\"Master User\",\"New skates sent\"]",
                Batch(s, "{\"Type\":\"ModifyCase\",\"Key\":\"" + c + "\",\"Action\":\"Resolve\",\"Status_Code\":\"4\",\"Assigned_To\":\"MASTER\",\"SolutionNote\":\"New skates sent\"," + CaseFields + "}"));
            // resolved cases are hidden from the current ones
            Assert.DoesNotContain(c, Batch(s, "{\"Type\":\"CaseSearch\",\"HideResolved\":\"1\",\"Fields\":[\"Key\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Company:1\"}}"));

            Assert.Equal("{\"Responses\":[{\"Type\":\"DeleteCase\"}]}", Batch(s, "{\"Type\":\"DeleteCase\",\"Key\":\"" + c + "\"}"));
            Assert.DoesNotContain(c, Batch(s, search));
        }

        [Fact]
        public void CreateFindChangeTheStageOfAndDeleteAnOpportunity()
        {
            string s = Master();
            Assert.Contains("\"Data\":[[\"Acme Ltd\",[\"Globex\"]]]", Batch(s, "{\"Type\":\"NewOpportunity\",\"ParentKey\":\"Company:1\",\"Fields\":[\"Comp_Client_Name\",\"Competitors\"]}"));
            string inserted = Batch(s, "{\"Type\":\"InsertOpportunity\",\"ParentKey\":\"Company:1\",\"Objective\":\"Giant magnet\",\"Status\":\"1\",\"Forecast_Revenue\":\"1200.5\","
                + "\"Fields\":[\"Key\",\"Objective\",\"StatusName\",\"Forecast_Revenue\"]}");
            string o = Key(inserted);
            Assert.Contains("\"Data\":[\"" + o + "\",\"Giant magnet\",\"In progress\",\"1200.5\"]", inserted);

            string search = "{\"Type\":\"OpportunitySearch\",\"Fields\":[\"Key\",\"Objective\",\"Stage\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Company:1\"}}";
            Assert.Contains("[\"" + o + "\",\"Giant magnet\",\"\"]", Batch(s, search));
            Batch(s, "{\"Type\":\"ModifyOpportunity\",\"Key\":\"" + o + "\",\"UdfValues\":[{\"Type_Id\":\"60045\",\"Value\":[\"2\"]}]}");
            Assert.Contains("[\"" + o + "\",\"Giant magnet\",\"Negotiate\"]", Batch(s, search));
            Assert.Equal("{\"Responses\":[{\"Type\":\"OpportunityCompetitors\",\"Fields\":[\"Name\",\"Key\"],\"Data\":[[\"Globex\",\"Company:3\"]]}]}",
                Batch(s, "{\"Type\":\"OpportunityCompetitors\",\"Key\":\"" + o + "\"}"));

            Assert.Equal("{\"Responses\":[{\"Type\":\"DeleteOpportunity\"}]}", Batch(s, "{\"Type\":\"DeleteOpportunity\",\"Key\":\"" + o + "\"}"));
            Assert.DoesNotContain(o, Batch(s, search));
        }

        [Fact]
        public void CasesAndOpportunitiesByFavoriteList()
        {
            string s = Master();
            Assert.Contains("\"Data\":[[\"Urgent cases\",\"FavoriteList:2\"]]},{\"Type\":\"SearchFavoritesList\",\"Fields\":[\"Name\",\"Key\"],\"Data\":[[\"Big deals\",\"FavoriteList:3\"]]",
                Batch(s, "{\"Type\":\"SearchFavoriteList\",\"Module\":\"C\"},{\"Type\":\"SearchFavoriteList\",\"Module\":\"O\"}"));
            Assert.Contains("\"Data\":[[\"CSCase:950\",\"Anvil arrived broken\"]],\"Total\":\"1\"",
                Batch(s, "{\"Type\":\"CaseSearch\",\"Fields\":[\"Key\",\"Subject\"],\"SearchFavoriteKey\":\"FavoriteList:2\"}"));
            Assert.Contains("\"Data\":[[\"Opportunity:960\",\"Rocket skates\"]],\"Total\":\"1\"",
                Batch(s, "{\"Type\":\"OpportunitySearch\",\"Fields\":[\"Key\",\"Objective\"],\"SearchFavoriteKey\":\"FavoriteList:3\"}"));
        }

        [Fact]
        public void OptionListsOwnersNotificationsAndCurrencies()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"CaseTypeList\",\"Fields\":[\"Code\",\"Name\"],\"Data\":[[\"1\",\"Question\"],[\"2\",\"Problem\"]]},"
                + "{\"Type\":\"CaseOwnerList\",\"Fields\":[\"UserID\",\"DisplayName\"],\"Data\":[[\"MASTER\",\"Master User\"]]},"
                + "{\"Type\":\"CaseNotificationOptions\",\"EmailAbEntryEnabled\":\"1\",\"EmailAssignedUserEnabled\":\"1\",\"EmailCaseOwnerEnabled\":\"1\"},"
                + "{\"Type\":\"CurrencyList\",\"CorporateCode\":\"USD\",\"Fields\":[\"Code\",\"Description\",\"Symbol\"],\"Data\":[[\"USD\",\"US dollar\",\"$\"],[\"EUR\",\"Euro\",\"€\"]]},"
                + "{\"Type\":\"OpportunityStatusList\",\"List\":[[\"1\",\"In progress\"],[\"3\",\"Won\"],[\"4\",\"Lost\"]]},"
                + "{\"Type\":\"OpportunityReasonList\",\"List\":[[\"1\",\"Best price\"]]},{\"Type\":\"OpportunityNextActionList\",\"List\":[\"Send proposal\",\"Call back\"]}]}",
                Batch(Master(), "{\"Type\":\"CaseTypeList\"},{\"Type\":\"CaseOwnerList\"},{\"Type\":\"CaseNotificationOptions\",\"Key\":\"CSCase:950\",\"Action\":\"Resolve\"},"
                    + "{\"Type\":\"CurrencyList\"},{\"Type\":\"OpportunityStatusList\"},{\"Type\":\"OpportunityReasonList\",\"ReasonType\":\"Win\"},{\"Type\":\"OpportunityNextActionList\"}"));
        }

        [Fact]
        public void TheDefaultCaseIsChangedAndTakenByNewCases()
        {
            string s = Master();
            const string fields = ",\"Fields\":[\"Key\",\"Type_Name\",\"Status_Name\"]}";
            Assert.Contains("\"Data\":[[\"DefaultCSCaseEntry:User:MASTER\",", Batch(s, "{\"Type\":\"CaseDefaultEntry\"" + fields));
            Batch(s, "{\"Type\":\"ModifyCase\",\"Key\":\"DefaultCSCaseEntry:User:MASTER\",\"Type_Code\":\"1\"}");
            Assert.Contains("\"Data\":[[\"DefaultCSCaseEntry:User:MASTER\",\"Question\",\"Open\"]]", Batch(s, "{\"Type\":\"CaseDefaultEntry\"" + fields));
            Assert.Contains("\"Data\":[[\"Company:1\",\"Question\"]]", Batch(s, "{\"Type\":\"NewCase\",\"ParentKey\":\"Company:1\",\"Fields\":[\"Parent_Key\",\"Type_Name\"]}"));
        }

        [Fact]
        public void CaseEmailNotificationGivesTheContactsAddress()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"CaseEmailNotification\",\"AbEmail\":\"wile@acme.example\",\"CaseOwnerEmail\":\"\",\"EmailBody\":\"\"},"
                + "{\"Type\":\"CaseEmailNotification\",\"Error\":\"Key is missing\"}]}",
                Batch(Master(), "{\"Type\":\"CaseEmailNotification\",\"Key\":\"CSCase:950\"},{\"Type\":\"CaseEmailNotification\"}"));
        }

        [Fact]
        public void NewCaseListsTheClientsEmailsWithTheirDescriptions()
        {
            Assert.Contains("\"Data\":[[[{\"Desc\":\"Work\",\"Addr\":\"jane.doe@example.com\"},{\"Desc\":\"Home\",\"Addr\":\"jane@home.example\"},{\"Desc\":\"Other\",\"Addr\":\"jd3@example.net\"}]]]",
                Batch(Master(), "{\"Type\":\"NewCase\",\"ParentKey\":\"Individual:4\",\"Fields\":[\"EmailList\"]}"));
        }

        [Fact]
        public void StatusListsFollowTheAction()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"CaseStatusList\",\"Fields\":[\"Code\",\"Name\"],\"Data\":[[\"1\",\"Open\"],[\"2\",\"Assigned\"],[\"3\",\"Escalated\"],[\"4\",\"Resolved\"],[\"5\",\"Closed\"]]},"
                + "{\"Type\":\"CaseStatusList\",\"Fields\":[\"Code\",\"Name\"],\"UserDisplayName\":\"Master User\",\"Data\":[[\"2\",\"Assigned\"]]},"
                + "{\"Type\":\"CaseStatusList\",\"Fields\":[\"Code\",\"Name\"],\"UserDisplayName\":\"Master User\",\"Data\":[[\"3\",\"Escalated\"]]},"
                + "{\"Type\":\"CaseStatusList\",\"Fields\":[\"Code\",\"Name\"],\"UserDisplayName\":\"Master User\",\"Data\":[[\"4\",\"Resolved\"],[\"5\",\"Closed\"]]}]}",
                Batch(Master(), "{\"Type\":\"CaseStatusList\"},{\"Type\":\"CaseStatusList\",\"Action\":\"Assign\"},{\"Type\":\"CaseStatusList\",\"Action\":\"Escalate\"},{\"Type\":\"CaseStatusList\",\"Action\":\"Resolve\"}"));
        }

        [Fact]
        public void MandatoryFieldsAreChecked()
        {
            Assert.Contains("\"Error\":\"Subject is a mandatory field and must be set in order to save.\"", Batch(Master(), "{\"Type\":\"InsertCase\",\"Parent_Key\":\"Company:1\"}"));
            Assert.Contains("\"Error\":\"Objective is a mandatory field and must be set in order to save.\"", Batch(Master(), "{\"Type\":\"InsertOpportunity\",\"ParentKey\":\"Company:1\"}"));
            Assert.Contains("\"Error\":\"Status_Code, Assigned_To, and SolutionNote are required for resolving a case.\"",
                Batch(Master(), "{\"Type\":\"ModifyCase\",\"Key\":\"CSCase:950\",\"Action\":\"Resolve\",\"Status_Code\":\"4\"}"));
        }
    }
}
