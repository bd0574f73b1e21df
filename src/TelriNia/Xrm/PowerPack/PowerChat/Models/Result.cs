using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    /// <summary>
    /// Data contract returned by the staging service: a failure carries its reason in Message.
    /// </summary>
    [DataContract]
    public class Result<T>
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public T Data { get; set; }
    }
}
