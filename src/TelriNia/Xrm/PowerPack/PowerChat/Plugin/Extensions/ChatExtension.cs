/*
 * Runs a set of chat operations inside a Dataverse plugin, each picked by a text prefix on one
 * request string. Execute first checks the organization's registration. It then routes the string
 * to the handler whose prefix it starts with. Each handler strips that prefix, usually reads the
 * rest as a ChatRequest in JSON, reads or writes organization records, and stores its results in
 * private fields. Those fields are exposed through read-only DataMember properties, so the whole
 * instance becomes the JSON response returned by Execute. Failures are caught in Execute and
 * reported through ErrorMessage rather than thrown.
 */
using AssemblyMetadata;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions.Properties;
using TelriNia.Xrm.PowerPack.PowerChat.Security;
using TelriNia.Xrm.PowerPack.PowerChat.Services;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Globalization;


namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{
	/// <summary>
	/// Only members marked DataMember are serialized. Each property has an empty setter, which
	/// gives it the set accessor that data-contract serialization expects, but any value assigned
	/// through it is discarded. State therefore changes only through the private fields.
	/// </summary>
	[DataContract]
	public class ChatExtension : POExtension
	{
		/// <summary>
		/// Client id from the staging service. InitializeChat sets it only when the cloud call
		/// succeeds and returns a value.
		/// </summary>
		private Guid? _cId;
		/// <summary>
		/// UTC time packed with DateTime.ToBinary and written as a decimal string. The same string
		/// is hashed into _sig, so a receiver needs Uts together with Sig to check the signature.
		/// </summary>
		private string _timestamp;
		private Agent _agent;
		/// <summary>
		/// Filled only by UpdateIpLocation, from the agent ids passed in the request.
		/// </summary>
		private List<Agent> _agents;
		/// <summary>
		/// Id of the chat activity that RetrieveTopics creates.
		/// </summary>
		private Guid? _recordId;
		/// <summary>
		/// Id of the annotation attached to the chat activity, set by RetrieveTopics or
		/// UpdateChatLog.
		/// </summary>
		private Guid? _recordId2;
		/// <summary>
		/// Contact or lead found by RetrieveTopics, or the regarding value read back by the generic
		/// branch of CreateChatLog.
		/// </summary>
		private EntityReference _regarding;
		private List<Snippet> _snippets;
		private ChatHistoryResponse _chatHistory;
		private List<Topic> _topics;
        /// <summary>
        /// Created up front so Regards is never null in the output. Only the chat-log branch of
        /// CreateChatLog fills it.
        /// </summary>
        private OutputField _regards = new OutputField();

		/// <summary>
		/// Stays false unless a handler finishes its work. The catch blocks in Execute never set it
		/// back, so a handler that sets it must reset it itself on a later failure.
		/// </summary>
		private bool _success = false;
		/// <summary>
		/// Starts empty, so an unmatched prefix returns Success false with no message.
		/// </summary>
		private string _errorMessage = "";
		private string _cloudUrl = "";
		private string _sig = "";

		[DataMember]
		public bool Success { get => _success; set { } }

		[DataMember]
		public string ErrorMessage { get => _errorMessage; set { } }

		[DataMember]
		public Guid? Cid { get => _cId; set { } }

		[DataMember]
		public string CloudUrl { get => _cloudUrl; set { } }

		/// <summary>
		/// Hash built by InitializeChat from the API secret, the client id, the agent id and Uts.
		/// </summary>
		[DataMember]
		public string Sig { get => _sig; set { } }

		[DataMember]
		public string Uts { get => _timestamp; set { } }

		[DataMember]
		public Agent Agent { get => _agent; set { } }

		[DataMember]
		public List<Agent> Agents { get => _agents; set { } }

		[DataMember]
		public Guid? RecordId { get => _recordId; set { } }

		[DataMember]
		public Guid? RecordId2 { get => _recordId2; set { } }

		[DataMember]
		public EntityReference Regarding { get => _regarding; set { } }

    	[DataMember]
		public OutputField Regards { get => _regards; set { } }

		[DataMember]
		public List<Snippet> Snippets { get => _snippets; set { } }

		[DataMember]
		public ChatHistoryResponse ChatHistory { get => _chatHistory; set { } }

		[DataMember]
		public List<Topic> Topics { get => _topics; set { } }

		
		/// <summary>
		/// Entry point for every request: it verifies registration, dispatches on the prefix and
		/// always returns the serialized instance. Exceptions thrown inside the try are recorded
		/// rather than rethrown.
		/// </summary>
		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			// Every trace call in this class goes through this tracing service, which is passed on
			// to the handlers that trace.
			var tr = (ITracingService)pvdr.GetService(typeof(ITracingService));
            
            tr.Trace(Resources.TimeStampForTrace_Cloud_EnlapsedTimePicked);

			try
			{
				// The exception is caught by the general catch below, so the caller still gets a
				// JSON result with this message.
				if (string.IsNullOrWhiteSpace(strParams))
				{
					throw new ArgumentException(Resources.PowerChatPlugin_NoParams);
				}

                // Runs before any handler, so an unregistered organization gets a
                // NoCurrentRegistrationException and no records are read or written.
                LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo
                {
                    EntityName = "pchat_configuration",
                    NameField = Resources.Attribute_FullNameLogicalName,
                    ValueField = "pchat_configvalue",
                    NameFieldValue = "Registration"
                }, Resources.RegistrationKey_Publickey, pvdr);

                // Prefixes are tested in this order with StartsWith. None of them is a prefix of
                // another, so at most one handler runs. Each handler gets its own prefix so it can
                // cut it off by length. A string matching none of them runs no handler.
                if(strParams.StartsWith("pchatagentrequest:"))
                    InitializeChat(strParams, "pchatagentrequest:", pvdr, svc);
                else if(strParams.StartsWith("pchatsnippetrequest:"))
                    RetrieveSnippets(strParams, "pchatsnippetrequest:", pvdr, svc);
                else if(strParams.StartsWith("updatelocationrequest:"))
                    UpdateIpLocation(strParams, "updatelocationrequest:", pvdr, svc);
                else if(strParams.StartsWith("retrievetopicsrequest:"))
                    RetrieveTopics(strParams, "retrievetopicsrequest:", pvdr, svc);
                else if (strParams.StartsWith("updatechatlogrequest:"))
                    UpdateChatLog(strParams, "updatechatlogrequest:", pvdr, svc);
                else if (strParams.StartsWith("createchatlogrequest:"))
                    CreateChatLog(strParams, "createchatlogrequest:", pvdr, svc, tr);
                else if(strParams.StartsWith("linkchattorecordrequest:"))
                    LinkChatActivityToRecord(strParams, "linkchattorecordrequest:", pvdr, svc, tr);
                else if (strParams.StartsWith("addleadtotopicrequest:"))
                    AddLeadToTopic(strParams, "addleadtotopicrequest:", pvdr, svc);
                else if (strParams.StartsWith("tagchatrequest:"))
                    TagChat(strParams, "tagchatrequest:", pvdr, svc);
                else if(strParams.StartsWith("retrievechathistoryrequest:"))
                    RetrieveChatHistory(strParams, "retrievechathistoryrequest:", pvdr, svc);
			}
			catch (NoCurrentRegistrationException ex)
			{
                // Only the exception message goes to the caller; the full exception text goes to
                // the trace log.
                _errorMessage = ex.Message;
                tr.Trace(string.Format(Resources.NoCurrentRegistrationError_Trace, ex.ToString()));
            }
			catch (FaultException<OrganizationServiceFault> ex)
			{
				_errorMessage = ex.Message;

				// The service fault's detail message is appended after a delimiter, so the caller
				// sees both the outer message and the server's reason.
				if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
				{
					_errorMessage += Resources.ErrorMessageDelimiter + ex.Detail.Message;
				}

				tr.Trace(string.Format(Resources.FaultExceptionError_Trace, ex.ToString()));
			}
			catch (Exception ex)
			{
				// Covers everything else, including the ArgumentNullExceptions the handlers throw
				// for bad input.
				_errorMessage = ex.Message;

				tr.Trace(string.Format(Resources.Exception_Trace, ex.ToString()));
			}

            tr.Trace(Resources.ReturningResult_Trace);

			// Serializes this instance. Every field set before a failure still appears in the
			// response.
			return ToJSONString();
		}

        /// <summary>
        /// Prepares an agent's chat session. It finds the agent record of the calling user, reads
        /// the cloud configuration, asks the staging service for the client id, signs it, and loads
        /// the user's topics. Success is true only when all of these steps work.
        /// </summary>
        private void InitializeChat(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            var pContext = serviceProvider.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext;

            // Runs before the try, so a failure here reaches Execute before any channel exists.
            _agent = RetrieveAgentRecord(pContext.UserId, service);
            ChannelFactory<IStagingService> proxyFactory = null;
            IStagingService proxy = null;

            try
            {
                if (_agent == null)
                {
                    _errorMessage = Resources.InitializeChat_NoAgentRecord;
                }
                else
                {
                    string apiSecret;

                    // Writes _cloudUrl and _errorMessage directly. When it returns false, that
                    // error message is what the caller receives, with Success left false.
                    if (CrmConfiguration.TryGetServiceConfiguration(service, out _cloudUrl, out apiSecret, out _errorMessage))
                    {
                        proxyFactory = CrmConfiguration.CreateStagingChannelFactory(_cloudUrl);
                        proxy = proxyFactory.CreateChannel();
                        // The operation id ties the staging call to the API secret and to this
                        // organization's id and name.
                        var opId = Authentication.CreateOperation(apiSecret, pContext.OrganizationId, pContext.OrganizationName, Resources.ResourceId);
                        var cIdResult = proxy.RetrieveClientId(opId);

                        // Two separate failure cases: the cloud call itself failed, or it
                        // succeeded but returned no client id.
                        if (!cIdResult.Success)
                        {
                            _errorMessage = Resources.InitializeChat_CloudException + cIdResult.Message;
                        }
                        else if (!cIdResult.Data.HasValue)
                        {
                            _errorMessage = Resources.InitializeChat_CIdNotFound;
                        }
                        else
                        {
                            _cId = cIdResult.Data.Value;

                            // ToBinary keeps the DateTime's Kind in the top bits of the long, so
                            // this is a UTC tick value plus a kind flag, written in base 10.
                            _timestamp = DateTime.UtcNow.ToBinary().ToString();
                            _sig = Authentication.HashAgent(apiSecret, _cId.Value, _agent.Id, _timestamp);
                            _topics = new List<Topic>();
                            // RetrieveTopicList is evaluated lazily, and AddRange enumerates it
                            // here, so its fetch runs inside this try.
                            _topics.AddRange(RetrieveTopicList(pContext.UserId, service));

                            _success = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On failure the channel and factory are aborted and the exception is rethrown to
                // Execute. The finally block still runs afterwards.
                if (proxy != null)
                    ((IClientChannel)proxy).Abort();
                if (proxyFactory != null)
                    proxyFactory.Abort();
                throw;
            }
            finally
            {
                // On the normal path the channel is closed before the factory that created it.
                if (proxy != null)
                    ((IClientChannel)proxy).Close();
                if (proxyFactory != null)
                    proxyFactory.Close();
            }
        }

        /// <summary>
        /// Returns all snippet records with no filter. This operation always succeeds unless the
        /// query throws.
        /// </summary>
        private void RetrieveSnippets(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            _snippets = new List<Snippet>();
            _snippets.AddRange(RetrieveSnippetList(service));

            _success = true;
        }

        /// <summary>
        /// Treats the text after the prefix as a list of agent ids, returns the matching agents
        /// with their owning users, and reports success. A string that is only the prefix is
        /// rejected.
        /// </summary>
        private void UpdateIpLocation(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                // Empty entries are dropped, so with a delimiter of ';' the text "a;;b" yields the
                // two ids "a" and "b".
                string[] splits = strParams.Substring(fromIndex).Split(new string[] {Resources.Delimiter}, StringSplitOptions.RemoveEmptyEntries);
                _agents = new List<Agent>();
                _agents.AddRange(RetrieveAgents(splits, service));

                _success = true;
            }
            else
            {
                // The single-string constructor of ArgumentNullException takes a parameter name,
                // so this resource text ends up inside the message that Execute records.
                throw new ArgumentNullException(Resources.UpdateIpLocation_Split);
            }
        }

        /// <summary>
        /// Creates the chat activity for a web chat. Its subject is the WebId, and it may reference
        /// a chat station box, a contact or lead as regarding, and the chosen topics. An annotation
        /// is then attached to it, and both new ids are returned.
        /// </summary>
        private void RetrieveTopics(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                // The contact is tried first. The lead is looked up only when there is no contact
                // id or no contact matched. A failed lookup returns null and leaves its message in
                // _errorMessage without stopping the request.
                if(chatRequest.ContactId.HasValue)
                    _regarding = RetrieveRecordRequest(Resources.RetrieveTopics_ContactEntityLogicalName, Resources.RetrieveTopics_ContactNameField, Resources.RetrieveTopics_FullNameAttribute, chatRequest.ContactId.Value, service);
                if(_regarding == null && chatRequest.LeadId.HasValue)
                    _regarding = RetrieveRecordRequest(Resources.RetrieveTopics_LeadEntityLogicalName, Resources.RetrieveTopics_LeadNameField, Resources.RetrieveTopics_FullNameAttribute, chatRequest.LeadId.Value, service);

                var activity = new Entity(Resources.Pchat_ActivityLogicalName);
                // RetrieveChatActivities later finds a visitor's earlier chats by matching this
                // subject against the WebId.
                activity["subject"] = chatRequest.WebId;

                if(chatRequest.BoxId.HasValue)
                {
                    activity["cs_chatstationid"] = new EntityReference(Resources.Pchat_ConfigBox_EntityLogicalName, chatRequest.BoxId.Value);
                }
                if(_regarding != null)
                {
                    activity[Resources.Attribute_RegardingObjectIdLogicalName] = _regarding;
                }

                activity[Resources.Activity_Topics] = chatRequest.Topics;

                // The annotation body starts as a resource text. UpdateChatLog replaces it with
                // the transcript JSON when it is given this annotation id.
                _recordId = service.Create(activity);
                _recordId2 = CreateAnnotation(_recordId.Value, Resources.Activity_LinkType, service);
                _success = true;
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }
        }

        /// <summary>
        /// Updates an existing chat activity with start and end times, duration, description and
        /// visitor metadata. It then stores the transcript JSON in an annotation, either a new one
        /// or the existing one named in the request.
        /// </summary>
        private void UpdateChatLog(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                if (!chatRequest.ActivityId.HasValue)
                {
                    throw new ArgumentNullException(Resources.UpdateChatLog_ChatId);
                }

                var activity = new Entity(Resources.Pchat_ActivityLogicalName);
                activity.Id = chatRequest.ActivityId.Value;
                DateTime? startTime = null;
                DateTime? endTime = null;
                
                if (!string.IsNullOrWhiteSpace(chatRequest.ActualStartUtcIso))
                {
                    // Only round-trip ("o") strings are accepted. A value ending in Z parses with
                    // Kind Utc. A value in any other format is skipped quietly, and actualstart is
                    // not sent.
                    if (DateTime.TryParseExact(chatRequest.ActualStartUtcIso,
                                                "o", CultureInfo.InvariantCulture, 
                                                DateTimeStyles.RoundtripKind, 
                                                out var tmpStartTime))
                    {
                        // The chained assignment stores the parsed value in the attribute and also
                        // in the local used for the duration.
                        activity["actualstart"] = startTime = tmpStartTime;
                    }
                }

                if (!string.IsNullOrWhiteSpace(chatRequest.ActualEndUtcIso))
                {
                    if (DateTime.TryParseExact(chatRequest.ActualEndUtcIso,
                                                "o", CultureInfo.InvariantCulture, 
                                                DateTimeStyles.RoundtripKind, 
                                                out var tmpEndTime))
                    {
                        activity["actualend"] = endTime = tmpEndTime;
                    }
                }

                // Duration is written only when both times parsed. For example, a start of
                // 10:00:00 and an end of 10:47:50 give 47.83 minutes, which the cast truncates to
                // 47.
                if(startTime != null && endTime != null)
                {
                    TimeSpan duration = endTime.Value - startTime.Value;
                    activity["actualdurationminutes"] = (int)duration.TotalMinutes;
                }

                // Both fields are always sent, so a missing value in the request clears them on
                // the activity.
                activity[Resources.Attribute_DescriptionLogicalName] = chatRequest.Description;
                activity["cs_metadata"] = chatRequest.VisitorInfo;
                service.Update(activity);

                // Encoding.UTF8.GetBytes throws on null, so JsonData must be present on both
                // paths.
                if(chatRequest.AnnotationId == null)
                {
                    _recordId2 = CreateAnnotation(activity.Id, chatRequest.JsonData, service);
                }
                else
                {
                    var annotation = new Entity(Resources.Annotation_EntityLogicalName);
                    annotation.Id = chatRequest.AnnotationId.Value;
                    annotation[Resources.Attribute_DocumentBodyLogicalName] = Convert.ToBase64String(Encoding.UTF8.GetBytes(chatRequest.JsonData));

                    service.Update(annotation);
                    _recordId2 = annotation.Id;
                }

                _success = true;
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }
        }

        /// <summary>
        /// Creates a related record from the request's attributes and ties it to an existing chat
        /// activity. For the chat-log entity, it reads the new record back to fill Regards and
        /// writes a summary string onto the activity. For any other entity, it sets the activity's
        /// regarding to the new record and returns that link.
        /// </summary>
        private void CreateChatLog(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service, ITracingService tr)
        {
            tr.Trace(string.Format(Resources.CreateChatLogInit_Trace, DateTime.UtcNow));
            int fromIndex = prefix.Length;
            // Stays empty unless both the new chat log and the activity are found. The empty
            // string is then what gets written to the activity field further down.
            string entityInfoAttributes = "";
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                if(!chatRequest.ActivityId.HasValue)
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_ChatId);
                }
                if(string.IsNullOrWhiteSpace(chatRequest.LogicalName))
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_EntityLogicalName);
                }
                if(chatRequest.Attributes == null || chatRequest.Attributes.Count == 0)
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_Attributes);
                }

                // The chat-log branch copies only subject, customer and description. Any other
                // attribute names in the request are ignored.
                if (chatRequest.LogicalName == Resources.ChatLog_EntityLogicalName)
                {
                    try
                    {
                        var chatLog = new Entity(chatRequest.LogicalName);

                        foreach(var attr in chatRequest.Attributes)
                        {
                            if(attr.Name == Resources.Attribute_SubjectLogicalName)
                            {
                                chatLog[attr.Name] = attr.Value;
                            }
                            else if(attr.Name == Resources.Attribute_CustomerLogicalName)
                            {
                                // The customer value must be a GUID string and is always taken as
                                // a contact. A malformed value throws FormatException, which the
                                // catch below records.
                                chatLog[Resources.Attribute_CustomerIdLogicalName] = new EntityReference(Resources.RetrieveTopics_ContactEntityLogicalName, new Guid(attr.Value));
                            }
                            else if(attr.Name == Resources.Attribute_DescriptionLogicalName)
                            {
                                chatLog[attr.Name] = attr.Value;
                            }
                        }

                        var chatLogId = service.Create(chatLog);

                        tr.Trace(string.Format(Resources.AnnotationCreate_Trace, chatLogId));

                        // Reads the new record back by its id to get the column
                        // Attribute_IxvotroFileId, which is not part of what was sent.
                        var chatLogQuery = new QueryExpression(Resources.ChatLog_EntityLogicalName);
                        chatLogQuery.ColumnSet.AddColumns(Resources.Attribute_IxvotroFileId, Resources.Attribute_SubjectLogicalName, Resources.Attribute_DescriptionLogicalName, Resources.Attribute_CustomerIdLogicalName);
                        chatLogQuery.Criteria = new FilterExpression();
                        chatLogQuery.Criteria.AddCondition(Resources.Attribute_AnnotationId, ConditionOperator.Equal, chatLogId);

                        var chatLogCollection = service.RetrieveMultiple(chatLogQuery);

                        // Reads the activity's current Attribute_PchatIxvotroId value. The summary
                        // built below starts with that value.
                        var activityQuery = new QueryExpression(Resources.Pchat_ActivityLogicalName);
                        activityQuery.ColumnSet.AddColumns(Resources.Attribute_PchatIxvotroId, Resources.Attribute_RegardingObjectIdLogicalName);
                        activityQuery.Criteria = new FilterExpression();
                        activityQuery.Criteria.AddCondition(Resources.Attribute_ActivityId, ConditionOperator.Equal, chatRequest.ActivityId.Value);

                        var activityCollection = service.RetrieveMultiple(activityQuery);

                        if(chatLogCollection != null && chatLogCollection.Entities != null && chatLogCollection.Entities.Count > 0)
                        {
                            _regards.recordGuid = chatLogId;
                            _regards.Title = chatLogCollection.Entities.FirstOrDefault().GetAttributeValue<string>(Resources.Attribute_SubjectLogicalName);
                            _regards.CaseNumber = chatLogCollection.Entities.FirstOrDefault().GetAttributeValue<string>(Resources.Attribute_IxvotroFileId);
                            _regards.Description = chatLogCollection.Entities.FirstOrDefault().GetAttributeValue<string>(Resources.Attribute_DescriptionLogicalName);

                            _regards.Customer = chatLogCollection.Entities.FirstOrDefault().GetAttributeValue<EntityReference>(Resources.Attribute_CustomerIdLogicalName);


                            // Success is set before the activity update, so a fault from that
                            // update below must turn it back to false.
                            _success = true;

                            if(activityCollection != null && activityCollection.Entities != null && activityCollection.Entities.Count > 0)
                            {
                                tr.Trace(Resources.CreateChatLogInit_ActivityFound);
                                var ixvotroId = activityCollection.Entities.FirstOrDefault().GetAttributeValue<string>(Resources.Attribute_PchatIxvotroId);
                                // The result has the form existing value, separator, title,
                                // separator, case number, separator, record id, end separator.
                                // Because it starts with the stored value, each call appends one
                                // more block.
                                entityInfoAttributes = ixvotroId + Resources.EntityInfo_TitleSeparator + _regards.Title + Resources.EntityInfo_CaseNumberSeparator + _regards.CaseNumber + Resources.EntityInfo_RecordGuidSeparator + _regards.recordGuid + Resources.EntityInfo_EndSeparator;
                                tr.Trace(string.Format(Resources.CreateChatLogRequestInfo_Attributes_Trace, entityInfoAttributes));
                            }
                        }
                        else
                        {
                            _errorMessage = Resources.CreateChatLogRequest_RecordNotFoundError;
                        }

                        // This update runs even when the chat log or the activity was not found.
                        // In that case it writes an empty string.
                        var tempActivity = new Entity(Resources.Pchat_ActivityLogicalName);		
                        tempActivity.Id = chatRequest.ActivityId.Value;		
                        tempActivity[Resources.Attribute_PchatIxvotroId] = entityInfoAttributes;

                        var updateActivityRequest = new UpdateRequest { Target = tempActivity };

                        // ReturnResponses makes the service return a response item for the
                        // request, so a fault on the update is read from Responses[0] instead of
                        // being thrown.
                        var requestCollection = new ExecuteMultipleRequest
                        {
                            Settings = new ExecuteMultipleSettings
                            {
                                ContinueOnError = false,
                                ReturnResponses = true
                            },
                            Requests = new OrganizationRequestCollection()
                        };
                        requestCollection.Requests.Add(updateActivityRequest);
                        var responseCollection = (ExecuteMultipleResponse)service.Execute(requestCollection);

                        var response = responseCollection.Responses[0];
                        if(response.Fault != null)
                        {
                            _success = false;
                            _errorMessage = response.Fault.Message;
                        }
                    }
                    catch(Exception ex)
                    {
                        // Failures in this branch are kept here as full exception text, so they
                        // never reach Execute's catch blocks.
                        _success = false;
                        _errorMessage = ex.ToString();
                        tr.Trace(string.Format(Resources.CreateChatLogError_Trace, ex.ToString()));
                    }
                }
                else
                {
                    // Every attribute is copied under its own name as a string value, so the
                    // target columns must accept string values.
                    var entityInfo = new Entity(chatRequest.LogicalName);

                    foreach(var attr in chatRequest.Attributes)
                    {
                        entityInfo[attr.Name] = attr.Value;
                    }

                    var entityInfoId = service.Create(entityInfo);

                    var activity = new Entity(Resources.Pchat_ActivityLogicalName);
                    activity.Id = chatRequest.ActivityId.Value;
                    activity[Resources.Attribute_RegardingObjectIdLogicalName] = new EntityReference(chatRequest.LogicalName, entityInfoId);

                    var updateActivityRequest = new UpdateRequest { Target = activity };

                    // Runs in the same batch after the update, so it reads back the regarding
                    // value the update just set.
                    var retrieveLinkRequest = new RetrieveRequest();
                        retrieveLinkRequest.ColumnSet = new ColumnSet(Resources.Attribute_RegardingObjectIdLogicalName);
                        retrieveLinkRequest.Target = new EntityReference(Resources.Pchat_ActivityLogicalName, activity.Id);

                    var requestCollection = new ExecuteMultipleRequest
                    {
                        Settings = new ExecuteMultipleSettings
                        {
                            ContinueOnError = false,
                            ReturnResponses = true
                        },
                        Requests = new OrganizationRequestCollection()
                    };
                    requestCollection.Requests.Add(updateActivityRequest);
                    requestCollection.Requests.Add(retrieveLinkRequest);

                    var responseCollection = (ExecuteMultipleResponse)service.Execute(requestCollection);

                    // With ContinueOnError false, a fault on the update stops the batch. That is
                    // why the second response is read only when the first one succeeded.
                    var response = responseCollection.Responses[0];

                    if(response.Response != null)
                    {
                        var linkResponse = responseCollection.Responses[1];

                        if(linkResponse.Response != null)
                        {
                            _regarding = ((RetrieveResponse)linkResponse.Response).Entity.GetAttributeValue<EntityReference>(Resources.Attribute_RegardingObjectIdLogicalName);
                            _success = true;
                        }
                        else if(linkResponse.Fault != null)
                        {
                            _errorMessage = linkResponse.Fault.Message;
                        }
                    }
                    else if(response.Fault != null)
                    {
                        _errorMessage = response.Fault.Message;
                    }
                }
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }
        }

        /// <summary>
        /// Finds every chat activity matching the WebId through a FetchXML template and sets each
        /// one's regarding to the record given by LogicalName and ContactId. It falls back to
        /// smaller batches when the service rejects the batch size.
        /// </summary>
        private void LinkChatActivityToRecord(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service, ITracingService tr)
        {
            tr.Trace(Resources.LinkChatActivityToRecordInit_Trace);

            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                if (string.IsNullOrWhiteSpace(chatRequest.WebId))
                {
                    throw new ArgumentNullException(Resources.LinkChatActivityToRecord_WebId);
                }
                if (!chatRequest.ContactId.HasValue)
                {
                    throw new ArgumentNullException(Resources.LinkChatActivityToRecord_ContactId);
                }
                if (string.IsNullOrWhiteSpace(chatRequest.LogicalName))
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_EntityLogicalName);
                }

                tr.Trace(Resources.LinkChatActivityToRecordParams_Trace, chatRequest.WebId, chatRequest.ContactId.Value, chatRequest.LogicalName);

                // Escaping keeps the WebId as plain text inside the FetchXML; for example "a<b"
                // becomes "a&lt;b".
                var fetch = string.Format(Resources.PowerChatPlugin_RetrieveChatsByWebId, SecurityElement.Escape(chatRequest.WebId));
                var regarding = new EntityReference(chatRequest.LogicalName, chatRequest.ContactId.Value);

                tr.Trace(Resources.LinkChatActivityToRecordRetrieve_Trace);

                // RetrieveMultiple runs at once, but the UpdateRequest objects are built lazily by
                // the foreach below, once per matching activity.
                var updateRequests = service.RetrieveMultiple(new FetchExpression(fetch)).Entities.Select(entity => new UpdateRequest
                {
                    Target = new Entity(Resources.Pchat_ActivityLogicalName)
                    {
                        Id = entity.Id,
                        [Resources.Attribute_RegardingObjectIdLogicalName] = regarding
                    }
                });

                // With ContinueOnError true and no responses, a failing single update does not
                // throw. Only faults on the batch as a whole reach the catch below.
                var requestCollection = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings
                    {
                        ContinueOnError = true,
                        ReturnResponses = false
                    },
                    Requests = new OrganizationRequestCollection()
                };

                // Holds the same request objects so they can be split into smaller batches if the
                // whole set is rejected.
                var requests = new List<UpdateRequest>();

                foreach (var updateRequest in updateRequests)
                {
                    requestCollection.Requests.Add(updateRequest);
                    requests.Add(updateRequest);
                }

                // Finding no chats with this WebId still counts as success.
                if (requests.Count == 0)
                {
                    _success = true;
                    tr.Trace(Resources.LinkChatActivityToRecordNoChats_Trace);
                }
                else
                {
                    try
                    {
                        service.Execute(requestCollection);
                        _success = true;
                        tr.Trace(Resources.LinkChatActivityToRecordUpdated_Trace, requests.Count);
                    }
                    catch (FaultException<OrganizationServiceFault> ex)
                    {
                        // When the fault reports a maximum batch size, the requests are sent again
                        // in chunks. For example, 2500 requests with a limit of 1000 go out as
                        // 1000, 1000 and 500, in three Execute calls.
                        if (ex.Detail.ErrorDetails.Contains(Resources.MaxBatchSize_ErrorDetailKey))
                        {
                            int maxBatchSize = Convert.ToInt32(ex.Detail.ErrorDetails[Resources.MaxBatchSize_ErrorDetailKey]);
                            tr.Trace(Resources.LinkChatActivityToRecordBatchSize_Trace, maxBatchSize);

                            int index = 0;
                            while (index < requests.Count)
                            {
                                // The same ExecuteMultipleRequest is reused, so it must be cleared
                                // before each chunk.
                                requestCollection.Requests.Clear();

                                int batchCount = 0;
                                while (index < requests.Count && batchCount < maxBatchSize)
                                {
                                    requestCollection.Requests.Add(requests[index]);
                                    index++;
                                    batchCount++;
                                }

                                service.Execute(requestCollection);
                                tr.Trace(Resources.LinkChatActivityToRecordBatch_Trace, index + 1, requests.Count);
                            }

                            _success = true;
                        }
                        else
                        {
                            // Any other fault is rethrown to Execute, which records its message
                            // and detail.
                            tr.Trace(Resources.LinkChatActivityToRecordFault_Trace);
                            throw;
                        }
                    }
                }
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }

            tr.Trace(Resources.LinkChatActivityToRecordComplete_Trace);
        }

        /// <summary>
        /// Stores a rating on a chat activity as an option-set value. A code that is not one of the
        /// attribute's options makes the update fail, and Execute reports that fault.
        /// </summary>
        private void TagChat(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                if (!chatRequest.ActivityId.HasValue)
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_ChatId);
                }
                if(!chatRequest.RatingCode.HasValue)
                {
                    throw new ArgumentNullException(Resources.TagChat_RatingCode);
                }

                var entity = new Entity(Resources.Pchat_ActivityLogicalName);
                entity.Id = chatRequest.ActivityId.Value;
                entity[Resources.Attribute_Easychat_RatingLogicalName] = new OptionSetValue(chatRequest.RatingCode.Value);

                service.Update(entity);

                _success = true;
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }
        }

        /// <summary>
        /// Returns up to five earlier chats that share the WebId, leaving out the current activity.
        /// The list is returned in ChatHistory.
        /// </summary>
        private void RetrieveChatHistory(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                if (!chatRequest.ActivityId.HasValue)
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_ChatId);
                }

                if (string.IsNullOrWhiteSpace(chatRequest.WebId))
                {
                    throw new ArgumentNullException(Resources.Utility_EmptyString);
                }

                RetrieveChatActivities(chatRequest.ActivityId.Value, chatRequest.WebId, service);

                _success = true;
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }
        }

        /// <summary>
        /// Adds the given user to a party-list column on the chat activity, unless that user is
        /// already in it. If the activity is not found, success is reported and nothing changes.
        /// </summary>
        private void AddLeadToTopic(string strParams, string prefix, IServiceProvider serviceProvider, IOrganizationService service)
        {
            int fromIndex = prefix.Length;
            if (strParams.Length > fromIndex)
            {
                var chatRequest = CrmConfiguration.DeserializeFromJson<ChatRequest>(strParams.Substring(fromIndex));

                if (!chatRequest.ActivityId.HasValue)
                {
                    throw new ArgumentNullException(Resources.CreateChatLogInit_ChatId);
                }
                if (!chatRequest.UserId.HasValue)
                {
                    throw new ArgumentNullException(Resources.AddLeadToTopic_UserId);
                }

                // The column set and the attribute read below both use Topic_EntityLogicalName as
                // the column name.
                var activityQuery = new QueryExpression
                {
                    ColumnSet = new ColumnSet(Resources.Topic_EntityLogicalName),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                Values = {
                                    chatRequest.ActivityId.Value
                                },
                                AttributeName = Resources.Attribute_ActivityId,
                                Operator = ConditionOperator.Equal
                            }
                        }
                    },
                    EntityName = Resources.Pchat_ActivityLogicalName
                };

                var activityCollection = service.RetrieveMultiple(activityQuery);
                var activity = activityCollection.Entities.FirstOrDefault();

                if (activity == null) {
                    _success = true;
                } else {
                    var party = new Entity(Resources.Topic_PartyEntityLogicalName);
                    party[Resources.Attribute_UserLogicalName] = new EntityReference(Resources.User_EntityLogicalName, chatRequest.UserId.Value);

                    // A party-list column is returned as an EntityCollection of party entities.
                    // When it is absent, a new empty collection is used instead.
                    var relatedSet = activity.GetAttributeValue<EntityCollection>(Resources.Topic_EntityLogicalName);

                    if (relatedSet == null)
                    {
                        relatedSet = new EntityCollection();
                    }

                    // The user is added only if no existing party references the same user id. The
                    // ?. skips parties that have no user reference. A repeated call for the same
                    // user sends no update.
                    if (relatedSet.Entities.Count == 0 || relatedSet.Entities.FirstOrDefault(t => t.GetAttributeValue<EntityReference>(Resources.Attribute_UserLogicalName)?.Id == chatRequest.UserId.Value) == null)
                    {
                        relatedSet.Entities.Add(party);

                        var updateActivity = new Entity(Resources.Pchat_ActivityLogicalName);
                        updateActivity.Id = activity.Id;
                        // The existing parties are written back together with the new one, because
                        // the update sets the column to exactly this collection.
                        updateActivity[Resources.Topic_EntityLogicalName] = relatedSet;

                        service.Update(updateActivity);
                    }

                    _success = true; 
                }
            }
            else
            {
                throw new ArgumentNullException(Resources.ChatRequest_SplitError);
            }
        }

        /// <summary>
        /// Looks up one record whose nameField equals recordId and returns a reference carrying
        /// lookupField as its display name. It returns null when nothing matches. Any exception is
        /// stored in _errorMessage and also produces null, so the caller carries on.
        /// </summary>
        private EntityReference RetrieveRecordRequest(string entityName, string nameField, string lookupField, Guid recordId, IOrganizationService service)
		{
            EntityReference result =  null;

            try{
                var query = new QueryExpression()
                {
                    ColumnSet = new ColumnSet(lookupField),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                Values =
                                {
                                    recordId
                                },
                                AttributeName = nameField,
                                Operator = ConditionOperator.Equal
                            }
                        }
                    },
                    EntityName = entityName,
                    NoLock = true
                };

                var collection = service.RetrieveMultiple(query);

                // The reference is built from the recordId and entityName that were passed in, and
                // only the name is taken from the row.
                if (collection.Entities.Count > 0) {
                    result = new EntityReference {
                        Id = recordId,
                        LogicalName = entityName,
                        Name = collection.Entities[0].GetAttributeValue<string>(lookupField)
                    };
                }
            } catch(Exception ex){
                _errorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Attaches a note to the chat activity, with the subject, file name and MIME type taken
        /// from resources. The body is the text encoded as UTF-8 and then Base64; for example "hi"
        /// is stored as "aGk=". It returns the new note's id.
        /// </summary>
        private Guid CreateAnnotation(Guid recordId, string dataString, IOrganizationService service)
        {
            var annotation = new Entity(Resources.Annotation_EntityLogicalName)
            {
                [Resources.Activity_Subject] = Resources.Validation_PchatTranscriptSuccess,
                [Resources.Attribute_FilenameLogicalName] = Resources.Validation_PchatTranscriptFilename,
                [Resources.Attribute_MimetypeLogicalName] = Resources.Validation_PchatTranscriptMimetype,
                [Resources.Attribute_DocumentBodyLogicalName] = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataString)),
                [Resources.Attribute_ObjectIdLogicalName] = new EntityReference(Resources.Pchat_ActivityLogicalName, recordId)
            };

            return service.Create(annotation);
        }

        /// <summary>
        /// Loads the agent record whose owning-user column matches the user, or returns null if
        /// there is none. Image bytes, when present, are returned as Base64 for the client.
        /// </summary>
        private Agent RetrieveAgentRecord(Guid userId, IOrganizationService service)
		{
			var query = new QueryExpression()
			{
				ColumnSet = new ColumnSet(Resources.Attribute_FullNameLogicalName, Resources.Agent_PrimaryEmailAttribute, Resources.Agent_MainPhoneAttribute, Resources.Agent_EntityImageUrlAttribute, Resources.Agent_EntityImageAttribute),
				Criteria =
				{
					Conditions =
					{
						new ConditionExpression
						{
							Values =
							{
								userId
							},
							AttributeName = Resources.Activity_OwningUserAttributeName,
							Operator = ConditionOperator.Equal
						}
					}
				},
				Orders =
				{
					new OrderExpression(Resources.Activity_PchatRegarding_CreatedOn, OrderType.Ascending)
				},
				EntityName = Resources.Agent_EntityLogicalName
			};

            // Sorting on created-on ascending means the oldest matching agent is used when a user
            // owns several.
            var collection = service.RetrieveMultiple(query);

            if (collection.Entities.Count == 0)
            {
                return null;
            }

            var entity = collection.Entities[0];

            return new TelriNia.Xrm.PowerPack.PowerChat.Models.Agent
            {
                Id = entity.Id,
                UserId = userId,
                Name = entity.GetAttributeValue<string>(Resources.Attribute_FullNameLogicalName),
                PrimaryEmail = entity.GetAttributeValue<string>(Resources.Agent_PrimaryEmailAttribute),
                MainPhone = entity.GetAttributeValue<string>(Resources.Agent_MainPhoneAttribute),
                ImageUrl = entity.GetAttributeValue<string>(Resources.Agent_EntityImageUrlAttribute),
                Image64 = entity.Contains(Resources.Agent_EntityImageAttribute) ? Convert.ToBase64String(entity.GetAttributeValue<byte[]>(Resources.Agent_EntityImageAttribute)) : null
            };
		}

        /// <summary>
        /// Returns the agents whose ids are in the list and whose owning user is set. The result is
        /// lazy and is enumerated by the caller's AddRange.
        /// </summary>
        private IEnumerable<Agent> RetrieveAgents(string[] ids, IOrganizationService service)
        {
            var query = new QueryExpression
            {
                ColumnSet = new ColumnSet(Resources.Attribute_FullNameLogicalName, Resources.Agent_PrimaryEmailAttribute, Resources.Agent_MainPhoneAttribute, Resources.Activity_OwningUserAttributeName),
                Criteria =
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                        new ConditionExpression(Resources.Agent_EntityIdAttribute, ConditionOperator.In, ids),
                        new ConditionExpression
                        {
                            AttributeName = Resources.Activity_OwningUserAttributeName,
                            Operator = ConditionOperator.NotNull
                        }
                    }
                },
                EntityName = Resources.Agent_EntityLogicalName
            };

            var collection = service.RetrieveMultiple(query);

            return collection.Entities.Select(entity => new Agent
            {
                Id = entity.Id,
                UserId = entity.GetAttributeValue<EntityReference>(Resources.Activity_OwningUserAttributeName).Id,
                Name = entity.GetAttributeValue<string>(Resources.Attribute_FullNameLogicalName),
                PrimaryEmail = entity.GetAttributeValue<string>(Resources.Agent_PrimaryEmailAttribute),
                MainPhone = entity.GetAttributeValue<string>(Resources.Agent_MainPhoneAttribute)
            });
        }

        /// <summary>
        /// Formats the user id into a FetchXML template and maps each row to a Topic with its id
        /// and name. The result is lazy until enumerated.
        /// </summary>
        private IEnumerable<Topic> RetrieveTopicList(Guid userId, IOrganizationService service)
        {
            var fetch = string.Format(Resources.PowerChatPlugin_RetrieveTopics, userId);

            var collection = service.RetrieveMultiple(new FetchExpression(fetch));

            return collection.Entities.Select(entity => new Topic{
                Id = entity.Id,
                Name = entity.GetAttributeValue<string>(Resources.Topic_NameAttribute)
            });
        }

        /// <summary>
        /// No criteria are set, so this is every snippet in the first page the service returns; no
        /// further pages are requested.
        /// </summary>
        private IEnumerable<Snippet> RetrieveSnippetList(IOrganizationService service)
        {
            var query = new QueryExpression
            {
                ColumnSet = new ColumnSet(Resources.Attribute_FullNameLogicalName, Resources.Snippet_MessageAttribute),
                EntityName = Resources.Snippet_EntityLogicalName
            };

            var collection = service.RetrieveMultiple(query);

            return collection.Entities.Select(entity => new Snippet
            {
                Id = entity.Id,
                Name = entity.GetAttributeValue<string>(Resources.Attribute_FullNameLogicalName),
                Message = entity.GetAttributeValue<string>(Resources.Snippet_MessageAttribute)
            });
        }

        /// <summary>
        /// Loads chat activities with the same subject (the WebId), excluding the current activity,
        /// newest first, and limited to page 1 of size 5. For example, 12 matches give five
        /// activities and a TotalCount of 12.
        /// </summary>
        private void RetrieveChatActivities(Guid activityId, string webId, IOrganizationService service)
        {
            var query = new QueryExpression
                {
                    ColumnSet = new ColumnSet(Resources.Activity_Subject, Resources.Attribute_DescriptionLogicalName, Resources.Activity_PchatRegarding_CreatedOn, Resources.Activity_PchatRegarding_CreatedBy, Resources.Activity_PchatRegarding_ModifiedOn, Resources.Activity_PchatRegarding_ModifiedBy),
                    EntityName = Resources.Pchat_ActivityLogicalName,
                    Criteria =
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                AttributeName = "subject",
                                Operator = ConditionOperator.Equal,
                                Values =
                                {
                                    webId
                                }
                            },
                            new ConditionExpression
                            {
                                AttributeName = Resources.Attribute_ActivityId,
                                Operator = ConditionOperator.NotEqual,
                                Values = 
                                {
                                    activityId
                                }
                            }
                        }
                    },
                    NoLock = true,
                    Orders =
                    {
                        new OrderExpression
                        {
                            AttributeName = Resources.Activity_PchatRegarding_CreatedOn,
                            OrderType = OrderType.Descending
                        }
                    },
                    PageInfo =
                    {
                        Count = 5,
                        PageNumber = 1,
                        ReturnTotalRecordCount = true
                    }
                };

            var collection = service.RetrieveMultiple(query);

            var chatHistory = new ChatHistoryResponse();
            // Formatted values are the service's display strings. If a key is missing,
            // FirstOrDefault yields a default pair with a null value.
            chatHistory.Activities = collection.Entities.Select(entity => new Activity {
                Id = entity.Id,
                CreatedBy = entity.GetAttributeValue<EntityReference>(Resources.Activity_PchatRegarding_CreatedBy).Name,
                CreatedOnText = entity.FormattedValues.Where(e => e.Key == Resources.Activity_PchatRegarding_CreatedOn).FirstOrDefault().Value,
                ModifiedBy = entity.GetAttributeValue<EntityReference>(Resources.Activity_PchatRegarding_ModifiedBy).Name,
                ModifiedOnText = entity.FormattedValues.Where(e => e.Key == Resources.Activity_PchatRegarding_ModifiedOn).FirstOrDefault().Value,
                Description = entity.GetAttributeValue<string>(Resources.Attribute_DescriptionLogicalName),
                Subject = entity.GetAttributeValue<string>(Resources.Activity_Subject)
            }).ToList();
            // This is the page size, not the number returned. With three matches, Activities holds
            // three items while Count stays 5.
            chatHistory.Count = 5;
            chatHistory.TotalCount = collection.TotalRecordCount;
            // Set when the service caps the total it reports, so TotalCount is then a lower bound.
            chatHistory.TotalCountExceeded = collection.TotalRecordCountLimitExceeded;

            _chatHistory = chatHistory;
        }
    }
}
