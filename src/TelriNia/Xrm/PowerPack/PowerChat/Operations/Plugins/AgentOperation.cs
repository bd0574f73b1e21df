/*
 * Mirrors create, update and delete of chat_agent records to the staging service over WCF after
 * the platform has carried out the operation. Execute filters on stage and message, then takes the
 * record from the Target parameter, which is an Entity on create and update and an EntityReference
 * on delete; on update it also requires both registered images. It then reads the service Url and
 * secret word from CRM configuration, opens a channel, builds an OperationId for the record and
 * calls DeleteAgent or SaveAgent. A failed result or any exception aborts the channel and factory
 * and fails the plugin.
 */
using AssemblyMetadata;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using System;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins
{
    public class AgentOperation : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Stage 40 is the post-operation stage, so the record change has already happened when
            // the service is called; every other stage returns without work.
            if (pluginContext.Stage != 40)
            {
                return;
            }

            // Any other message, such as Associate, leaves quietly.
            if (pluginContext.MessageName != "Create" && pluginContext.MessageName != "Update" && pluginContext.MessageName != "Delete")
            {
                return;
            }

            Entity target = null;
            EntityReference targetId = null;

            // Create and Update deliver the record as an Entity and Delete only as an
            // EntityReference, so at most one of target and targetId is set here.
            if (pluginContext.InputParameters.Contains("Target"))
            {
                if (pluginContext.InputParameters["Target"] is Entity)
                {
                    target = (Entity)pluginContext.InputParameters["Target"];
                }
                else if (pluginContext.InputParameters.Contains("Target"))
                {
                    if (pluginContext.InputParameters["Target"] is EntityReference)
                    {
                        targetId = (EntityReference)pluginContext.InputParameters["Target"];
                    }
                }
            }

            // After this check exactly one of target and targetId is non-null and names
            // chat_agent, which lets the delete branch use targetId and the save branch use target
            // without null checks.
            if ((target == null && targetId == null) || 
                (target != null && target.LogicalName != "chat_agent") || 
                (targetId != null && targetId.LogicalName != "chat_agent"))
            {
                return;
            }

            // Get the preImage
            Entity preImage = null;

            // Only Update carries images, and a step registered without the "PreImage" or
            // "PostImage" alias throws before anything is sent; on Create both images stay null.
            if (pluginContext.MessageName == "Update")
            {
                if (!pluginContext.PreEntityImages.TryGetValue("PreImage", out preImage))
                {
                    throw new InvalidPluginExecutionException("Can not find 'PreImage'");
                }
            }

            // Get the postImage
            Entity postImage = null;

            if (pluginContext.MessageName == "Update")
            {
                if (!pluginContext.PostEntityImages.TryGetValue("PostImage", out postImage))
                {
                    throw new InvalidPluginExecutionException("Can not find 'PostImage'");
                }
            }

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            //Get a reference to services needed for the plugin
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id gives a service running in the system user's context; here it is used
            // only to read the service configuration.
            IOrganizationService organizationService = serviceFactory.CreateOrganizationService(null);

            //For WCF
            ChannelFactory<TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService> factory = null;
            TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService channel = null;

            try
            {                
                tracingService.Trace("AgentOperation starting.", new object[] { });

                //Read the service Url and the secret word
                string cloudUrl;
                string secretWord;
                string message;
                // Url and secret word come from CRM settings; without them no call is attempted and
                // the user sees the reason in the message.
                if (!CrmConfiguration.TryGetServiceConfiguration(organizationService, out cloudUrl, out secretWord, out message))
                {
                    throw new InvalidPluginExecutionException("Could not call WCF service: " + message);
                }

                // Both branches below overwrite this, so the failure default only stands if
                // neither assigns it.
                Result<string> returnValue = new Result<string>() { Success = false, Message = "" };

                factory = CrmConfiguration.CreateStagingChannelFactory(cloudUrl);
                channel = factory.CreateChannel();

                if (pluginContext.MessageName == "Delete")
                {
                    tracingService.Trace("Agent Operation Delete: Initializing OperationId.", new object[] { });
                    // Each call builds its own OperationId from the secret word, the organization
                    // and the record id as text.
                    OperationId operationId = Authentication.CreateOperation(secretWord, pluginContext.OrganizationId, pluginContext.OrganizationName, targetId.Id.ToString());

                    returnValue = channel.DeleteAgent(operationId, targetId.Id);
                }
                else
                {
                    // The user lookup is read with the update's preImage (null on create); a null
                    // result stops the save before any JSON is built.
                    EntityReference userId = CrmConfiguration.GetConfigValue<EntityReference>("user", target, preImage);
                    if (userId == null)
                    {
                        throw new InvalidPluginExecutionException("User is required.");
                    }

                    // Unlike the other fields, ImageUrl is read with postImage, which is null on
                    // create.
                    Models.Agent agent = new Models.Agent()
                    {
                        UserId = userId.Id,
                        Id = CrmConfiguration.GetConfigValue<Guid>("chat_agentid", target, preImage),
                        Name = CrmConfiguration.GetConfigValue<string>("chat_name", target, preImage),
                        MainPhone = CrmConfiguration.GetConfigValue<string>("chat_mainphone", target, preImage),
                        PrimaryEmail = CrmConfiguration.GetConfigValue<string>("chat_primaryemail", target, preImage),
                        ImageUrl = CrmConfiguration.GetConfigValue<string>("chat_imageurl", target, postImage)
                    };

                    string agentJson = CrmConfiguration.SerializeToJson<Models.Agent>(agent);

                    // Empty or whitespace-only JSON is rejected before an OperationId is created
                    // or the service is called.
                    if (string.IsNullOrWhiteSpace(agentJson))
                    {
                        throw new InvalidPluginExecutionException("Empty Serialization of assignments");
                    }

                    tracingService.Trace("Save Script tag: Initializing OperationId.", new object[] { });
                    OperationId operationId = Authentication.CreateOperation(secretWord, pluginContext.OrganizationId, pluginContext.OrganizationName, target.Id.ToString());

                    // Besides the record id and JSON, the id of the user who triggered the plugin
                    // is sent as text.
                    returnValue = channel.SaveAgent(operationId, target.Id, agentJson, pluginContext.UserId.ToString());
                }

                // A false Success is turned into a plugin exception carrying the service's
                // message; one of the handlers below then aborts the channel before it propagates.
                if (!returnValue.Success)
                {
                    throw new InvalidPluginExecutionException("The call to WCF failed: " + returnValue.Message);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Abort drops the connection at once; Close on a faulted WCF channel would itself
                // throw. The organization fault is wrapped as the inner exception.
                if (channel != null)
                {
                    ((IClientChannel)channel).Abort();
                }
                if (factory != null)
                {
                    factory.Abort();
                }
                throw new InvalidPluginExecutionException("Call to WCF Failed in AgentOperation", ex);
            }
            catch (Exception ex)
            {
                if (channel != null)
                {
                    ((IClientChannel)channel).Abort();
                }
                if (factory != null)
                {
                    factory.Abort();
                }

                // Only this handler traces the exception, and the bare throw keeps the original
                // stack trace.
                tracingService.Trace("Typical Exception: {0}", new object[] { ex.ToString() });

                throw;
            }
            finally
            {
                // Runs on success and after either handler, closing the channel before the factory
                // that created it.
                if (channel != null)
                {
                    ((IClientChannel)channel).Close();
                }
                if (factory != null)
                {
                    factory.Close();
                }
            }
        }
    }
}
