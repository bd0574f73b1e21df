using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerChat.Models;

namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{
    /// <summary>
    /// Pairs a chat topic with the CRM record it should be linked to; both properties start out
    /// null.
    /// </summary>
    public class TopicRequest
    {
        public TopicRequest() { }

        public Topic TopicToLink { get; set; }

        public EntityReference EntityToLink { get; set; }
    }
}
