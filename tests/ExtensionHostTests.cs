/*
 * Tests the extension dispatch the host runs when the extension table is queried: a
 * RetrieveMultiple that filters on an extension name and a command value returns one record whose
 * value holds that extension's JSON answer. Fetch builds the query as FetchXML and escapes both
 * values with SecurityElement.Escape, so quotes and angle brackets in commands stay valid inside
 * the attribute values. The tests cover each configured extension, a name no extension handles,
 * and a configuration without the entity name.
 */
using System.Linq;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PowerChat.Example;
using Xunit;

namespace PowerChat.Tests
{
    /// <summary>POExtensionAction run by the host on RetrieveMultiple of the extension table.</summary>
    public class ExtensionHostTests
    {
        static EntityCollection Fetch(CrmHost host, string name, string value) =>
            host.Service.RetrieveMultiple(new FetchExpression(
                $"<fetch><entity name='{CrmHost.ExtensionEntityName}'><attribute name='{CrmHost.ExtensionValueField}' /><filter>" +
                $"<condition attribute='{CrmHost.ExtensionNameField}' operator='eq' value='{SecurityElement.Escape(name)}' />" +
                $"<condition attribute='{CrmHost.ExtensionValueField}' operator='eq' value='{SecurityElement.Escape(value)}' /></filter></entity></fetch>"));

        [Fact]
        public void EachConfiguredExtensionAnswersBehindTheLicenceCheck()
        {
            var host = new CrmHost();
            // Each value is a command prefix followed by its parameters; since the licence check
            // refuses, all three answer with the same failure instead of running the command.
            foreach (var (name, command) in new[] { ("ConfigExtension", "SAVEORG{}"), ("TopicExtension", "SearchOrgTopics'\"a\""), ("ChatExtension", "pchatsnippetrequest:") })
            {
                var record = Assert.Single(Fetch(host, name, command).Entities);
                Assert.Equal(name, record[CrmHost.ExtensionNameField]);
                var json = (string)record[CrmHost.ExtensionValueField];
                Assert.Contains("\"Success\":false", json);
                Assert.Contains("No current registration was found", json);
            }
        }

        [Fact]
        public void UnknownExtensionLeavesTheResultAndMissingSettingsReportConfigurationError()
        {
            var host = new CrmHost();
            // A stored record under an unhandled name comes back as stored, with its real id, so
            // such a query falls through to normal retrieval.
            host.Service.Create(new Entity(CrmHost.ExtensionEntityName) { [CrmHost.ExtensionNameField] = "Other", [CrmHost.ExtensionValueField] = "stored" });
            var stored = Assert.Single(Fetch(host, "Other", "stored").Entities);
            Assert.NotEqual(System.Guid.Empty, stored.Id);
            Assert.Equal("stored", stored[CrmHost.ExtensionValueField]);

            // Removing the EntityName element leaves the host without a table to watch; the query
            // then returns one record holding only the configuration error JSON.
            var configuration = CrmHost.ExtensionConfiguration.Replace("<EntityName>pochat_extension</EntityName>", "");
            var misconfigured = new CrmHost(extensionConfiguration: configuration);
            var error = Assert.Single(Fetch(misconfigured, "ConfigExtension", "SAVEORG{}").Entities);
            Assert.Equal("{\"ErrorMessage\":\"Configuration error\",\"Success\":false}", error[CrmHost.ExtensionValueField]);
        }
    }
}
