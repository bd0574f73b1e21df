using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    /// <summary>
    /// Data contract sent with every staging service call: the organization, the signed operation
    /// text, its UTC time and the HMAC hash over them.
    /// </summary>
    [DataContract]
    public class OperationId
    {
        [DataMember]
        public Guid OrgId { get; set; }

        [DataMember]
        public string OrgName { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public string Hash { get; set; }
    }
}
