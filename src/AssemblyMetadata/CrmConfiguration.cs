/*
 * Reads name/value configuration records through the organization service and turns them into the
 * settings a plugin needs to reach the remote staging service. GetBaseUrl keeps the cloud Url in a
 * static cache after its first successful lookup. TryGetServiceConfiguration instead queries
 * afresh on each call, through RetrieveConfigurationDictionary, which is built on
 * RetrieveConfigurationEntities. CreateStagingChannelFactory turns that Url into a WCF channel
 * factory, which the caller owns and must close or abort. The remaining helpers pick an attribute
 * from an entity or its fallback and convert objects to and from DataContract JSON.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace AssemblyMetadata
{
	/// <summary>
	/// Every member is static; the only shared state is the cached base Url and its lock.
	/// </summary>
	class CrmConfiguration
	{
		public const string ChatCategory = "CHAT";
		public const string ConfigurationEntityName = "pochat_powerchatconfiguration";
		public const string NameAttribute = "pochat_name";
		public const string ValueAttribute = "pochat_value";
		public const string LicenseKey = "License";
		public const string CloudUrlName = "CloudUrl";
		public const string SecretWordName = "SecretWord";
		public const string SecretKeyName = "SecretKey";

		/// <summary>
		/// Volatile so the unlocked null check in GetBaseUrl sees a value stored by another thread;
		/// it stays null while lookups return null, so a missing record is retried on later calls.
		/// </summary>
		private static volatile string _baseUrl;
		private static object _lock = new object();

		public static string GetBaseUrl(IOrganizationService service)
		{
			// Double-checked locking: only a caller that still finds the cache empty inside the
			// lock queries the service, and once set the value is never reread.
			if (_baseUrl == null)
			{
				lock (_lock)
				{
					if (_baseUrl == null)
					{
						_baseUrl = RetrieveBaseUrl(service);
					}
				}
			}

			return _baseUrl;
		}

		public static string RetrieveBaseUrl(IOrganizationService service)
		{
			string result = null;
			// Filters on the CloudUrl name without taking read locks; if several records share
			// that name only the first returned row is used.
			string fetchXml = $@"
			<fetch mapping='logical' no-lock='true'>
				<entity name='{ConfigurationEntityName}'>
					<attribute name='{ValueAttribute}' />
					<filter type='and'>
						<condition attribute='{NameAttribute}' operator='eq' value='{CloudUrlName}' />
					</filter>
				</entity>
			</fetch>";

			var results = service.RetrieveMultiple(new FetchExpression(fetchXml));
			if (results != null)
			{
				if (results.Entities.Count > 0)
				{
					string serviceUri = results.Entities[0].GetAttributeValue<string>(ValueAttribute);
					// An empty or whitespace value throws, whereas no matching record returns
					// null.
					if (string.IsNullOrWhiteSpace(serviceUri))
					{
						throw new InvalidPluginExecutionException("Cloud Url not found.");
					}
					// Adds a trailing slash so a relative path can be appended, e.g. a value
					// ending in "api" becomes "api/".
					if (!serviceUri.EndsWith("/"))
					{
						serviceUri += "/";
					}
					result = serviceUri;
				}
			}
			return result;
		}

		public static IEnumerable<Entity> RetrieveConfigurationEntities(IOrganizationService service, params string[] names)
		{
			// Matches any of the given names with an In condition and sorts by name; a name with
			// no record simply yields no row.
			var qe = new QueryExpression
			{
				ColumnSet = new ColumnSet(NameAttribute, ValueAttribute),
				Criteria =
				{
					FilterOperator = LogicalOperator.And,
					Conditions =
					{
						new ConditionExpression(NameAttribute, ConditionOperator.In, names)
					}
				},
				EntityName = ConfigurationEntityName,
				NoLock = true,
				Orders = { new OrderExpression(NameAttribute, OrderType.Ascending) }
			};

			return service.RetrieveMultiple(qe).Entities;
		}

		public static Dictionary<string, string> RetrieveConfigurationDictionary(IOrganizationService service, params string[] names)
		{
			var result = new Dictionary<string, string>();

			// If two records share a name, the later one overwrites the earlier; ordering is by
			// name alone, so which one wins is not fixed by the query.
			foreach (var record in RetrieveConfigurationEntities(service, names))
			{
				string name = record.GetAttributeValue<string>(NameAttribute);
				string value = record.GetAttributeValue<string>(ValueAttribute);
				result[name] = value;
			}

			return result;
		}

		/// <summary>
		/// Returns false with a message in error when the Url record is missing; secretKey is
		/// filled from the record named by SecretWordName.
		/// </summary>
		public static bool TryGetServiceConfiguration(IOrganizationService service, out string cloudUrl, out string secretKey, out string error)
		{
			cloudUrl = secretKey = null;
			error = null;
			bool result = false;

			var config = RetrieveConfigurationDictionary(service, CloudUrlName, SecretWordName);
			// A service Url that exists with a null value counts as missing; a null secret counts as
			// present here.
			if (!config.TryGetValue(CloudUrlName, out cloudUrl) || cloudUrl == null)
			{
				error = "Could not retrieve service Url.";
			}
			else
			{
				if (!config.TryGetValue(SecretWordName, out secretKey))
				{
					error = "Could not retrieve secret.";
				}
				else
				{
					if (!cloudUrl.EndsWith("/"))
					{
						cloudUrl = cloudUrl + "/";
					}

					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Uses an HTTPS-only custom binding with keep-alive off, message size limits raised to
		/// int.MaxValue and a 30-second send timeout.
		/// </summary>
		public static ChannelFactory<IStagingService> CreateStagingChannelFactory(string cloudUrl)
		{
			string svcUrl = cloudUrl;
			// Urls from TryGetServiceConfiguration already end in "/", but raw values are
			// normalised too.
			if (!cloudUrl.EndsWith("/"))
			{
				svcUrl = cloudUrl + "/";
			}

			svcUrl = svcUrl + "StagingService.svc";

			var transport = new HttpsTransportBindingElement()
			{
				KeepAliveEnabled = false,
				MaxBufferPoolSize = int.MaxValue,
				MaxReceivedMessageSize = int.MaxValue,
			};

			var binding = new CustomBinding(transport);
			binding.SendTimeout = TimeSpan.FromSeconds(30);
			var svcEndpoint = new EndpointAddress(svcUrl);

			return new ChannelFactory<IStagingService>(binding, svcEndpoint);
		}

		/// <summary>
		/// Returns e1's attribute if present, else e2's, else default(T); a key stored with a null
		/// value counts as present, so a null in e1 hides e2's value. e1 must not be null, but e2
		/// may be.
		/// </summary>
		public static T GetConfigValue<T>(string attribute, Entity e1, Entity e2)
		{
			T value = default(T);
			if (e1.Contains(attribute))
			{
				value = e1.GetAttributeValue<T>(attribute);
			}
			else if (e2 != null && e2.Contains(attribute))
			{
				value = e2.GetAttributeValue<T>(attribute);
			}

			return value;
		}

		public static string SerializeToJson<T>(T obj)
		{
			string result;
			using (MemoryStream ms = new MemoryStream())
			{
				// Uses obj's runtime type rather than T, so a derived object is written with its
				// own members; obj must not be null.
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
				serializer.WriteObject(ms, obj);
				// Rewinds before reading, otherwise the reader would start at the end of the
				// written JSON and return an empty string.
				ms.Position = 0;

				using (StreamReader reader = new StreamReader(ms))
				{
					result = reader.ReadToEnd();
				}
			}

			return result;
		}

		public static T DeserializeFromJson<T>(string json)
		{
			T result;
			// json must not be null, since getting its bytes would throw before any deserializing.
			using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
				result = (T)serializer.ReadObject(ms);
			}
			return result;
		}
	}
}
