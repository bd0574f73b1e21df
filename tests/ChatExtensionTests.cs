/*
 * Drives ChatExtension's handlers through ExtensionCall.Run against an in-memory CrmHost. Each
 * call passes a command prefix and a JSON body, or comma-separated ids, then reads the returned
 * JSON and retrieves the CRM records the handler wrote. The four-argument Run asserts there was no
 * exception and Success is true, while the out-error form is kept for calls expected to fail. Some
 * records are seeded straight through host.Context.AddEntity so their ids, owners and createdon
 * are fixed by the test. Only the agent request touches the staging service, after
 * ConfigExtension's SaveOrg has stored its URL and secret word.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PowerChat.Example;
using TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using Xunit;

namespace PowerChat.Tests
{
    /// <summary>ChatExtension's ten commands, called behind the licence check.</summary>
    public class ChatExtensionTests
    {
        /// <summary>
        /// Gives back the handler's JSON and hands any thrown exception out in error instead of
        /// failing, for tests that expect a refusal.
        /// </summary>
        static JsonElement Run(CrmHost host, string handler, string command, string parameters, out Exception error) =>
            ExtensionCall.Run(host, new ChatExtension(), handler, command, parameters, out error);

        /// <summary>
        /// For calls that must succeed: the handler's ErrorMessage is the assertion message, so a
        /// failing run shows why.
        /// </summary>
        static JsonElement Run(CrmHost host, string handler, string prefix, string parameters)
        {
            var result = Run(host, handler, prefix, parameters, out var error);
            Assert.Null(error);
            Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("ErrorMessage").GetString());
            return result;
        }

        /// <summary>
        /// Only the named columns are read; a column that was never set is absent, which the
        /// stranger check in the batch test relies on.
        /// </summary>
        static Entity Chat(CrmHost host, Guid id, params string[] columns) => host.Service.Retrieve("pchat_chat", id, new ColumnSet(columns));

        [Fact]
        public void AgentRequestReturnsTheAgentClientIdSignatureAndTopics()
        {
            var host = new CrmHost();
            // Stores the cloud URL and the secret word "agent word" that the signature below must
            // verify under; this call's own result is not checked.
            ExtensionCall.Run(host, new ConfigExtension(), "SaveOrg", "SAVEORG", $"{{\"CloudUrl\":\"{Staging.Url}\",\"SecretWord\":\"agent word\"}}", out _);
            // With no chat_agent yet, the request is refused with this ErrorMessage; the out error
            // is discarded, so only the message is asserted.
            var noAgent = Run(host, "InitializeChat", "pchatagentrequest:", "", out _);
            Assert.Equal("No agent record was found for the current user.", noAgent.GetProperty("ErrorMessage").GetString());

            // The agent's user column holds host.UserId, the id the handler's answer is compared
            // against below.
            var agent = host.Service.Create(new Entity("chat_agent") { ["chat_name"] = "Ann", ["chat_mainphone"] = "555", ["user"] = new EntityReference("systemuser", host.UserId) });
            var topic = host.Service.Create(new Entity("pochat_topic") { ["pochat_name"] = "Billing", ["pochat_color"] = "red" });
            // This topic is not associated with the agent, so the single Billing topic asserted
            // below shows that only linked topics are returned.
            host.Service.Create(new Entity("pochat_topic") { ["pochat_name"] = "Unlinked", ["pochat_color"] = "red" });
            host.Service.Associate("chat_agent", agent, new Relationship(CrmHost.TopicAgentRelationship), new EntityReferenceCollection { new EntityReference("pochat_topic", topic) });

            var result = Run(host, "InitializeChat", "pchatagentrequest:", "");
            Assert.Equal("Ann", result.GetProperty("Agent").GetProperty("Name").GetString());
            Assert.Equal(agent, result.GetProperty("Agent").GetProperty("Id").GetGuid());
            Assert.Equal(Staging.Url, result.GetProperty("CloudUrl").GetString());
            // Sig must verify under the word given to SaveOrg, with the returned Cid and Uts and
            // the created agent's id.
            Assert.True(Authentication.VerifyAgent("agent word", result.GetProperty("Sig").GetString(), result.GetProperty("Cid").GetGuid(), agent, result.GetProperty("Uts").GetString()));
            Assert.Equal("Billing", result.GetProperty("Topics").EnumerateArray().Single().GetProperty("Name").GetString());
        }

        [Fact]
        public void SnippetsAndAgentLocationsAreListed()
        {
            var host = new CrmHost();
            host.Service.Create(new Entity("chat_snippet") { ["chat_name"] = "Hello", ["chat_message"] = "Hi, how can I help?" });
            host.Service.Create(new Entity("chat_snippet") { ["chat_name"] = "Bye", ["chat_message"] = "Goodbye." });
            var snippets = Run(host, "RetrieveSnippets", "pchatsnippetrequest:", "").GetProperty("Snippets");
            // Both lists are sorted before comparing, because the handler's order is not asserted.
            Assert.Equal(new[] { "Bye", "Hello" }, snippets.EnumerateArray().Select(s => s.GetProperty("Name").GetString()).OrderBy(n => n));

            // Saved straight into CRM's store: no staging service is set up here.
            var owner = new EntityReference("systemuser", host.UserId);
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), userless = Guid.NewGuid();
            host.Context.AddEntity(new Entity("chat_agent", first) { ["chat_name"] = "First", ["chat_agentid"] = first, ["ownerid"] = owner });
            host.Context.AddEntity(new Entity("chat_agent", second) { ["chat_name"] = "Second", ["chat_agentid"] = second, ["ownerid"] = owner });
            // This agent's id is not in the request, so it must not be listed.
            host.Context.AddEntity(new Entity("chat_agent", Guid.NewGuid()) { ["chat_name"] = "Not asked", ["ownerid"] = owner });
            // Asked for but with no ownerid, and the expected list leaves it out.
            host.Context.AddEntity(new Entity("chat_agent", userless) { ["chat_name"] = "No user", ["chat_agentid"] = userless });

            // This handler takes comma-separated agent ids rather than JSON.
            var agents = Run(host, "UpdateIpLocation", "updatelocationrequest:", $"{first},{second},{userless}").GetProperty("Agents");
            Assert.Equal(new[] { "First", "Second" }, agents.EnumerateArray().Select(a => a.GetProperty("Name").GetString()).OrderBy(n => n));
            Assert.All(agents.EnumerateArray(), a => Assert.Equal(host.UserId, a.GetProperty("UserId").GetGuid()));
        }

        [Fact]
        public void ChatIsCreatedRegardingTheContactElseTheLeadAndItsLogUpdated()
        {
            var host = new CrmHost();
            // No record is made for the box: its id is only written into cs_chatstationid.
            var box = Guid.NewGuid();
            var lead = host.Service.Create(new Entity("lead") { ["fullname"] = "Lee Lead" });
            var contact = host.Service.Create(new Entity("contact") { ["fullname"] = "Cora Contact" });

            // Both ContactId and LeadId name existing records, and the chat regards the contact,
            // so the contact is preferred.
            var result = Run(host, "RetrieveTopics", "retrievetopicsrequest:", $"{{\"WebId\":\"web-7\",\"Topics\":\"Billing\",\"ContactId\":\"{contact}\",\"LeadId\":\"{lead}\",\"BoxId\":\"{box}\"}}");
            var chatId = result.GetProperty("RecordId").GetGuid();
            var chat = Chat(host, chatId, "subject", "pchat_topics", "regardingobjectid", "cs_chatstationid");
            // The chat's subject holds the WebId, the value later calls use to find a visitor's
            // chats.
            Assert.Equal("web-7", chat["subject"]);
            Assert.Equal("Billing", chat["pchat_topics"]);
            Assert.Equal(new EntityReference("contact", contact), chat["regardingobjectid"]);
            Assert.Equal("Cora Contact", result.GetProperty("Regarding").GetProperty("Name").GetString());
            Assert.Equal(box, chat.GetAttributeValue<EntityReference>("cs_chatstationid").Id);
            // RecordId2 is a note created with the chat and attached to it through objectid.
            var note = host.Service.Retrieve("annotation", result.GetProperty("RecordId2").GetGuid(), new ColumnSet("objectid", "documentbody"));
            Assert.Equal(new EntityReference("pchat_chat", chatId), note["objectid"]);

            // This ContactId names no record, so the chat falls back to regarding the lead.
            var leadChat = Run(host, "RetrieveTopics", "retrievetopicsrequest:", $"{{\"WebId\":\"web-8\",\"ContactId\":\"{Guid.NewGuid()}\",\"LeadId\":\"{lead}\"}}");
            Assert.Equal("lead", leadChat.GetProperty("Regarding").GetProperty("LogicalName").GetString());

            // Left unclosed so it can end with or without AnnotationId; 10:00 to 10:30 UTC should
            // give actualdurationminutes 30.
            var log = $"{{\"ActivityId\":\"{chatId}\",\"ActualStartUtcIso\":\"2026-12-14T10:00:00.0000000Z\",\"ActualEndUtcIso\":\"2026-12-14T10:30:00.0000000Z\",\"Description\":\"Asked about an invoice\",\"VisitorInfo\":\"Firefox\",\"JsonData\":\"[1,2]\"";
            // With AnnotationId, the existing note is rewritten and its documentbody becomes the
            // base64 of JsonData, here "[1,2]".
            Run(host, "UpdateChatLog", "updatechatlogrequest:", log + $",\"AnnotationId\":\"{note.Id}\"}}");
            chat = Chat(host, chatId, "actualdurationminutes", "description", "cs_metadata");
            Assert.Equal(30, chat["actualdurationminutes"]);
            Assert.Equal("Asked about an invoice", chat["description"]);
            Assert.Equal("[1,2]", Encoding.UTF8.GetString(Convert.FromBase64String(host.Service.Retrieve("annotation", note.Id, new ColumnSet("documentbody")).GetAttributeValue<string>("documentbody"))));

            // Without AnnotationId, a new note is created on the same chat instead.
            var newNote = Run(host, "UpdateChatLog", "updatechatlogrequest:", log + "}").GetProperty("RecordId2").GetGuid();
            Assert.NotEqual(note.Id, newNote);
            Assert.Equal(new EntityReference("pchat_chat", chatId), host.Service.Retrieve("annotation", newNote, new ColumnSet("objectid"))["objectid"]);
        }

        [Fact]
        public void ChatLogCreatesACaseLinkedBackOnTheChatOrARecordItRegards()
        {
            var host = new CrmHost();
            var contact = host.Service.Create(new Entity("contact") { ["fullname"] = "Cora" });
            var chat = host.Service.Create(new Entity("pchat_chat") { ["subject"] = "web-1" });

            // The customer value is a bare contact id, yet it is saved as a contact reference in
            // customerid.
            var result = Run(host, "CreateChatLog", "createchatlogrequest:",
                $"{{\"ActivityId\":\"{chat}\",\"LogicalName\":\"incident\",\"Attributes\":[{{\"Name\":\"title\",\"Value\":\"Invoice\"}},{{\"Name\":\"customer\",\"Value\":\"{contact}\"}},{{\"Name\":\"description\",\"Value\":\"Wrong total\"}}]}}");
            var caseId = result.GetProperty("Regards").GetProperty("recordGuid").GetGuid();
            var saved = host.Service.Retrieve("incident", caseId, new ColumnSet("title", "customerid", "description"));
            Assert.Equal("Invoice", saved["title"]);
            Assert.Equal(new EntityReference("contact", contact), saved["customerid"]);
            // The case is recorded on the chat as |title||id; so here it reads |Invoice||<case
            // id>;.
            Assert.Equal($"|Invoice||{caseId};", Chat(host, chat, "pchat_linkedrecords")["pchat_linkedrecords"]);

            // A lead created this way becomes the chat's regardingobjectid and is returned under
            // Regarding, whereas the case came back under Regards.
            result = Run(host, "CreateChatLog", "createchatlogrequest:",
                $"{{\"ActivityId\":\"{chat}\",\"LogicalName\":\"lead\",\"Attributes\":[{{\"Name\":\"lastname\",\"Value\":\"Lee\"}}]}}");
            var regarding = Chat(host, chat, "regardingobjectid").GetAttributeValue<EntityReference>("regardingobjectid");
            Assert.Equal("lead", regarding.LogicalName);
            Assert.Equal(regarding.Id, result.GetProperty("Regarding").GetProperty("Id").GetGuid());
            Assert.Equal("Lee", host.Service.Retrieve("lead", regarding.Id, new ColumnSet("lastname"))["lastname"]);
        }

        [Fact]
        public void EveryChatOfTheWebIdIsLinkedToTheRecordInBatches()
        {
            var host = new CrmHost();
            var contact = Guid.NewGuid();
            // 1001 chats, one more than the 1000 a batch holds, so linking needs a second batch
            // and the trace notes the limit.
            var chats = Enumerable.Range(0, 1001).Select(i => new Entity("pchat_chat", Guid.NewGuid()) { ["subject"] = "web-9" }).ToList();
            chats.ForEach(host.Context.AddEntity);
            // A chat of another WebId must be left without a regarding record.
            var stranger = host.Service.Create(new Entity("pchat_chat") { ["subject"] = "web-0" });

            // The contact id names no record; only the reference is written onto each chat.
            Run(host, "LinkChatActivityToRecord", "linkchattorecordrequest:", $"{{\"WebId\":\"web-9\",\"ContactId\":\"{contact}\",\"LogicalName\":\"contact\"}}");
            Assert.All(host.Context.CreateQuery("pchat_chat").Where(c => c.Id != stranger),
                c => Assert.Equal(new EntityReference("contact", contact), c["regardingobjectid"]));
            Assert.False(Chat(host, stranger, "regardingobjectid").Contains("regardingobjectid"));
            Assert.Contains("Batch size limited to 1000.", host.Tracing.DumpTrace());
        }

        [Fact]
        public void ChatIsRatedItsUserAddedOnceAndTheVisitorsHistoryListed()
        {
            var host = new CrmHost();
            var current = host.Service.Create(new Entity("pchat_chat") { ["subject"] = "web-5" });
            // Seven chats on consecutive days, day 0 to day 6, with fixed createdon values so the
            // history order is known.
            var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            for (int day = 0; day < 7; day++)
            {
                host.Context.AddEntity(new Entity("pchat_chat", Guid.NewGuid())
                {
                    ["subject"] = "web-5", ["description"] = $"day {day}", ["createdon"] = start.AddDays(day),
                    ["createdby"] = new EntityReference("systemuser", host.UserId), ["modifiedby"] = new EntityReference("systemuser", host.UserId)
                });
            }

            // RatingCode 4 is stored as the option set value 4 in pchat_rating.
            Run(host, "TagChat", "tagchatrequest:", $"{{\"ActivityId\":\"{current}\",\"RatingCode\":4}}");
            Assert.Equal(new OptionSetValue(4), Chat(host, current, "pchat_rating")["pchat_rating"]);

            var addUser = $"{{\"ActivityId\":\"{current}\",\"UserId\":\"{host.UserId}\"}}";
            // Called twice with the same user, yet the to list ends up with one party, so a repeat
            // call must not add the user again.
            Run(host, "AddLeadToTopic", "addleadtotopicrequest:", addUser);
            Run(host, "AddLeadToTopic", "addleadtotopicrequest:", addUser);
            var party = Chat(host, current, "to").GetAttributeValue<EntityCollection>("to").Entities.Single();
            Assert.Equal(new EntityReference("systemuser", host.UserId), party["partyid"]);

            // Eight chats share web-5, but TotalCount is 7 and none of the five listed is the
            // current chat, so the chat named by ActivityId is left out; the newest five, day 6
            // down to day 2, are returned.
            var history = Run(host, "RetrieveChatHistory", "retrievechathistoryrequest:", $"{{\"ActivityId\":\"{current}\",\"WebId\":\"web-5\"}}").GetProperty("ChatHistory");
            Assert.Equal(new[] { "day 6", "day 5", "day 4", "day 3", "day 2" }, history.GetProperty("Activities").EnumerateArray().Select(a => a.GetProperty("Description").GetString()));
            Assert.Equal(7, history.GetProperty("TotalCount").GetInt32());
            var latest = history.GetProperty("Activities")[0];
            // CreatedBy is returned as the user's name text, not as an id.
            Assert.Equal("Demo User", latest.GetProperty("CreatedBy").GetString());
            // createdon is formatted with the invariant "g" pattern, so day 6 reads 01/07/2026
            // 00:00.
            Assert.Equal(start.AddDays(6).ToString("g", CultureInfo.InvariantCulture), latest.GetProperty("CreatedOnText").GetString());
        }

        [Fact]
        public void MissingRequiredFieldsAreReported()
        {
            var host = new CrmHost();
            var chat = Guid.NewGuid();
            // Each row gives a handler, its prefix, a JSON body lacking one required field, and
            // that field's name; the two LinkChatActivityToRecord rows show WebId is checked
            // before ContactId.
            foreach (var (handler, prefix, json, field) in new[]
            {
                ("UpdateChatLog", "updatechatlogrequest:", "{}", "ActivityId"),
                ("CreateChatLog", "createchatlogrequest:", "{}", "ActivityId"),
                ("TagChat", "tagchatrequest:", $"{{\"ActivityId\":\"{chat}\"}}", "RatingCode"),
                ("RetrieveChatHistory", "retrievechathistoryrequest:", $"{{\"ActivityId\":\"{chat}\"}}", "WebId"),
                ("LinkChatActivityToRecord", "linkchattorecordrequest:", "{\"LogicalName\":\"contact\"}", "WebId"),
                ("LinkChatActivityToRecord", "linkchattorecordrequest:", "{\"WebId\":\"w\",\"LogicalName\":\"contact\"}", "ContactId"),
                ("AddLeadToTopic", "addleadtotopicrequest:", $"{{\"ActivityId\":\"{chat}\"}}", "UserId"),
            })
            {
                var result = Run(host, handler, prefix, json, out var error);
                // A missing field surfaces as an ArgumentNullException whose ParamName is the JSON
                // field name, and the returned JSON still carries Success false.
                Assert.Equal(field, Assert.IsType<ArgumentNullException>(error).ParamName);
                Assert.False(result.GetProperty("Success").GetBoolean());
            }
        }
    }
}
