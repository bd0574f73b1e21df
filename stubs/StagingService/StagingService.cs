// Stands in for the vendor's cloud "staging service" (IStagingService at
// https://<host>/StagingService.svc), which cannot be had. It keeps organizations, agents, chat
// boxes, topics and topic links in memory, and checks every signed call with
// Authentication.ValidateOperation under the organization's secret word.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using TelriNia.Xrm.PowerPack.PowerChat.Services;

namespace PowerChat.Stubs.StagingService
{
    public class StagingService : IStagingService
    {
        class Organization
        {
            public string SecretWord;
            public Guid ClientId = Guid.NewGuid();
            public Guid BoxId = Guid.NewGuid();
            public readonly Dictionary<Guid, string> Agents = new Dictionary<Guid, string>();
            public readonly Dictionary<Guid, string> ChatBoxes = new Dictionary<Guid, string>();
            public readonly Dictionary<Guid, string> Topics = new Dictionary<Guid, string>();
            public readonly HashSet<(Guid Topic, string Table, Guid Record)> TopicLinks = new HashSet<(Guid, string, Guid)>();
        }

        readonly ConcurrentDictionary<Guid, Organization> _organizations = new ConcurrentDictionary<Guid, Organization>();

        public Result<string> SaveOrg(OperationId operationId, string secretWord, string userName)
        {
            if (operationId == null || operationId.OrgId == Guid.Empty || string.IsNullOrWhiteSpace(operationId.OrgName) || string.IsNullOrWhiteSpace(secretWord))
            {
                return Log("SaveOrg", operationId, Fail<string>("Organization id, name and secret word are required."));
            }
            var organization = _organizations.GetOrAdd(operationId.OrgId, id => new Organization());
            lock (organization)
            {
                organization.SecretWord = secretWord;
                return Log("SaveOrg", operationId, Ok(organization.BoxId.ToString()));
            }
        }

        public Result<Guid?> RetrieveClientId(OperationId operationId) =>
            Run<Guid?>("RetrieveClientId", operationId, organization => Ok<Guid?>(organization.ClientId));

        public Result<string> GenerateChatBoxScript(OperationId operationId, Guid boxId) =>
            Run("GenerateChatBoxScript", operationId, organization => boxId == organization.BoxId || organization.ChatBoxes.ContainsKey(boxId)
                ? Ok($"<script type=\"text/javascript\" src=\"/ChatBox.js?cid={organization.ClientId}&amp;bid={boxId}\"></script>")
                : Fail<string>($"Chat box {boxId} is not known."));

        public Result<string> SaveAgent(OperationId operationId, Guid agentId, string agentJson, string userId) =>
            Run("SaveAgent", operationId, organization => Save<Agent>(organization.Agents, agentId, agentJson));

        public Result<string> DeleteAgent(OperationId operationId, Guid agentId) =>
            Run("DeleteAgent", operationId, organization => Remove(organization.Agents, agentId, "Agent"));

        public Result<string> SaveChatBox(OperationId operationId, Guid boxId, string html, string userId) =>
            Run("SaveChatBox", operationId, organization =>
            {
                if (string.IsNullOrWhiteSpace(html)) { return Fail<string>("Chat box HTML is required."); }
                organization.ChatBoxes[boxId] = html;
                return Ok(boxId.ToString());
            });

        public Result<string> DeleteChatBox(OperationId operationId, Guid boxId) =>
            Run("DeleteChatBox", operationId, organization => Remove(organization.ChatBoxes, boxId, "Chat box"));

        public Result<string> SaveTopic(OperationId operationId, Guid topicId, string topicJson, string userId) =>
            Run("SaveTopic", operationId, organization => Save<Topic>(organization.Topics, topicId, topicJson));

        public Result<string> DeleteTopic(OperationId operationId, Guid topicId) =>
            Run("DeleteTopic", operationId, organization =>
            {
                organization.TopicLinks.RemoveWhere(link => link.Topic == topicId);
                return Remove(organization.Topics, topicId, "Topic");
            });

        public Result<string> AssociateTopic(OperationId operationId, Guid topicId, string recordLogicalName, Guid recordId) =>
            Run("AssociateTopic", operationId, organization =>
            {
                organization.TopicLinks.Add((topicId, recordLogicalName, recordId));
                return Ok(topicId.ToString());
            });

        public Result<string> DisassociateTopic(OperationId operationId, Guid topicId, string recordLogicalName, Guid recordId) =>
            Run("DisassociateTopic", operationId, organization => organization.TopicLinks.Remove((topicId, recordLogicalName, recordId))
                ? Ok(topicId.ToString())
                : Fail<string>($"Topic {topicId} is not linked to {recordLogicalName} {recordId}."));

        /// <summary>Whether the topic is linked to the record (for tests and the console).</summary>
        public bool IsLinked(Guid orgId, Guid topicId, string recordLogicalName, Guid recordId) =>
            _organizations.TryGetValue(orgId, out var organization) && organization.TopicLinks.Contains((topicId, recordLogicalName, recordId));

        /// <summary>The JSON or HTML kept for an agent, chat box or topic id, or null.</summary>
        public string Stored(Guid orgId, Guid id)
        {
            if (!_organizations.TryGetValue(orgId, out var organization)) { return null; }
            lock (organization)
            {
                return organization.Agents.TryGetValue(id, out var value) || organization.ChatBoxes.TryGetValue(id, out value) || organization.Topics.TryGetValue(id, out value) ? value : null;
            }
        }

        Result<T> Run<T>(string name, OperationId operationId, Func<Organization, Result<T>> call)
        {
            if (operationId == null || !_organizations.TryGetValue(operationId.OrgId, out var organization))
            {
                return Log(name, operationId, Fail<T>("Organization is not registered."));
            }
            lock (organization)
            {
                try
                {
                    Authentication.ValidateOperation(organization.SecretWord, operationId);
                }
                catch (InvalidOperationException e)
                {
                    return Log(name, operationId, Fail<T>(e.Message));
                }
                return Log(name, operationId, call(organization));
            }
        }

        static Result<string> Save<T>(Dictionary<Guid, string> store, Guid id, string json)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                {
                    new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception e) when (e is System.Runtime.Serialization.SerializationException || e is System.Xml.XmlException || e is ArgumentException)
            {
                return Fail<string>($"{typeof(T).Name} JSON could not be read: {e.Message}");
            }
            store[id] = json;
            return Ok(id.ToString());
        }

        static Result<string> Remove(Dictionary<Guid, string> store, Guid id, string kind) =>
            store.Remove(id) ? Ok(id.ToString()) : Fail<string>($"{kind} {id} is not known.");

        static Result<T> Ok<T>(T data) => new Result<T> { Success = true, Data = data };

        static Result<T> Fail<T>(string message) => new Result<T> { Success = false, Message = message };

        static Result<T> Log<T>(string name, OperationId operationId, Result<T> result)
        {
            Console.WriteLine($"{name} {operationId?.OrgName} {operationId?.OrgId}: " + (result.Success ? "ok" : "refused: " + result.Message));
            return result;
        }
    }
}
