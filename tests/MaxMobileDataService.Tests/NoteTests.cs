using System.Linq;
using System.Text;
using Xunit;
using static MaxMobileDataService.Tests.DataServiceTests;

namespace MaxMobileDataService.Tests
{
    // Notes and documents of the seeded company Acme Ltd (Company:1), which has a note and a linked document
    public class NoteTests
    {
        // The reply's flags byte and the rest of it
        static byte[] Send(string session, string request, byte[] append = null)
        {
            return DataServiceTests.SendBytes(Encoding.UTF8.GetBytes("r={\"SessionID\":\"" + session + "\",\"Requests\":[" + request + "]}"), append);
        }


        [Fact]
        public void AddFindModifyAndDeleteANote()
        {
            string s = Master();
            string note = Key(Batch(s, "{\"Type\":\"InsertNote\",\"ParentKey\":\"Company:1\",\"TextCol\":\"Asked for a quote\",\"Note_Type\":\"Phone call\"}"));
            string search = "{\"Type\":\"NoteSearch\",\"Fields\":[\"Key\",\"TextCol\",\"Note_Type\",\"Creator_Id\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Company:1\"}}";
            Assert.Contains("[\"" + note + "\",\"Asked for a quote\",\"Phone call\",\"Master User\"]", Batch(s, search));

            Assert.Equal("{\"Responses\":[{\"Type\":\"ModifyNote\",\"Fields\":[\"Key\",\"TextCol\"],\"Data\":[\"" + note + "\",\"Quote sent\"]}]}",
                Batch(s, "{\"Type\":\"ModifyNote\",\"Key\":\"" + note + "\",\"TextCol\":\"Quote sent\",\"Fields\":[\"Key\",\"TextCol\"]}"));
            Assert.Contains("[\"" + note + "\",\"Quote sent\",\"Phone call\",\"Master User\"]", Batch(s, search));

            Assert.Equal("{\"Responses\":[{\"Type\":\"DeleteNote\"}]}", Batch(s, "{\"Type\":\"DeleteNote\",\"Key\":\"" + note + "\"}"));
            Assert.DoesNotContain(note, Batch(s, search));

            Assert.Contains("\"Data\":[[\"Spoke with the client about: \",\"Phone call\"]]",
                Batch(s, "{\"Type\":\"ClientDefaultNote\",\"Fields\":[\"TextCol\",\"Note_Type\"]}"));
            Assert.Contains("\"Error\":\"TextCol must not be empty\"", Batch(s, "{\"Type\":\"InsertNote\",\"ParentKey\":\"Company:1\"}"));
        }

        [Fact]
        public void UploadListDownloadRenameAndDeleteADocument()
        {
            string s = Master();
            byte[] body = Encoding.UTF8.GetBytes("Quote: 3 anvils\r\n");
            byte[] reply = Send(s, "{\"Type\":\"InsertDocument\",\"ParentKey\":\"Company:1\",\"Description\":\"Quote\",\"Base_Type\":\"txt\",\"Fields\":[\"Key\",\"Size\"]}", body);
            string document = Key(Encoding.UTF8.GetString(reply, 1, reply.Length - 1));
            Assert.Contains("[\"" + document + "\",\"17\"]", Encoding.UTF8.GetString(reply));

            string search = "{\"Type\":\"DocumentSearch\",\"Fields\":[\"Key\",\"Description\",\"Base_Type\",\"Size\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Company:1\"}}";
            Assert.Contains("[\"" + document + "\",\"Quote\",\".txt\",\"17\"]", Batch(s, search));

            reply = Send(s, "{\"Type\":\"DocumentSearch\",\"Download\":\"1\",\"Criteria\":{\"SearchType\":\"Basic\",\"Key\":\"" + document + "\"}}");
            Assert.Equal(new byte[] { 0 }.Concat(body).ToArray(), reply);

            Assert.Contains("\"Data\":[\"" + document + "\",\"Signed quote\"]",
                Batch(s, "{\"Type\":\"ModifyDocument\",\"Key\":\"" + document + "\",\"Description\":\"Signed quote\",\"Fields\":[\"Key\",\"Description\"]}"));
            Assert.Contains("[\"" + document + "\",\"Signed quote\",\".txt\",\"17\"]", Batch(s, search));

            Assert.Equal("{\"Responses\":[{\"Type\":\"DeleteDocument\"}]}", Batch(s, "{\"Type\":\"DeleteDocument\",\"Key\":\"" + document + "\"}"));
            Assert.DoesNotContain(document, Batch(s, search));
        }

        [Fact]
        public void LinkedDocumentDownloadAnswersABinaryError()
        {
            byte[] reply = Send(Master(), "{\"Type\":\"DocumentSearch\",\"Download\":\"1\",\"Criteria\":{\"SearchType\":\"Basic\",\"Key\":\"Document:901\"}}");
            Assert.Equal((byte)ReplyFlags.BinaryError, reply[0]);
            Assert.Equal("The requested document cannot be saved or opened because it is a linked document.", Encoding.UTF8.GetString(reply, 1, reply.Length - 1));
            Assert.Contains("\"Error\":\"Binary data must be included in the request\"",
                Batch(Master(), "{\"Type\":\"InsertDocument\",\"ParentKey\":\"Company:1\",\"Description\":\"Empty\",\"Base_Type\":\"txt\"}"));
        }

        [Fact]
        public void PhoneAndCategoryListsAreListed()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"PhoneSubjects\",\"List\":[\"Sales call\",\"Support call\"]},{\"Type\":\"PhoneResults\",\"List\":[\"Reached\",\"Left message\"]},"
                + "{\"Type\":\"ClientNoteCategories\",\"List\":[\"Meeting\",\"Phone call\",\"Follow-up\"]},{\"Type\":\"ClientDocumentCategories\",\"List\":[\"Contract\",\"Proposal\"]}]}",
                Batch(Master(), "{\"Type\":\"PhoneSubjects\"},{\"Type\":\"PhoneResults\"},{\"Type\":\"ClientNoteCategories\"},{\"Type\":\"ClientDocumentCategories\"}"));
        }
    }
}
