/*
 * Tests the topic extension's handlers on pchat_chat activities, called through ExtensionCall on a
 * fresh host. Request builds the UpdateTopic and UnassociateTopic parameters: the topic to link,
 * with an id or null, and the chat to link it to. TopicsOf lists the names of topics linked to one
 * chat through HandleRetrieveTopics. Topics are stored in new_such and links in
 * new_such_pchat_chat, which the tests count directly to prove nothing is duplicated.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using PowerChat.Example;
using TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions;
using Xunit;

namespace PowerChat.Tests
{
    /// <summary>TopicExtension's commands on a chat activity, called behind the licence check.</summary>
    public class TopicExtensionTests
    {
        static JsonElement Run(CrmHost host, string handler, string command, string parameters, out Exception error) =>
            ExtensionCall.Run(host, new TopicExtension(), handler, command, parameters, out error);

        /// <summary>
        /// The name is interpolated without escaping, so a quote would break the JSON; angle
        /// brackets pass through, which the markup test relies on. Null becomes a JSON null id.
        /// </summary>
        static string Request(string name, Guid chat, Guid? topicId = null) =>
            $"{{\"TopicToLink\":{{\"Id\":{(topicId == null ? "null" : $"\"{topicId}\"")},\"Name\":\"{name}\",\"Color\":\"red\"}},\"EntityToLink\":{{\"Id\":\"{chat}\",\"LogicalName\":\"pchat_chat\"}}}}";

        /// <summary>
        /// Yields an empty array when no topic is linked to the chat.
        /// </summary>
        static string[] TopicsOf(CrmHost host, Guid chat) =>
            Run(host, "HandleRetrieveTopics", "CreateTopic'", $"{{\"Id\":\"{chat}\",\"LogicalName\":\"pchat_chat\"}}", out _)
                .GetProperty("Topics").EnumerateArray().Select(t => t.GetProperty("Name").GetString()).ToArray();

        [Fact]
        public void TopicsAreCreatedLinkedOnceListedAndUnlinked()
        {
            var host = new CrmHost();
            var chat = host.Service.Create(new Entity("pchat_chat") { ["subject"] = "web-1" });
            var other = host.Service.Create(new Entity("pchat_chat") { ["subject"] = "web-2" });

            // The first request creates Billing and returns it in Topics; its id is needed later
            // to unlink.
            var created = Run(host, "HandleUpdateTopic", "UpdateTopic'", Request("Billing", chat), out _);
            Assert.True(created.GetProperty("Success").GetBoolean());
            var topicId = new Guid(created.GetProperty("Topics")[0].GetProperty("Id").GetString());
            Assert.Equal(new[] { "Billing" }, TopicsOf(host, chat));
            Assert.Empty(TopicsOf(host, other));

            // The same topic again: no second link, and no second topic.
            var again = Run(host, "HandleUpdateTopic", "UpdateTopic'", Request("Billing", chat), out var error);
            // Repeating the request is not an error; Topics comes back empty because nothing new
            // was linked.
            Assert.Null(error);
            Assert.Empty(again.GetProperty("Topics").EnumerateArray());
            // Still one link row and one topic row after the repeat.
            Assert.Single(host.Context.CreateQuery("new_such_pchat_chat"));
            Assert.Single(host.Context.CreateQuery("new_such"));

            // The same name on another chat links that chat as well, still with no second topic
            // record expected.
            Run(host, "HandleUpdateTopic", "UpdateTopic'", Request("Billing", other), out _);
            Assert.Equal(new[] { "Billing" }, TopicsOf(host, other));

            // Unlinking by topic id removes only the link to this chat, so the other chat keeps
            // Billing.
            Assert.True(Run(host, "HandleUnassociateTopic", "UnassociateTopic'", Request("Billing", chat, topicId), out _).GetProperty("Success").GetBoolean());
            Assert.Empty(TopicsOf(host, chat));
            Assert.Equal(new[] { "Billing" }, TopicsOf(host, other));
        }

        [Fact]
        public void SearchFindsNamesContainingTheTextAndRefusesMarkup()
        {
            var host = new CrmHost();
            var chat = host.Service.Create(new Entity("pchat_chat"));
            foreach (var name in new[] { "Billing", "Rebill", "Sales" })
            {
                Run(host, "HandleUpdateTopic", "UpdateTopic'", Request(name, chat), out _);
            }

            // The search text is a bare JSON string and matches regardless of case: "bill" finds
            // Billing and Rebill but not Sales.
            var found = Run(host, "HandleSearchOrgTopics", "SearchOrgTopics'", "\"bill\"", out _);
            Assert.Equal(new[] { "Billing", "Rebill" }, found.GetProperty("Topics").EnumerateArray().Select(t => t.GetProperty("Name").GetString()));

            // Each contains a character the handler refuses, which it throws as an exception
            // rather than returning in the answer.
            foreach (var bad in new[] { "\"a<b\"", "\"a>b\"", "\"a\\\"b\"" })
            {
                Run(host, "HandleSearchOrgTopics", "SearchOrgTopics'", bad, out var error);
                Assert.Equal("Invalid characters in value", error.Message);
            }
            // The same check guards a topic name on update, where the answer also reports failure.
            var refused = Run(host, "HandleUpdateTopic", "UpdateTopic'", Request("x<y", chat), out var updateError);
            Assert.Equal("Invalid characters in value", updateError.Message);
            Assert.False(refused.GetProperty("Success").GetBoolean());
        }
    }
}
