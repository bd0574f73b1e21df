using AssemblyMetadata;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins
{
	/// <summary>
	/// Shared by AssociateTopicOperation and DisassociateTopicOperation: forwards each
	/// pochat_topic linked to or unlinked from a record to the staging service; any failure
	/// throws so the platform reports the error.
	/// </summary>
	internal static class TopicLinkOperation
	{
		public static void Execute(IServiceProvider serviceProvider, string messageName, Func<IStagingService, OperationId, Guid, EntityReference, Result<string>> callService)
		{
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

			// Stage 40 is post-operation, so the link exists (or is gone) when it is sent.
			if (context.Stage != 40 || context.MessageName != messageName) { return; }

			var target = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] as EntityReference : null;
			var related = context.InputParameters.Contains("RelatedEntities") ? context.InputParameters["RelatedEntities"] as EntityReferenceCollection : null;
			if (target == null || related == null) { return; }

			// Each pair is a topic and the record on the other side of the link.
			var links = new List<KeyValuePair<EntityReference, EntityReference>>();
			foreach (var record in related)
			{
				if (target.LogicalName == "pochat_topic")
				{ links.Add(new KeyValuePair<EntityReference, EntityReference>(target, record)); }
				else if (record.LogicalName == "pochat_topic")
				{ links.Add(new KeyValuePair<EntityReference, EntityReference>(record, target)); }
			}
			if (links.Count == 0) { return; }

			var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
			var service = factory.CreateOrganizationService(null);
			ChannelFactory<IStagingService> stagingFactory = null;
			IStagingService stagingService = null;

			try
			{
				string cloudUrl, secretWord, error;
				if (!CrmConfiguration.TryGetServiceConfiguration(service, out cloudUrl, out secretWord, out error))
				{
					throw new InvalidPluginExecutionException($"Could not get service connection. Error: {error}");
				}

				stagingFactory = CrmConfiguration.CreateStagingChannelFactory(cloudUrl);
				stagingService = stagingFactory.CreateChannel();

				foreach (var link in links)
				{
					tracingService.Trace($"{messageName} topic {link.Key.Id} with {link.Value.LogicalName} {link.Value.Id}");
					// Signed with the topic id as its operation text, as TopicOperation does.
					OperationId operationId = TelriNia.Xrm.PowerPack.PowerChat.Security.Authentication.CreateOperation(secretWord, context.OrganizationId, context.OrganizationName, link.Key.Id.ToString());
					var stagingResult = callService(stagingService, operationId, link.Key.Id, link.Value);
					if (!stagingResult.Success)
					{
						throw new InvalidPluginExecutionException("Unsuccessful call to service: " + stagingResult.Message);
					}
				}
			}
			catch (FaultException fe)
			{
				((IClientChannel)stagingService)?.Abort();
				stagingFactory?.Abort();
				throw new InvalidPluginExecutionException("Exception calling service methods", fe);
			}
			catch (Exception e)
			{
				((IClientChannel)stagingService)?.Abort();
				stagingFactory?.Abort();
				tracingService.Trace("Exception running plugin: {0}", e.ToString());
				throw;
			}
			finally
			{
				((IClientChannel)stagingService)?.Close();
				stagingFactory?.Close();
			}
		}
	}
}
