/*
 * Plugin that copies topic records to the remote staging service after they are created, updated
 * or deleted. Execute acts only in the post-operation stage for pochat_topic targets, loads the
 * Url and secret through CrmConfiguration and opens a WCF channel. A delete sends only the record
 * id. A create or update builds a Topic from the target, falling back to an image, serializes it
 * to JSON and sends it. Each call carries an OperationId signed with the secret by
 * Authentication.CreateOperation, and a failed service result is raised as a plugin exception.
 */
using AssemblyMetadata;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins
{
	public class TopicOperation : IPlugin
	{
		public void Execute(IServiceProvider serviceProvider)
		{
			#region setup
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

			// Stage 40 is post-operation; registrations at other stages return without doing
			// anything.
			if (context.Stage != 40) { return; }

			if (context.MessageName != "Create" && context.MessageName != "Update" && context.MessageName != "Delete")
			{ return; }

			Entity flowTopic = null;
			EntityReference flowTopicRef = null;
			// Create and Update pass an Entity target and Delete passes an EntityReference, so at
			// most one of the two locals is set.
			if (context.InputParameters.Contains("Target"))
			{
				if (context.InputParameters["Target"] is Entity)
				{ flowTopic = (Entity)context.InputParameters["Target"]; }
				else if (context.InputParameters["Target"] is EntityReference)
				{ flowTopicRef = (EntityReference)context.InputParameters["Target"]; }
			}
			// Returns silently when there is no usable target or it is not a pochat_topic, so
			// registrations on other entities do nothing.
			if ((flowTopic == null && flowTopicRef == null) || ((flowTopic != null) && (flowTopic.LogicalName != "pochat_topic")) || ((flowTopicRef != null) && (flowTopicRef.LogicalName != "pochat_topic")))
			{ return; }

			Entity postImage = null;
			// Update targets hold only changed attributes, so the image named "postImage" supplies
			// the rest; on Update its absence throws, while Create runs with postImage null.
			if (context.MessageName == "Update" && !context.PreEntityImages.TryGetValue("postImage", out postImage))
			{ throw new InvalidPluginExecutionException("Need a pre image named 'postImage'"); }

			var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
			var service = factory.CreateOrganizationService(null);
			// Declared outside the try so the catch and finally blocks can tear down whatever was
			// created; both stay null if the configuration lookup throws.
			ChannelFactory<IStagingService> stagingFactory = null;
			IStagingService stagingService = null;

			try
			{
				tracingService.Trace("Got everything");

				string cloudUrl, secretWord, error;
				if (!CrmConfiguration.TryGetServiceConfiguration(service, out cloudUrl, out secretWord, out error))
				{
					throw new InvalidPluginExecutionException($"Could not get service connection. Error: {error}");
				}

				// Placeholder; each branch below replaces it with the service's reply.
				var stagingResult = new Result<string> { Success = false, Message = "Not attempted" };

				stagingFactory = CrmConfiguration.CreateStagingChannelFactory(cloudUrl);
				stagingService = stagingFactory.CreateChannel();

				#endregion

				if (context.MessageName == "Delete")
				{
					tracingService.Trace($"Delete flow topic");
					// Signs the record id with the org id, org name and current UTC time using the
					// configured secret; ValidateOperation rejects it after five minutes.
					OperationId operationId = TelriNia.Xrm.PowerPack.PowerChat.Security.Authentication.CreateOperation(secretWord, context.OrganizationId, context.OrganizationName, flowTopicRef.Id.ToString());
					stagingResult = stagingService.DeleteTopic(operationId, flowTopicRef.Id);
				}
				else
				{

					string resultJson = "";
					var topic = new Topic();
					// Each field comes from the target if it has it, else from the image; on
					// Create the image is null, so fields absent from the target stay default.
					topic.Name = CrmConfiguration.GetConfigValue<string>("pochat_name", flowTopic, postImage);
					topic.Color = CrmConfiguration.GetConfigValue<string>("pochat_color", flowTopic, postImage);
					topic.Id = CrmConfiguration.GetConfigValue<Guid>("pochat_topicid", flowTopic, postImage);
					resultJson = SerializeToJson(topic);

					if (string.IsNullOrWhiteSpace(resultJson))
					{
						throw new InvalidPluginExecutionException("Error creating pochat_topic");
					}
					tracingService.Trace($"Starting save flow topic");
					OperationId operationId = TelriNia.Xrm.PowerPack.PowerChat.Security.Authentication.CreateOperation(secretWord, context.OrganizationId, context.OrganizationName, flowTopic.Id.ToString());
					// The calling user's id is sent as a string along with the JSON.
					stagingResult = stagingService.SaveTopic(operationId, flowTopic.Id, resultJson, context.UserId.ToString());
				}
				// A reply that reports failure fails the step with the service's message.
				if (!stagingResult.Success)
				{
					throw new InvalidPluginExecutionException("Unsuccessful call to service: " + stagingResult.Message);
				}
				return;
			}
			catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
			{
				((IClientChannel)stagingService)?.Abort();
				// Aborted rather than closed so the channel and factory are dropped at once after
				// a fault; the fault is then wrapped with its inner details kept.
				stagingFactory?.Abort();
				throw new InvalidPluginExecutionException("Exception calling service methods", fe);
			}
			catch (Exception e)
			{
				((IClientChannel)stagingService)?.Abort();
				stagingFactory?.Abort();
				// Any other exception is traced in full and rethrown with its stack intact.
				tracingService.Trace("Exception running plugin: {0}", e.ToString());
				throw;
			}
			finally
			{
				((IClientChannel)stagingService)?.Close();
				// Runs on success as well, closing the channel and factory; the null checks cover
				// failures before either existed.
				stagingFactory?.Close();
			}
		}

		/// <summary>
		/// Same conversion as CrmConfiguration.SerializeToJson, using obj's runtime type.
		/// </summary>
		private string SerializeToJson<T>(T obj)
		{
			string result;
			using (MemoryStream ms = new MemoryStream())
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
				serializer.WriteObject(ms, obj);
				ms.Position = 0;

				using (StreamReader reader = new StreamReader(ms))
				{
					result = reader.ReadToEnd();
				}
			}

			return result;
		}
	}
}
