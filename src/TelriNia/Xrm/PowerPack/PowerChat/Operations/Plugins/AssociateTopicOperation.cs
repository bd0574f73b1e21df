using Microsoft.Xrm.Sdk;
using System;

namespace TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins
{
    public partial class AssociateTopicOperation : IPlugin
    {
        /// <summary>
        /// Post-operation of Associate: each pochat_topic linked to a record is sent to the staging service.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            TopicLinkOperation.Execute(serviceProvider, "Associate", (stagingService, operationId, topicId, record) =>
                stagingService.AssociateTopic(operationId, topicId, record.LogicalName, record.Id));
        }
    }
}
