using AssemblyMetadata;
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Base of the extensions POExtensionAction runs. An extension answers with its own data
    /// members written as JSON.
    /// </summary>
    [DataContract]
    public abstract class POExtension
    {
        public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

        public string ToJSONString()
        {
            return CrmConfiguration.SerializeToJson(this);
        }

        /// <summary>
        /// The answer of an extension that failed: Success false and the message.
        /// </summary>
        public static string ReportError(string message)
        {
            return CrmConfiguration.SerializeToJson(new ErrorReport { ErrorMessage = message });
        }

        [DataContract]
        private sealed class ErrorReport
        {
            [DataMember]
            public bool Success { get; set; }

            [DataMember]
            public string ErrorMessage { get; set; }
        }
    }

    public class POExtensionException : Exception
    {
        public POExtensionException(string message) : base(message) { }
    }
}
