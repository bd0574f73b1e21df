using Microsoft.Xrm.Sdk;
using System;

namespace TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins
{
    public partial class DisassociateTopicOperation : IPlugin
    {
        /// <summary>
        /// Post-operation of Disassociate: each pochat_topic unlinked from a record is sent to the staging service.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            TopicLinkOperation.Execute(serviceProvider, "Disassociate", (stagingService, operationId, topicId, record) =>
                stagingService.DisassociateTopic(operationId, topicId, record.LogicalName, record.Id));
        }
    }
}
