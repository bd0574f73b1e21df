/*
 * Declares the WCF contract the plug-ins reach through a channel factory. Each operation returns a
 * Result whose Success is false on failure, with the reason in Message, and TopicLinkOperation
 * turns such a failure into a plug-in exception. The Save and Delete operations follow creates,
 * updates and deletes of agents, chat boxes and topics, and the Associate and Disassociate
 * operations follow the links of a topic.
 */
using System;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerChat.Models;

namespace TelriNia.Xrm.PowerPack.PowerChat.Services
{
    /// <summary>
    /// The vendor's cloud staging service at &lt;CloudUrl&gt;/StagingService.svc. Every call but
    /// SaveOrg is signed with Authentication.CreateOperation under the organization's secret word.
    /// </summary>
    [ServiceContract]
    public interface IStagingService
    {
        /// <summary>
        /// Carries the secret word itself, unlike the other calls, which carry only a hash made
        /// with it.
        /// </summary>
        [OperationContract]
        Result<string> SaveOrg(OperationId operationId, string secretWord, string userName);

        [OperationContract]
        Result<Guid?> RetrieveClientId(OperationId operationId);

        [OperationContract]
        Result<string> GenerateChatBoxScript(OperationId operationId, Guid boxId);

        [OperationContract]
        Result<string> SaveAgent(OperationId operationId, Guid agentId, string agentJson, string userId);

        [OperationContract]
        Result<string> DeleteAgent(OperationId operationId, Guid agentId);

        [OperationContract]
        Result<string> SaveChatBox(OperationId operationId, Guid boxId, string html, string userId);

        [OperationContract]
        Result<string> DeleteChatBox(OperationId operationId, Guid boxId);

        [OperationContract]
        Result<string> SaveTopic(OperationId operationId, Guid topicId, string topicJson, string userId);

        [OperationContract]
        Result<string> DeleteTopic(OperationId operationId, Guid topicId);

        /// <summary>
        /// recordLogicalName and recordId name the record on the other side of the link;
        /// TopicLinkOperation sends one call for each topic pair.
        /// </summary>
        [OperationContract]
        Result<string> AssociateTopic(OperationId operationId, Guid topicId, string recordLogicalName, Guid recordId);

        [OperationContract]
        Result<string> DisassociateTopic(OperationId operationId, Guid topicId, string recordLogicalName, Guid recordId);
    }
}
