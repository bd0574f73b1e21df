using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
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
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(GetType()).WriteObject(ms, this);
                ms.Position = 0;
                using (var reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The answer of an extension that failed: Success false and the message.
        /// </summary>
        public static string ReportError(string message)
        {
            return new ErrorReport { ErrorMessage = message }.ToJSONString();
        }

        [DataContract]
        private sealed class ErrorReport : POExtension
        {
            [DataMember]
            public bool Success { get; set; }

            [DataMember]
            public string ErrorMessage { get; set; }

            public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
            {
                return ToJSONString();
            }
        }
    }

    public class POExtensionException : Exception
    {
        public POExtensionException(string message) : base(message) { }
    }
}
