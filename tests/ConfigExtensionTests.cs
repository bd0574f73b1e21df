/*
 * Tests the configuration extension's handlers by calling them through ExtensionCall on a fresh
 * CrmHost and reading the JSON answer the extension builds. Each test makes its own host, so
 * configuration records and metadata stay separate between tests, while the staging service
 * reached through Staging.Url is shared by all of them. SaveOrg posts CloudUrl and SecretWord to
 * the SAVEORG handler, and Setting reads one pochat_powerchatconfiguration value back by name. The
 * chat box script test runs SaveOrg first because it needs the Browser setting that the save
 * leaves behind.
 */
using System;
using System.Linq;
using System.Text.Json;
using FakeXrmEasy.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using PowerChat.Example;
using TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions;
using Xunit;

namespace PowerChat.Tests
{
    /// <summary>ConfigExtension's commands, called behind the licence check.</summary>
    public class ConfigExtensionTests
    {
        /// <summary>
        /// Binds ExtensionCall to a new ConfigExtension on each call, so no answer from an earlier
        /// run carries over.
        /// </summary>
        static JsonElement Run(CrmHost host, string handler, string command, string parameters, out Exception error) =>
            ExtensionCall.Run(host, new ConfigExtension(), handler, command, parameters, out error);

        /// <summary>
        /// The parameters are interpolated without escaping, so secretWord must not contain quotes
        /// or backslashes or the JSON breaks; the doubled braces emit literal braces.
        /// </summary>
        static JsonElement SaveOrg(CrmHost host, string secretWord, out Exception error) =>
            Run(host, "SaveOrg", "SAVEORG", $"{{\"CloudUrl\":\"{Staging.Url}\",\"SecretWord\":\"{secretWord}\"}}", out error);

        /// <summary>
        /// Single() throws if the setting is missing or stored twice, so every read here also
        /// proves there is exactly one record for that name.
        /// </summary>
        static string Setting(CrmHost host, string name) => host.Service.RetrieveMultiple(new QueryExpression("pochat_powerchatconfiguration")
        {
            ColumnSet = new ColumnSet("pochat_value"),
            Criteria = { Conditions = { new ConditionExpression("pochat_name", ConditionOperator.Equal, name) } }
        }).Entities.Single().GetAttributeValue<string>("pochat_value");

        [Fact]
        public void SaveOrgRegistersAndKeepsTheSettingsTheOtherJobsRead()
        {
            var host = new CrmHost();
            // Saving twice checks that the second call replaces the settings rather than failing
            // or adding duplicates.
            Assert.True(SaveOrg(host, "first", out _).GetProperty("Success").GetBoolean());
            Assert.True(SaveOrg(host, "second", out _).GetProperty("Success").GetBoolean());

            Assert.Equal(Staging.Url, Setting(host, "CloudUrl"));
            Assert.Equal("second", Setting(host, "SecretWord"));
            // Browser is produced by the save, not passed in; only its GUID shape is checked here,
            // and the script test uses it as a box id.
            Assert.True(Guid.TryParse(Setting(host, "Browser"), out _));
            // Three records are CloudUrl, SecretWord and Browser; a duplicate from the second save
            // would make four.
            Assert.Equal(3, host.Context.CreateQuery("pochat_powerchatconfiguration").Count());

            // A record plug-in now reaches the service as this organization, with the new word.
            var box = host.Service.Create(new Entity("chat_chatbox") { ["chat_code"] = "<div/>" });
            // The chat box plug-in reads the settings saved above, so finding the HTML under this
            // organization id shows the registration worked end to end.
            Assert.Equal("<div/>", Staging.Service.Stored(host.OrganizationId, box));
        }

        [Fact]
        public void SaveOrgReportsMissingSettingsAndRefusals()
        {
            var host = new CrmHost();
            // A missing setting makes the handler throw rather than return a failed answer, so the
            // message is read from error.
            Run(host, "SaveOrg", "SAVEORG", "{\"SecretWord\":\"s\"}", out var error);
            Assert.Contains("CloudUrl", error.Message);
            Run(host, "SaveOrg", "SAVEORG", $"{{\"CloudUrl\":\"{Staging.Url}\"}}", out error);
            Assert.Contains("SecretWord", error.Message);

            // An empty organization name is refused by the staging service. The handler catches it
            // and reports it in the JSON with error left null, unlike the missing-setting cases.
            var nameless = new CrmHost(organizationName: "");
            var result = SaveOrg(nameless, "s", out error);
            Assert.Null(error);
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.StartsWith("Unable to save org data. The staging area is producing the following error: Organization id, name", result.GetProperty("ErrorMessage").GetString());
        }

        /// <summary>
        /// Attributes has no public setter, so the sealed-property extension fills it for
        /// InitializeMetadata.
        /// </summary>
        static EntityMetadata Table(string name, params AttributeMetadata[] attributes)
        {
            var table = new EntityMetadata { LogicalName = name };
            table.SetSealedPropertyValue("Attributes", attributes);
            return table;
        }

        /// <summary>
        /// Mutates and returns the passed column so calls nest inline; the label is the upper-cased
        /// name in LCID 1033, which the lead assertion checks as SUBJECT.
        /// </summary>
        static AttributeMetadata Column(AttributeMetadata column, string name, bool validForForm)
        {
            column.LogicalName = name;
            column.DisplayName = new Label(new LocalizedLabel(name.ToUpperInvariant(), 1033), new LocalizedLabel[0]);
            column.SetSealedPropertyValue("IsValidForForm", validForForm);
            return column;
        }

        [Fact]
        public void BoxDataComesWithTheLeadAndContactTextColumns()
        {
            var host = new CrmHost();
            // Of the lead's four columns only subject and description are text columns valid for
            // forms, so the integer column and the form-invalid yomifullname are expected to be
            // dropped; account shows that only lead and contact are listed.
            host.Context.InitializeMetadata(new[]
            {
                Table("lead", Column(new StringAttributeMetadata(), "subject", true), Column(new MemoAttributeMetadata(), "description", true),
                    Column(new IntegerAttributeMetadata(), "numberofemployees", true), Column(new StringAttributeMetadata(), "yomifullname", false)),
                Table("contact", Column(new StringAttributeMetadata(), "jobtitle", true)),
                Table("account", Column(new StringAttributeMetadata(), "name", true))
            });
            // Box data is a raw JSON string, and the answer returns it unchanged as a string, not
            // as a nested object.
            var box = host.Service.Create(new Entity("new_chatbox") { ["new_boxdata"] = "{\"theme\":\"blue\"}" });
            var empty = host.Service.Create(new Entity("new_chatbox"));

            var result = Run(host, "GetDefaultBoxData", "GETBOXDATA", $"{{\"BoxId\":\"{box}\"}}", out _);
            Assert.True(result.GetProperty("Success").GetBoolean());
            Assert.Equal("{\"theme\":\"blue\"}", result.GetProperty("ChatBoxData").GetString());
            // The expected order, subject then description, follows the metadata order.
            Assert.Equal(new[] { "subject", "description" }, result.GetProperty("LeadAttributes").EnumerateArray().Select(a => a.GetProperty("LogicalName").GetString()));
            Assert.Equal("SUBJECT", result.GetProperty("LeadAttributes")[0].GetProperty("DisplayName").GetString());
            Assert.Equal("jobtitle", result.GetProperty("ContactAttributes").EnumerateArray().Single().GetProperty("LogicalName").GetString());

            // A box with no new_boxdata gives a failed answer carrying the message, not an
            // exception.
            result = Run(host, "GetDefaultBoxData", "GETBOXDATA", $"{{\"BoxId\":\"{empty}\"}}", out _);
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal("Box data is empty", result.GetProperty("ErrorMessage").GetString());
        }

        [Fact]
        public void ChatBoxScriptComesFromTheServiceForKnownBoxesOnly()
        {
            var host = new CrmHost();
            // The save registers the organization and stores the box id in Browser, which the
            // service then knows.
            SaveOrg(host, "word", out _);
            var boxId = Setting(host, "Browser");

            var result = Run(host, "SetChatBoxScript", "SETCHATBOXSCRIPT", $"{{\"BoxId\":\"{boxId}\"}}", out _);
            Assert.True(result.GetProperty("Success").GetBoolean());
            // The script from the service embeds the box id as a bid value.
            Assert.Contains($"bid={boxId}", result.GetProperty("ChatBoxScript").GetString());

            // A random id the service has never seen; its error text comes back with the
            // staging-area prefix.
            var unknown = Guid.NewGuid();
            result = Run(host, "SetChatBoxScript", "SETCHATBOXSCRIPT", $"{{\"BoxId\":\"{unknown}\"}}", out _);
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal($"The staging area is producing the following error: Chat box {unknown} is not known.", result.GetProperty("ErrorMessage").GetString());
        }
    }
}
