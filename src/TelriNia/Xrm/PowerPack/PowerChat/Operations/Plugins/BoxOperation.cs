/*
 * Sends create, update and delete of chat_chatbox records to the staging service over WCF after
 * the platform operation has run. Execute filters on stage, message and entity name, reads the
 * service Url and secret word from CRM configuration, then calls DeleteChatBox with the record id
 * or SaveChatBox with the record's chat_code markup. Each call carries a fresh OperationId, and
 * any failure aborts the WCF objects and fails the plugin.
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
    public class BoxOperation : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Stage 40 is post-operation; earlier stages return without calling the service.
            if (pluginContext.Stage != 40)
            {
                return;
            }

            if (pluginContext.MessageName != "Create" && pluginContext.MessageName != "Update" && pluginContext.MessageName != "Delete")
            {
                return;
            }

            Entity target = null;
            EntityReference targetId = null;

            // Create and Update supply an Entity, Delete an EntityReference; at most one of target
            // and targetId gets set.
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

            // Past this point exactly one of target and targetId is non-null and names
            // chat_chatbox.
            if ((target == null && targetId == null) || 
                (target != null && target.LogicalName != "chat_chatbox") || 
                (targetId != null && targetId.LogicalName != "chat_chatbox"))
            {
                return;
            }

            // Get the preImage
            Entity preImage = null;

            // Update needs only the "PreImage" alias here; there is no post-image. On Create
            // preImage stays null.
            if (pluginContext.MessageName == "Update")
            {
                if (!pluginContext.PreEntityImages.TryGetValue("PreImage", out preImage))
                {
                    throw new InvalidPluginExecutionException("Can not find 'PreImage'");
                }
            }

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            //Get a reference to services needed for the plugin
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id gives a system-context service, used only for reading the
            // configuration.
            IOrganizationService organizationService = serviceFactory.CreateOrganizationService(null);

            //For WCF
            ChannelFactory<TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService> factory = null;
            TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService channel = null;

            try
            {                
                tracingService.Trace("ChatBoxOperation starting.", new object[] { });

                //Read the service Url and the secret word
                string cloudUrl;
                string secretWord;
                string message;
                // Without a configured Url and secret word the plugin fails before any channel is
                // opened.
                if (!CrmConfiguration.TryGetServiceConfiguration(organizationService, out cloudUrl, out secretWord, out message))
                {
                    throw new InvalidPluginExecutionException("Could not call WCF service: " + message);
                }

                Result<string> returnValue = new Result<string>() { Success = false, Message = "" };

                // The factory is built from the configured Url and the channel from that factory;
                // both are released in the finally block.
                factory = CrmConfiguration.CreateStagingChannelFactory(cloudUrl);
                channel = factory.CreateChannel();

                if (pluginContext.MessageName == "Delete")
                {
                    tracingService.Trace("ChatBox Operation Delete: Initializing OperationId.", new object[] { });
                    OperationId operationId = Authentication.CreateOperation(secretWord, pluginContext.OrganizationId, pluginContext.OrganizationName, targetId.Id.ToString());

                    // Delete sends only the id from the EntityReference.
                    returnValue = channel.DeleteChatBox(operationId, targetId.Id);
                }
                else
                {
                    // The markup is read with the update's preImage (null on create); an empty or
                    // whitespace-only value throws before any OperationId is built.
                    string chatBoxHtml = CrmConfiguration.GetConfigValue<string>("chat_code", target, preImage);

                    if (string.IsNullOrWhiteSpace(chatBoxHtml))
                    {
                        throw new InvalidPluginExecutionException("Chat Box Html is Required.");
                    }

                    tracingService.Trace("Save ChatBox: Initializing OperationId.", new object[] { });
                    OperationId operationId = Authentication.CreateOperation(secretWord, pluginContext.OrganizationId, pluginContext.OrganizationName, target.Id.ToString());

                    // The record id, markup and the triggering user's id as text are sent
                    // together.
                    returnValue = channel.SaveChatBox(operationId, target.Id, chatBoxHtml, pluginContext.UserId.ToString());
                }

                // A false Success becomes a plugin exception with the service's message, and a
                // handler below aborts the channel before it propagates.
                if (!returnValue.Success)
                {
                    throw new InvalidPluginExecutionException("The call to WCF failed: " + returnValue.Message);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Abort rather than Close, since closing a faulted WCF channel throws; the fault
                // becomes the inner exception.
                if (channel != null)
                {
                    ((IClientChannel)channel).Abort();
                }
                if (factory != null)
                {
                    factory.Abort();
                }
                throw new InvalidPluginExecutionException("Call to WCF Failed in BoxOperation", ex);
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

                // Only this handler traces, and the bare throw keeps the original stack trace.
                tracingService.Trace("Typical Exception: {0}", new object[] { ex.ToString() });

                throw;
            }
            finally
            {
                // Runs on every path, closing the channel before its factory.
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
