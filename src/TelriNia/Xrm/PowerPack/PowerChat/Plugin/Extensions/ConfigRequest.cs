/*
 * Holds four settings as a data contract, so contract serializers write only the members marked
 * DataMember.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{
    [DataContract]
    public class ConfigRequest
    {
        [DataMember]
        public string CloudUrl { get; set; }
        [DataMember]
        public string SecretWord { get; set; }
        [DataMember]
        public string UserName { get; set; }
        /// <summary>
        /// Nullable, so a request can leave the box id unset.
        /// </summary>
        [DataMember]
        public Guid? BoxId { get; set; }
    }
}
