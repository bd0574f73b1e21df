/*
 * Tests the record plug-ins that send agents, chat boxes, topics and topic–agent links to the
 * staging service under the host's organization. Staging.NewHost gives each test a host whose
 * settings point at the running service and which is registered there. Stored reads back what the
 * service holds for a record id, null once the record is deleted. Each test drives create, update,
 * delete, associate or disassociate through host.Service, so the plug-ins run in the pipeline on
 * those messages. The last test covers the error paths: no settings, blank HTML, a missing
 * pre-image and an unregistered organization, where the refused change does not persist.
 */
using System;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using PowerChat.Example;
using TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins;
using Xunit;

namespace PowerChat.Tests
{
    /// <summary>The record plug-ins run by the host's pipeline against the staging stand-in.</summary>
    public class RecordPluginTests
    {
        /// <summary>
        /// Keyed by organization and record id, so hosts from other tests sharing the service do
        /// not see each other's records.
        /// </summary>
        static string Stored(CrmHost host, Guid id) => Staging.Service.Stored(host.OrganizationId, id);

        [Fact]
        public void AgentIsSavedUpdatedFromItsImagesAndDeleted()
        {
            var host = Staging.NewHost();
            var id = host.Service.Create(new Entity("chat_agent")
            {
                ["chat_name"] = "Ann", ["chat_primaryemail"] = "ann@example.com", ["chat_imageurl"] = "https://img/ann.png",
                ["user"] = new EntityReference("systemuser", host.UserId)
            });
            // The stored value is JSON built from the record; only fragments are checked, so
            // property order does not matter.
            Assert.Contains("\"Name\":\"Ann\"", Stored(host, id));
            Assert.Contains($"\"Id\":\"{id}\"", Stored(host, id));

            // The update carries only the phone, yet the email, image and user still appear, so
            // the sent record is completed from the pre-image.
            host.Service.Update(new Entity("chat_agent", id) { ["chat_mainphone"] = "555-0100" });
            var json = Stored(host, id);
            Assert.Contains("\"MainPhone\":\"555-0100\"", json);
            Assert.Contains("\"PrimaryEmail\":\"ann@example.com\"", json);
            // Forward slashes are escaped in the stored JSON, so the URL reads
            // https:\/\/img\/ann.png.
            Assert.Contains("\"ImageUrl\":\"https:\\/\\/img\\/ann.png\"", json);
            Assert.Contains($"\"UserId\":\"{host.UserId}\"", json);

            host.Service.Delete("chat_agent", id);
            Assert.Null(Stored(host, id));
        }

        [Fact]
        public void ChatBoxHtmlIsSavedAndDeleted()
        {
            var host = Staging.NewHost();
            var id = host.Service.Create(new Entity("chat_chatbox") { ["chat_code"] = "<div>chat</div>", ["chat_name"] = "Box" });
            Assert.Equal("<div>chat</div>", Stored(host, id));
            // Renaming leaves the stored HTML unchanged; for a chat box the service holds only its
            // code.
            host.Service.Update(new Entity("chat_chatbox", id) { ["chat_name"] = "Renamed" });
            Assert.Equal("<div>chat</div>", Stored(host, id));
            host.Service.Delete("chat_chatbox", id);
            Assert.Null(Stored(host, id));
        }

        [Fact]
        public void TopicIsSavedUpdatedFromItsImageAndDeleted()
        {
            var host = Staging.NewHost();
            var id = host.Service.Create(new Entity("pochat_topic") { ["pochat_name"] = "Billing", ["pochat_color"] = "red" });
            Assert.Contains("\"Name\":\"Billing\"", Stored(host, id));
            Assert.Contains($"\"Id\":\"{id}\"", Stored(host, id));
            // Only the colour changes, and the name is still present, again filled in from the
            // image.
            host.Service.Update(new Entity("pochat_topic", id) { ["pochat_color"] = "blue" });
            Assert.Contains("\"Color\":\"blue\"", Stored(host, id));
            Assert.Contains("\"Name\":\"Billing\"", Stored(host, id));
            host.Service.Delete("pochat_topic", id);
            Assert.Null(Stored(host, id));
        }

        [Fact]
        public void TopicLinkedToAnAgentIsSentAndUnlinked()
        {
            var host = Staging.NewHost();
            var topic = host.Service.Create(new Entity("pochat_topic") { ["pochat_name"] = "Sales", ["pochat_color"] = "green" });
            var agent = host.Service.Create(new Entity("chat_agent") { ["chat_name"] = "Bob", ["user"] = new EntityReference("systemuser", host.UserId) });
            var related = new EntityReferenceCollection { new EntityReference("chat_agent", agent) };

            // The link is made from the topic side, with the agent as the related record.
            host.Service.Associate("pochat_topic", topic, new Relationship(CrmHost.TopicAgentRelationship), related);
            Assert.True(Staging.Service.IsLinked(host.OrganizationId, topic, "chat_agent", agent));

            // From the agent's side the topic is the related record.
            host.Service.Disassociate("chat_agent", agent, new Relationship(CrmHost.TopicAgentRelationship), new EntityReferenceCollection { new EntityReference("pochat_topic", topic) });
            // The pair is gone even though the unlink started from the agent, so both directions
            // reach the same link.
            Assert.False(Staging.Service.IsLinked(host.OrganizationId, topic, "chat_agent", agent));
        }

        [Fact]
        public void FailuresAreReportedAsPluginErrors()
        {
            var unconfigured = new CrmHost();
            // With no CloudUrl setting the plug-in fails with the URL lookup message, wrapped as a
            // plug-in error.
            var error = Assert.Throws<InvalidPluginExecutionException>(() => unconfigured.Service.Create(new Entity("chat_chatbox") { ["chat_code"] = "<p/>" }));
            Assert.Equal("Could not call WCF service: Could not retrieve service Url.", error.Message);

            var host = Staging.NewHost();
            // A chat_code of only whitespace counts as missing.
            error = Assert.Throws<InvalidPluginExecutionException>(() => host.Service.Create(new Entity("chat_chatbox") { ["chat_code"] = " " }));
            Assert.Equal("Chat Box Html is Required.", error.Message);

            // Runs an Update directly with no PreImage in the context to reach the plug-in's own
            // check; Stage 40 is post-operation.
            var context = host.Context.GetDefaultPluginContext();
            context.MessageName = "Update";
            context.Stage = 40;
            context.InputParameters["Target"] = new Entity("chat_agent", Guid.NewGuid());
            error = Assert.Throws<InvalidPluginExecutionException>(() => host.Context.ExecutePluginWith(context, new AgentOperation()));
            Assert.Equal("Can not find 'PreImage'", error.Message);

            // Settings are present, but the service holds no registration for this organization,
            // so its refusal surfaces as the plug-in error.
            var unregistered = Staging.NewHost(registered: false);
            error = Assert.Throws<InvalidPluginExecutionException>(() => unregistered.Service.Create(new Entity("pochat_topic") { ["pochat_name"] = "X", ["pochat_color"] = "red" }));
            Assert.Equal("Unsuccessful call to service: Organization is not registered.", error.Message);
            // A refused change is rolled back.
            Assert.Empty(unregistered.Context.CreateQuery("pochat_topic"));
            // Records added straight to the context skip the plug-ins, giving an existing topic
            // and agent for the refused update, delete and link.
            var topic = new Entity("pochat_topic", Guid.NewGuid()) { ["pochat_name"] = "X", ["pochat_color"] = "red" };
            var agent = new Entity("chat_agent", Guid.NewGuid());
            unregistered.Context.AddEntity(topic);
            unregistered.Context.AddEntity(agent);
            Assert.Throws<InvalidPluginExecutionException>(() => unregistered.Service.Update(new Entity("pochat_topic", topic.Id) { ["pochat_color"] = "blue" }));
            Assert.Equal("red", unregistered.Service.Retrieve("pochat_topic", topic.Id, new ColumnSet(true))["pochat_color"]);
            Assert.Throws<InvalidPluginExecutionException>(() => unregistered.Service.Delete("pochat_topic", topic.Id));
            Assert.True(unregistered.Context.ContainsEntity("pochat_topic", topic.Id));
            error = Assert.Throws<InvalidPluginExecutionException>(() => unregistered.Service.Associate("pochat_topic", topic.Id, new Relationship(CrmHost.TopicAgentRelationship),
                new EntityReferenceCollection { agent.ToEntityReference() }));
            Assert.Equal("Unsuccessful call to service: Organization is not registered.", error.Message);
            // The link table stays empty after the refused associate.
            Assert.Empty(unregistered.Context.CreateQuery(CrmHost.TopicAgentRelationship));
        }
    }
}
