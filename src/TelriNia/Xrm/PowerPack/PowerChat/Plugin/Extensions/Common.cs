/*
 * Plugin helpers built on IOrganizationService that read name/value rows from the
 * pochat_powerchatconfiguration entity. ChatConfigurationsForName queries the rows,
 * ChatConfigurationValueForName turns them into a dictionary, and TryGetLiveChatEndpoint reads the
 * cloud URL and secret word from that dictionary. The license key comes from a fetch query and is
 * cached for the whole process behind a lock. The remaining helpers build a WCF channel factory
 * for the staging service, read an attribute from a target entity with a pre-image fallback, and
 * convert objects to and from JSON.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{
    internal static class Common
    {
        public const string ProductName = "CHAT";
        public const string ConfigurationKeyName = "pochat_powerchatconfiguration";
        public const string ConfigNameAttributeName = "pochat_name";
        public const string ConfigValueAttributeName = "pochat_value";
        public const string LicenseKeyName = "License";
        public const string CloudUrlKeyName = "CloudUrl";
        public const string SecretWordKeyName = "SecretWord";
        public const string SecretKeyKeyName = "SecretKey";

        /// <summary>
        /// Shared by every caller in the process; volatile so the unlocked first check sees a value
        /// that another thread wrote inside the lock.
        /// </summary>
        static volatile string _licenseKey;
        private static object _sync = new object();
        /// <summary>
        /// Uses double-checked locking, so only the first caller runs the query and later calls
        /// return the cached string. The cache ignores which orgSvc is passed, so the first service
        /// to answer supplies the key for all callers. If the lookup returns null because no row
        /// exists, nothing is cached and the query runs again on the next call.
        /// </summary>
        public static string GetLicenseKey(this IOrganizationService orgSvc)
        {
            if (_licenseKey == null)
            {
                lock(_sync)
                {
                    if(_licenseKey == null)
                    {
                        var licKey = LookupLicenseKey(orgSvc);
                        _licenseKey = licKey;
                    }
                }
            }
            return _licenseKey;
        }

        /// <summary>
        /// Runs the fetch query from resources and reads pochat_value from the first row only. A
        /// blank value throws, while no rows at all returns null.
        /// </summary>
        public static string LookupLicenseKey(IOrganizationService orgSvc)
        {
            string licenseKey = null;
            string licenseFetch = Resources.FetchXmlResources.powerchatGetLicense;
            var results = orgSvc.RetrieveMultiple(new FetchExpression(licenseFetch));
            if (results != null && results.Entities.Count > 0)
            {
                var plk = results.Entities[0].GetAttributeValue<string>(ConfigValueAttributeName);
                if (string.IsNullOrWhiteSpace(plk))
                {
                    throw new InvalidPluginExecutionException(Resources.Common.Exception_LicenseNotProvided);
                }
                // Appends a trailing slash when it is missing, so "abc" becomes "abc/".
                if (!plk.EndsWith("/"))
                    plk += "/";
                licenseKey = plk;
            }
            return licenseKey;
        }

        /// <summary>
        /// The In condition matches any of the given names. NoLock reads without taking shared
        /// locks, and the rows come back sorted by name.
        /// </summary>
        public static IEnumerable<Entity> ChatConfigurationsForName(this IOrganizationService orgSvc, params string[] names)
        {
            var query = new QueryExpression
            {
                ColumnSet = new ColumnSet(ConfigNameAttributeName, ConfigValueAttributeName),
                Criteria = new FilterExpression(LogicalOperator.And)
            };
            query.Criteria.Conditions.Add(new ConditionExpression(ConfigNameAttributeName, ConditionOperator.In, names));
            query.EntityName = ConfigurationKeyName;
            query.NoLock = true;
            query.Orders.Add(new OrderExpression(ConfigNameAttributeName, OrderType.Ascending));
            var results = orgSvc.RetrieveMultiple(query);
            return results.Entities;
        }

        /// <summary>
        /// If two rows share a name, the indexer keeps the one read last instead of throwing. Names
        /// with no matching row are simply absent from the dictionary.
        /// </summary>
        public static Dictionary<string,string> ChatConfigurationValueForName(this IOrganizationService orgSvc, params string[] names)
        {
            var result = new Dictionary<string, string>();
            var results = orgSvc.ChatConfigurationsForName(names);
            foreach(var config in results)
            {
                var n = config.GetAttributeValue<string>(ConfigNameAttributeName);
                var v = config.GetAttributeValue<string>(ConfigValueAttributeName);
                result[n] = v;
            }
            return result;
        }

        /// <summary>
        /// Returns false and puts the failure message into secretKey: the URL message when CloudUrl
        /// is missing or null, otherwise the word message when SecretWord is missing. On success
        /// secretKey stays null, and secretWord can still be null if its row has a null value.
        /// </summary>
        public static bool TryGetLiveChatEndpoint(this IOrganizationService orgSvc, out string liveChatEndpoint, out string secretWord, out string secretKey)
        {
            bool result = false;
            liveChatEndpoint = secretWord = secretKey = null;
            var found = orgSvc.ChatConfigurationValueForName(CloudUrlKeyName, SecretWordKeyName);
            if(!found.TryGetValue(CloudUrlKeyName, out liveChatEndpoint) || liveChatEndpoint == null)
            {
                secretKey = Resources.Common.Exception_UrlNotFound;
            } else if (!found.TryGetValue(SecretWordKeyName, out secretWord))
            {
                secretKey = Resources.Common.Exception_WordNotFound;
            } else {
                if (!liveChatEndpoint.EndsWith("/"))
                {
                    liveChatEndpoint = $"{liveChatEndpoint}/";
                }

                result = true;
            }
            return result;
        }

        public static ChannelFactory<IStagingService> GetChannelFactory(string endpoint)
        {
            var url = $"{endpoint}{(endpoint.EndsWith("/") ? "" : "/")}{TelriNiaStagingService.EndpointSuffix}";

            var transport = new HttpsTransportBindingElement
            {
                KeepAliveEnabled = false,
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };

            var binding = new CustomBinding(transport)
            {
                SendTimeout = TimeSpan.FromSeconds(30)
            };

            var endpointAddress = new EndpointAddress(url);

            var channelFactory = new ChannelFactory<IStagingService>(binding, endpointAddress);
            return channelFactory;
        }

        /// <summary>
        /// The target wins whenever it contains the attribute, even with a null value. An update
        /// that clears a field therefore returns default(T), not the pre-image value. If neither
        /// entity has the attribute, default(T) is returned.
        /// </summary>
        public static T GetTargetValue<T>(string attributeName, Entity target, Entity targetPreImage = null)
        {
            T result = default(T);
            if (target.Contains(attributeName))
            {
                result = target.GetAttributeValue<T>(attributeName);
            }
            else if (targetPreImage != null && targetPreImage.Contains(attributeName))
            {
                result = targetPreImage.GetAttributeValue<T>(attributeName);
            }
            return result;
        }

        /// <summary>
        /// Serializes by the runtime type from item.GetType(), so members of a derived type are
        /// written. A null item throws NullReferenceException.
        /// </summary>
        public static string Serialize<T>(T item)
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(item.GetType());
                ser.WriteObject(ms, item);
                // The stream must be rewound before reading; otherwise ReadToEnd starts at the end
                // and returns an empty string.
                ms.Position = 0;
                using (var reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The string is passed to the JSON reader as UTF-16 bytes through Encoding.Unicode. A null
        /// string throws from GetBytes.
        /// </summary>
        public static T Deserialize<T>(string obj)
        {
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(obj)))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(ms);
            }
        }
    }   
}
