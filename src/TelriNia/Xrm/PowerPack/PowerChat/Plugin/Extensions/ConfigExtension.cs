/*
 * Turns a plugin request string into a JSON reply: the string starts with a command word (SAVEORG,
 * GETBOXDATA or SETCHATBOXSCRIPT) followed by JSON. Execute runs the registration check, then
 * picks a helper by prefix. Each helper strips the prefix, deserializes a ConfigRequest and writes
 * its outcome into the private fields behind the data-member properties. SaveOrg registers the
 * organization with a staging service over a WCF channel and stores settings as configuration
 * records. GetDefaultBoxData reads a chatbox record and lead and contact attribute metadata, and
 * SetChatBoxScript fetches a script. Errors become ErrorMessage rather than propagating, so
 * callers must check Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using AssemblyMetadata;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using TelriNia.Xrm.PowerPack.Registration;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerChat.Models.AttributeMetadata;



namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{

    /// <summary>
    /// Only the properties marked DataMember take part in the data contract; their values come from
    /// the private fields, which are set by Execute and its helpers.
    /// </summary>
    [DataContract]
    public class ConfigExtension : POExtension
    {
        /// <summary>
        /// Becomes true only at the end of a helper's full success path. It stays false on every
        /// error branch and when no command prefix matches.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get
            {
                return _Success;
            }
            // The setter discards its value, so the backing field changes only inside this class.
            set { }
        }

        /// <summary>
        /// Empty unless a step fails. The catch blocks in Execute overwrite it, and
        /// SetChatBoxScript can also fill it through TryGetServiceConfiguration's out parameter.
        /// </summary>
        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }
            set { }
        }

        /// <summary>
        /// Set only by SetChatBoxScript when the staging service returns non-blank script text,
        /// otherwise null.
        /// </summary>
        [DataMember]
        public string ChatBoxScript
        {
            get
            {
                return _ChatBoxScript;
            }
            set
            {
            }
        }

        /// <summary>
        /// Filled by GetDefaultBoxData from new_boxdata, and may hold a blank value; in that case
        /// ErrorMessage is set and Success stays false.
        /// </summary>
        [DataMember]
        public string ChatBoxData
        {
            get
            {
                return _ChatBoxData;
            }
            set
            {
            }
        }

        /// <summary>
        /// Null until ReturnLeadContactAttributes finds lead metadata; it then holds the lead's
        /// form-valid String and Memo attributes.
        /// </summary>
        [DataMember]
        public List<AttributeMetadata> LeadAttributes
        {
            get
            {
                return _LeadAttributes;
            }
            set
            {
            }
        }

        /// <summary>
        /// Null until contact metadata is found, then filled the same way as LeadAttributes.
        /// </summary>
        [DataMember]
        public List<AttributeMetadata> ContactAttributes
        {
            get
            {
                return _ContactAttributes;
            }
            set
            {
            }
        }
        private List<AttributeMetadata> _LeadAttributes;
        private List<AttributeMetadata> _ContactAttributes;
        private bool _Success = false;
        private string _ErrorMessage = "";
        private string _ChatBoxScript = null;
        private string _ChatBoxData = null;

        public ConfigExtension() : base()
        {
        }

        /// <summary>
        /// Returns this object's JSON in every outcome. Exceptions from the registration check or a
        /// helper are caught and reduced to ErrorMessage, so the caller gets Success false rather
        /// than a fault.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {

            try
            {
                // A blank request cannot carry a command. The ArgumentException is caught below,
                // so ErrorMessage becomes just "strParams".
                if (string.IsNullOrWhiteSpace(strParams))
                {
                    throw new ArgumentException("strParams");
                }

                // These four values tell the registration check which configuration record to
                // read.
                string entName = "new_extensionconfiguration";
                string nameField = "new_name";
                string valueField = "new_value";
                string nameFieldValue = "PowerChat";

                /*  LICENSE KEY VALIDATION PROCESS  */
                var configEntityInformation = new ConfigEntityInfo()
                {
                    EntityName = entName,
                    NameField = nameField,
                    ValueField = valueField,
                    NameFieldValue = nameFieldValue
                };
                // Runs before any command, so an unregistered organization never reaches the
                // staging calls. If it throws NoCurrentRegistrationException, only its message is
                // kept.
                LicenseKeyStatus.ConfirmRegistration(configEntityInformation, "PC", pvdr);


                /* User-specified option */
                if (strParams.StartsWith("SAVEORG"))
                {
                    // The command word is handed to the helper so it can cut exactly that many
                    // characters off strParams. For "SAVEORG{...}", the first 7 characters are
                    // removed, leaving the JSON.
                    var strCommand = "SAVEORG";
                    SaveOrg(strParams, strCommand, pvdr, svc);
                }
                else if (strParams.StartsWith("GETBOXDATA"))
                {
                    var strCommand = "GETBOXDATA";
                    GetDefaultBoxData(strParams, strCommand, pvdr, svc);

                }
                else if (strParams.StartsWith("SETCHATBOXSCRIPT"))
                {
                    var strCommand = "SETCHATBOXSCRIPT";
                    SetChatBoxScript(strParams, strCommand, pvdr, svc);
                }


            }
            catch (NoCurrentRegistrationException rex)
            {
                // Registration failures are reported by message alone.
                _ErrorMessage = rex.Message;
            }
            catch (FaultException<OrganizationServiceFault> ofex)
            {
                // Server faults keep the outer message and append the fault detail when present,
                // for example "outer -> detail".
                _ErrorMessage = ofex.Message;
                if (ofex.Detail != null && !string.IsNullOrWhiteSpace(ofex.Detail.Message))
                {
                    _ErrorMessage = _ErrorMessage + " -> " + ofex.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                // Covers argument errors, deserialization and WCF errors rethrown by the helpers.
                _ErrorMessage = ex.Message;
            }

            // Serialized after both success and failure, so the reply always has the same shape.
            return this.ToJSONString();
        }

        //Save chatbox config. ie. orgid, orgname, cloud url, secretword and username
        private void SaveOrg(string strParams, string strCommand, IServiceProvider pvdr, IOrganizationService svc)
        {
            // The JSON payload starts right after the prefix.
            var length = strCommand.Length;
            ChannelFactory<TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService> stagingFactory = null;
            TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService stagingService = null;

            try
            {
                // A request that is only the command word has no payload and is rejected with an
                // ArgumentNullException.
                if (strParams.Length > length)
                {
                    var configRequest = CrmConfiguration.DeserializeFromJson<ConfigRequest>(strParams.Substring(length));

                    // CloudUrl and SecretWord are required. UserName is optional and defaulted
                    // further down.
                    if (string.IsNullOrWhiteSpace(configRequest.CloudUrl))
                    {
                        throw new ArgumentNullException("CloudUrl");
                    }

                    if (string.IsNullOrWhiteSpace(configRequest.SecretWord))
                    {
                        throw new ArgumentNullException("SecretWord");
                    }

                    Result<string> result = new Result<string>()
                    {
                        Success = false,
                        Message = "Invalid Service URL specified"
                    };

                    // The execution context supplies the organization id and name for the staging
                    // identity, and the caller id for the default user name.
                    var context = pvdr.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext;

                    // The channel is built from the caller-supplied URL before that URL is stored,
                    // so a URL is saved only after the staging call through it reports success.
                    stagingFactory = CrmConfiguration.CreateStagingChannelFactory(configRequest.CloudUrl);
                    stagingService = stagingFactory.CreateChannel();

                    var ident = new OperationId()
                    {
                        OrgId = context.OrganizationId,
                        OrgName = context.OrganizationName
                    };


                    /* Default user name to the calling user's id */
                    if (string.IsNullOrWhiteSpace(configRequest.UserName))
                    {
                        // The calling user's Guid, formatted as a string.
                        configRequest.UserName = context.UserId.ToString();
                    }

                    // The staging service returns a result whose Data carries the new box id on
                    // success.
                    result = stagingService.SaveOrg(ident, configRequest.SecretWord, configRequest.UserName);

                    if (result.Success == false)
                    {
                        _ErrorMessage = "Unable to save org data. The staging area is producing the following error: " + result.Message;

                    }
                    else
                    {

                        // A successful result with a blank id still counts as a failure below.
                        string boxId = result.Data;

                        if (string.IsNullOrWhiteSpace(boxId))
                        {
                            _ErrorMessage = "Unable to register power chat ChatBox with the cloud service";
                        }
                        else
                        {
                            //Save user-specified options
                            Entity cloudUrlEntity = null;
                            Entity browserEntity = null;
                            Entity secretWordEntity = null;


                            // Looks up existing records for the three setting names. A name with
                            // no record keeps a null entity, so SaveConfigData creates it. If two
                            // records share a name, the last one returned wins.
                            var entities = CrmConfiguration.RetrieveConfigurationEntities(svc, new[] { CrmConfiguration.CloudUrlName, "Browser", CrmConfiguration.SecretWordName });
                            foreach (var configEntity in entities)
                            {
                                var strName = configEntity.GetAttributeValue<string>(CrmConfiguration.NameAttribute);
                                switch (strName)
                                {
                                    case CrmConfiguration.CloudUrlName:
                                        cloudUrlEntity = configEntity;
                                        break;
                                    case "Browser":
                                        browserEntity = configEntity;
                                        break;
                                    case CrmConfiguration.SecretWordName:
                                        secretWordEntity = configEntity;
                                        break;
                                }
                            }

                            // Cloud URL and secret word are written first, then the box id under
                            // the name "Browser". If any write throws, Success stays false and the
                            // exception reaches Execute.
                            SaveConfigData(cloudUrlEntity, CrmConfiguration.CloudUrlName, configRequest.CloudUrl, svc);
                            SaveConfigData(secretWordEntity, CrmConfiguration.SecretWordName, configRequest.SecretWord, svc);
                            SaveConfigData(browserEntity, "Browser", boxId, svc);

                            //Done successfully
                            _Success = true;
                        }
                    }
                }
                else
                {
                    throw new ArgumentNullException("Required parameters missing");
                }

            }
            catch (Exception)
            {

                // On any failure the channel and factory are aborted rather than closed, and the
                // exception is rethrown so Execute can record it.
                if (stagingService != null) ((IClientChannel)stagingService).Abort();
                if (stagingFactory != null) stagingFactory.Abort();
                throw;
            }
            finally
            {
                // Runs on the success path and after the catch, releasing the channel before the
                // factory.
                if (stagingService != null) ((IClientChannel)stagingService).Close();
                if (stagingFactory != null) stagingFactory.Close();
            }
        }

        private void GetDefaultBoxData(string strParams, string strCommand, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Same prefix-stripping rule as SaveOrg.
            var length = strCommand.Length;

            if (strParams.Length > length)
            {
                var configRequest = CrmConfiguration.DeserializeFromJson<ConfigRequest>(strParams.Substring(length));
                // BoxId is nullable; without it there is no record to read.
                if (configRequest.BoxId == null) throw new ArgumentNullException("BoxId");
                // If the chatbox record does not exist, the service fault is caught by Execute,
                // which appends the fault detail.
                var chatbox = svc.Retrieve("new_chatbox", configRequest.BoxId.Value,
                    new ColumnSet(new[] { "new_boxdata" }));
                _ChatBoxData = chatbox.GetAttributeValue<string>("new_boxdata");
                // A blank box data value ends the request without loading any metadata.
                if (string.IsNullOrWhiteSpace(_ChatBoxData))
                {
                    _ErrorMessage = "Box data is empty";
                }
                else
                {
                    // Passing null to CreateOrganizationService gives a service running as the
                    // system user, so the metadata read does not use the caller's service.
                    var serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
                    var adminService = serviceFactory.CreateOrganizationService(null);

                    //Get Lead and Contact Attributes
                    ReturnLeadContactAttributes(adminService);

                    // Set only after the attribute lists are loaded; the lists may still be null
                    // if the metadata response holds no lead or contact entity.
                    _Success = true;

                }


            }
            else
            {
                throw new ArgumentNullException("Required parameters missing");
            }
        }

        //Retrieve script from staging area and send it to the client side
        private void SetChatBoxScript(string strParams, string strCommand, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Same prefix-stripping rule as SaveOrg.
            var length = strCommand.Length;
            ChannelFactory<TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService> stagingFactory = null;
            TelriNia.Xrm.PowerPack.PowerChat.Services.IStagingService stagingService = null;

            try
            {
                if (strParams.Length > length)
                {
                    var configRequest = CrmConfiguration.DeserializeFromJson<ConfigRequest>(strParams.Substring(length));
                    // The box id is forwarded to the staging service to pick which chatbox script
                    // to generate.
                    if (configRequest.BoxId == null) throw new ArgumentNullException("BoxId");
                    var context = pvdr.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext;

                    string cloudUrl;
                    string secretWord;
                    // The stored cloud URL and secret word are used here, not values from the
                    // request. On false, the out parameter has already written ErrorMessage and
                    // nothing else runs, so Success stays false.
                    if (CrmConfiguration.TryGetServiceConfiguration(svc, out cloudUrl, out secretWord, out _ErrorMessage))
                    {
                        stagingFactory = CrmConfiguration.CreateStagingChannelFactory(cloudUrl);
                        stagingService = stagingFactory.CreateChannel();

                        // Builds the staging identity from the stored secret word and the
                        // organization's id and name.
                        var identity = Authentication.CreateOperation(secretWord, context.OrganizationId, context.OrganizationName, "OperationName");
                        var response = stagingService.GenerateChatBoxScript(identity, configRequest.BoxId.Value);

                        // A staging failure and an empty script are reported separately. Only
                        // non-blank script text sets ChatBoxScript and Success.
                        if (response.Success == false)
                        {
                            _ErrorMessage = "The staging area is producing the following error: " + response.Message;
                        }
                        else if (string.IsNullOrWhiteSpace(response.Data))
                        {
                            _ErrorMessage = "The staging area did not create any javascript to import on chat page";
                        }
                        else
                        {
                            _ChatBoxScript = response.Data;
                            _Success = true;
                        }

                    }
                }
                else
                {
                    throw new ArgumentNullException("Required parameters missing");
                }

            }
            catch (Exception)
            {
                //Done with error
                if (stagingService != null) ((IClientChannel)stagingService).Abort();
                // Same abort-then-rethrow handling as in SaveOrg.
                if (stagingFactory != null) stagingFactory.Abort();
                throw;
            }
            finally
            {
                // Releases the channel before the factory, as in SaveOrg.
                if (stagingService != null) ((IClientChannel)stagingService).Close();
                if (stagingFactory != null) stagingFactory.Close();
            }
        }

        //Save config data
        private void SaveConfigData(Entity existingEntity, string configKey, string configValue, IOrganizationService svc)
        {

            string nameField = CrmConfiguration.NameAttribute;
            string valueField = CrmConfiguration.ValueAttribute;


            // With no existing record, a new configuration row is created holding both the name
            // and the value.
            if (existingEntity == null)
            {
                var configEntity = new Entity { LogicalName = CrmConfiguration.ConfigurationEntityName };
                // Name, Value
                configEntity.Attributes.Add(new KeyValuePair<string, object>(nameField, configKey));
                configEntity.Attributes.Add(new KeyValuePair<string, object>(valueField, configValue));
                svc.Create(configEntity);
                // Returning here keeps the update branch from running against a null entity.
                return;
            }
            // Updates only when the stored value differs, using ordinal string comparison.
            // Re-saving the same cloud URL therefore issues no request.
            if (existingEntity.GetAttributeValue<string>(valueField) != configValue)
            {
                // The update entity carries only the value attribute, so the record's name is left
                // unchanged.
                var configEntity = new Entity { Id = existingEntity.Id, LogicalName = CrmConfiguration.ConfigurationEntityName };
                configEntity.Attributes.Add(new KeyValuePair<string, object>(valueField, configValue));
                svc.Update(configEntity);
            }
        }

        //Return Lead and Contact Attributes
        public void ReturnLeadContactAttributes(IOrganizationService adminService)
        {
            string leadType = "lead";
            string contactType = "contact";

            // Limits the metadata query to the lead and contact entities.
            var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName",
                MetadataConditionOperator.In, new[] { leadType, contactType }));

            //Lead and Contact Properties
            var entityProperties = new MetadataPropertiesExpression { AllProperties = false };
            // Only the entity's logical and display names are requested, keeping the response
            // small.
            entityProperties.PropertyNames.AddRange(new[] { "LogicalName", "DisplayName" });

            var attrFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Keeps attributes that are valid on forms and are single-line or multi-line text;
            // other types never appear in the lists.
            attrFilter.Conditions.Add(new MetadataConditionExpression("IsValidForForm", MetadataConditionOperator.Equals, true));
            attrFilter.Conditions.Add(new MetadataConditionExpression("AttributeType", MetadataConditionOperator.In, new[] { AttributeTypeCode.Memo, AttributeTypeCode.String }));

            //Attribute Properties
            var attributeProperties = new MetadataPropertiesExpression
            {
                AllProperties = false
            }; attributeProperties.PropertyNames.AddRange(new[] { "AttributeType", "DisplayName", "LogicalName" });

            // The attribute query nests inside the entity query, so each returned entity carries
            // only matching attributes.
            var attributeQuery = new AttributeQueryExpression
            {
                Criteria = attrFilter,
                Properties = attributeProperties
            };

            var entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties,
                AttributeQuery = attributeQuery
            };

            // The query is sent without a client version stamp, so the response holds the current
            // metadata that matches it.
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQueryExpression
            };

            // The as-cast yields null for an unexpected response type, which the next check treats
            // as no metadata.
            var response = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
            if (response != null && response.EntityMetadata != null && response.EntityMetadata.Count > 0)
            {
                foreach (var entity in response.EntityMetadata)
                {
                    // Each matching entity replaces the earlier list, so calling this again
                    // overwrites rather than appends.
                    if (entity.LogicalName == leadType)
                    {
                        // Each SDK attribute is mapped to the model type, with its display name
                        // reduced to the user's localized text.
                        _LeadAttributes = entity.Attributes.Select(m => new AttributeMetadata()
                        {
                            AttributeType = (AttributeTypeCode)m.AttributeType,
                            DisplayName = GetLabel(m.DisplayName),
                            LogicalName = m.LogicalName
                        }).ToList();
                    }
                    else if (entity.LogicalName == contactType)
                    {
                        _ContactAttributes = entity.Attributes.Select(m => new AttributeMetadata()
                        {
                            AttributeType = (AttributeTypeCode)m.AttributeType,
                            DisplayName = GetLabel(m.DisplayName),
                            LogicalName = m.LogicalName
                        }).ToList();
                    }
                }
            }

        }

        //Return Label
        private string GetLabel(Label label)
        {
            // Returns the label in the user's language, or an empty string if the label, its
            // localized part or its text is null.
            if (label != null && label.UserLocalizedLabel != null && label.UserLocalizedLabel.Label != null)
            {
                return label.UserLocalizedLabel.Label;
            }
            return "" ;
        }

    }
}
