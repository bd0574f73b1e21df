/*
 * Runs one string command: it checks that parameters are present and the registration is
 * confirmed, then picks a handler by a command prefix ending in an apostrophe. The handler parses
 * the JSON after that prefix and reads or changes new_such records, and their links to an
 * activity-style record, through the organization service. Handlers report through the shared
 * fields _success, _errorMessage and _topics, which are exposed as data members. Execute catches
 * every error, stores its message, and always returns the result of the inherited ToJSONString.
 * Each link uses a relationship named new_such_ followed by the linked record's logical name.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.ServiceModel;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerChat.Models;
using TelriNia.Xrm.PowerPack.Registration;

#endregion

namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{
    /// <summary>
    /// Of this class's own members, only the three DataMember properties take part in data-contract
    /// serialization, so Success, ErrorMessage and Topics are what the caller sees.
    /// </summary>
    [DataContract]
    public class TopicExtension : POExtension
    {
        /// <summary>
        /// A handler sets this only as its last step, so an exception or an unknown prefix leaves
        /// it false on a new instance.
        /// </summary>
        bool _success = false;
        /// <summary>
        /// Stays empty on success; otherwise it holds the message of the exception caught in
        /// Execute.
        /// </summary>
        string _errorMessage = "";
        /// <summary>
        /// The retrieve handler replaces this list, while the update and search handlers append to
        /// it.
        /// </summary>
        List<Topic> _topics = new List<Topic>();

        public TopicExtension() : base(){ }

        [DataMember]
        public bool Success
        {
            get { return _success; }
            // The setter throws away any value it is given, so the backing field can change only
            // through this class's own code.
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { }
        }

        [DataMember]
        public List<Topic> Topics
        {
            get { return _topics; }
            set { }
        }

        /// <summary>
        /// Input looks like a prefix plus JSON, for example UpdateTopic' followed by a TopicRequest
        /// object. Input that matches none of the four prefixes runs no handler and returns with
        /// Success false and an empty ErrorMessage.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(strParams)) throw new ArgumentException("You must provide required parameters.");
                // The registration check runs before any dispatch and reads the new_clientconfig
                // record whose new_name is PowerChatV2. A failure reaches one of the catch blocks
                // below, so no handler runs.
                LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo()
                {
                    EntityName = "new_clientconfig",
                    NameField = "new_name",
                    ValueField = "new_value",
                    NameFieldValue = "PowerChatV2"
                }, "LicenseKey", pvdr);

                // The CreateTopic' prefix goes to HandleRetrieveTopics, which only reads the
                // topics linked to an activity.
                if(strParams.StartsWith("CreateTopic'"))
                {
                    HandleRetrieveTopics(strParams, "CreateTopic'", pvdr, svc);
                }
                else if (strParams.StartsWith("UpdateTopic'"))
                {
                    HandleUpdateTopic(strParams, "UpdateTopic'", pvdr, svc);
                }
                else if (strParams.StartsWith("UnassociateTopic'"))
                {
                    HandleUnassociateTopic(strParams, "UnassociateTopic'", pvdr, svc);
                }
                else if (strParams.StartsWith("SearchOrgTopics'"))
                {
                    HandleSearchOrgTopics(strParams, "SearchOrgTopics'", pvdr, svc);
                }
            }
            catch (NoCurrentRegistrationException ex)
            {
                _errorMessage = ex.Message;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                _errorMessage = ex.Message;

                // The platform fault detail is appended when present; for example, message X with
                // detail Y gives "X CRM: Y".
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    _errorMessage = _errorMessage + " CRM: " + ex.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }

            // The serialized state is returned even after an error, so callers must check Success
            // rather than expect an exception.
            return ToJSONString();
        }

        /// <summary>
        /// Expects an EntityReference as JSON after the prefix, and replaces _topics with the
        /// topics linked to that record.
        /// </summary>
        private void HandleRetrieveTopics(string strParams, string param, IServiceProvider pvdr, IOrganizationService svc)
        {
            var paramLength = param.Length;

            // If nothing follows the prefix, for example the input is exactly CreateTopic', it
            // throws ArgumentNullException, which Execute turns into ErrorMessage.
            if (strParams.Length > paramLength)
            {
                var json = strParams.Substring(paramLength);
                EntityReference activity = DeserializeJson<EntityReference>(json);
                if (activity == null) throw new ArgumentException("Required parameters were not provided.");

                _topics = RetrieveTopicsByActivity(activity, svc);
                _success = true;
            }
            else
            {
                throw new ArgumentNullException("strParams");
            }
        }

        /// <summary>
        /// Links a topic, looked up by name, to the given record, and creates the topic first when
        /// no record has that name.
        /// </summary>
        private void HandleUpdateTopic(string strParams, string param, IServiceProvider pvdr, IOrganizationService svc)
        {
            var paramLength = param.Length;

            if (strParams.Length > paramLength)
            {
                var json = strParams.Substring(paramLength);
                TopicRequest request = DeserializeJson<TopicRequest>(json);

                if (request.EntityToLink == null || request.EntityToLink.Id == Guid.Empty || string.IsNullOrWhiteSpace(request.EntityToLink.LogicalName))
                {
                    throw new ArgumentException("Required parameter [Activity] is missing or invalid.", "Activity");
                }

                if (request.TopicToLink == null || string.IsNullOrWhiteSpace(request.TopicToLink.Name) || string.IsNullOrWhiteSpace(request.TopicToLink.Color))
                {
                    throw new ArgumentException("Required parameter [Topic] is missing or invalid.", "Topic");
                }

                // The escaped name is used only for the fetch lookup, while a new topic is created
                // with the raw name. Any name containing <, > or a double quote is rejected here.
                var strippedTopicName = StripUnallowedChars(request.TopicToLink.Name);
                var save = true;
                var updateAssociation = false;

                Topic topic = GetExistingTopic(strippedTopicName, svc);
                if (topic == null)
                {
                    topic = new Topic();
                    topic.Id = CreateTopic(request.TopicToLink.Name, request.TopicToLink.Color, svc);
                    topic.Name = request.TopicToLink.Name;
                    topic.Color = request.TopicToLink.Color;
                    // A topic created just now cannot be linked yet, so the existing-link check
                    // below is skipped.
                    save = false;
                }

                Guid topicId = (Guid)topic.Id;

                // For an existing topic that is already linked, nothing is associated and the
                // topic is not added to _topics, yet Success still becomes true.
                if (save)
                {
                    Guid associatedTopicId = AssociatedTopicId(topicId, request.EntityToLink, svc);
                    if (associatedTopicId != Guid.Empty) updateAssociation = true;
                }

                if (!updateAssociation)
                {

                    EntityReference topicRef = new EntityReference("new_such", topicId);

                    AssociateRequest add = new AssociateRequest()
                    {
                        Target = request.EntityToLink,
                        RelatedEntities = new EntityReferenceCollection() { topicRef },
                        Relationship = new Relationship("new_such_" + request.EntityToLink.LogicalName)
                    };
                    svc.Execute(add);

                    _topics.Add(topic);
                }

                _success = true;
            }
            else
            {
                throw new ArgumentNullException("strParams");
            }
        }

        /// <summary>
        /// Removes the link between a topic, identified by Id rather than by name, and the given
        /// record.
        /// </summary>
        private void HandleUnassociateTopic(string strParams, string param, IServiceProvider pvdr, IOrganizationService svc)
        {
            var paramLength = param.Length;

            if (strParams.Length > paramLength)
            {
                var json = strParams.Substring(paramLength);
                TopicRequest request = DeserializeJson<TopicRequest>(json);

                if (request.EntityToLink == null || request.EntityToLink.Id == Guid.Empty || string.IsNullOrWhiteSpace(request.EntityToLink.LogicalName))
                {
                    throw new ArgumentException("Required parameter [Activity] is missing or invalid.", "Activity");
                }

                if (request.TopicToLink == null || !request.TopicToLink.Id.HasValue)
                {
                    throw new ArgumentException("Required parameter [Topic] is missing or invalid.", "Topic");
                }

                // Id.HasValue was checked above, so this cast cannot fail.
                Guid topicId = (Guid)request.TopicToLink.Id;
                EntityReference topic = new EntityReference("new_such", topicId);
                UnassociateTopic(topic, request.EntityToLink, svc);

                _success = true;
            }
            else
            {
                throw new ArgumentNullException("strParams");
            }
        }

        /// <summary>
        /// The JSON here is a string literal: the text SearchOrgTopics' followed by the JSON string
        /// "blue" searches for blue. A blank search leaves Success false and ErrorMessage empty.
        /// </summary>
        private void HandleSearchOrgTopics(string strParams, string param, IServiceProvider pvdr, IOrganizationService svc)
        {
            var paramLength = param.Length;

            var json = strParams.Substring(paramLength);
            string search = DeserializeJson<string>(json);
            var strippedSearch = search == null ? null : StripUnallowedChars(search);

            if (strParams.Length > paramLength)
            {
                if (!string.IsNullOrWhiteSpace(search))
                {
                    SearchOrgTopics(strippedSearch, svc);
                    _success = true;
                }
            }
            else
            {
                throw new ArgumentNullException("strParams");
            }
        }

        /// <summary>
        /// Rejects &lt;, &gt; and double quotes, then doubles each backslash. For example, a\b
        /// becomes a\\b before it is placed in fetch XML.
        /// </summary>
        private string StripUnallowedChars(string value)
        {
            if (value.Contains('<') || value.Contains('>') || value.Contains('\"')) throw new ArgumentException("Invalid characters in value");
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private Guid CreateTopic(string name, string color, IOrganizationService crmSvc)
        {
            Entity topic = new Entity("new_such");
            topic["new_name"] = name;
            // Only the color is trimmed; the name is stored exactly as given.
            topic["new_color"] = color.Trim();

            return crmSvc.Create(topic);
        }

        /// <summary>
        /// Does an exact match on new_name and builds a Topic from the first row only, returning
        /// null when there are no rows.
        /// </summary>
        private Topic GetExistingTopic(string name, IOrganizationService crmSvc)
        {
            Topic original = null;
            string fetch = string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                  <entity name=""new_such"">
                    <attribute name=""new_name"" />
                    <attribute name=""new_color"" />
                    <attribute name=""new_suchid"" />
                    <filter type=""and"">
                      <condition attribute=""new_name"" operator=""eq"" value=""{0}"" />
                    </filter>
                  </entity>
                </fetch>", name);
            EntityCollection results = crmSvc.RetrieveMultiple(new FetchExpression(fetch));

            if (results.Entities.Count > 0)
            {
                original = new Topic();
                original.Color = results.Entities[0].GetAttributeValue<string>("new_color");
                original.Id = results.Entities[0].GetAttributeValue<Guid>("new_suchid");
                original.Name = results.Entities[0].GetAttributeValue<string>("new_name");
            }

            return original;
        }

        /// <summary>
        /// Queries new_such joined to the intersect entity new_such_{logical name}, filtered by the
        /// record's {logical name}id and the topic id. For example, email produces link-entity
        /// new_such_email and condition attribute emailid. It returns the first row's Id, or
        /// Guid.Empty when there is no link.
        /// </summary>
        private Guid AssociatedTopicId(Guid topicId, EntityReference entityRef, IOrganizationService crmSvc)
        {
            Guid id = Guid.Empty;

            string fetch = string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                  <entity name=""new_such"">
                    <attribute name=""new_color"" />
                    <attribute name=""new_name"" />
                    <link-entity name=""new_such_{0}"" from=""new_suchid"" to=""new_suchid"" alias=""bi_such_{0}"">
                      <filter type=""and"">
                        <condition attribute=""{0}id"" operator=""eq"" value=""{1}"" />
                        <condition attribute=""new_suchid"" operator=""eq"" value=""{2}"" />
                      </filter>
                    </link-entity>
                  </entity>
                </fetch>", SecurityElement.Escape(entityRef.LogicalName), entityRef.Id, topicId);
            EntityCollection results = crmSvc.RetrieveMultiple(new FetchExpression(fetch));

            if (results.Entities.Count > 0)
            {
                id = results.Entities[0].Id;
            }

            return id;

        }

        private void UnassociateTopic(EntityReference topicRef, EntityReference activityRef, IOrganizationService crmSvc)
        {
            // Disassociation runs only when a link exists, so removing a link that is not there
            // does nothing and the handler still reports success.
            Guid associatedTopicId = AssociatedTopicId(topicRef.Id, activityRef, crmSvc);
            if (associatedTopicId != Guid.Empty)
            {
                DisassociateRequest disassociate = new DisassociateRequest()
                {
                    Target = activityRef,
                    RelatedEntities = new EntityReferenceCollection() { topicRef },
                    Relationship = new Relationship("new_such_" + activityRef.LogicalName)
                };
                crmSvc.Execute(disassociate);
            }
        }

        /// <summary>
        /// Uses two inner joins, new_such to the intersect entity and then to the record's own
        /// entity, filtered by the record's Id. This returns only the topics linked to that one
        /// record.
        /// </summary>
        private List<Topic> RetrieveTopicsByActivity(EntityReference activity, IOrganizationService crmSvc)
        {
            List<Topic> topics = new List<Topic>();

            QueryExpression queryTopicsByActivity = new QueryExpression("new_such");
            queryTopicsByActivity.ColumnSet = new ColumnSet("new_name", "new_suchid", "new_color");

            LinkEntity linkToRelationship = new LinkEntity("new_such", "new_such_" + activity.LogicalName, "new_suchid", "new_suchid", JoinOperator.Inner);

            LinkEntity linkToActivity = new LinkEntity("new_such_" + activity.LogicalName, activity.LogicalName, activity.LogicalName + "id", activity.LogicalName + "id", JoinOperator.Inner);
            linkToActivity.LinkCriteria = new FilterExpression();
            linkToActivity.LinkCriteria.AddCondition(activity.LogicalName + "id", ConditionOperator.Equal, activity.Id);

            linkToRelationship.LinkEntities.Add(linkToActivity);
            queryTopicsByActivity.LinkEntities.Add(linkToRelationship);

            EntityCollection results = crmSvc.RetrieveMultiple(queryTopicsByActivity);
            foreach (Entity topicRecord in results.Entities)
            {
                topics.Add(new Topic()
                {
                    Id = topicRecord.Id,
                    Name = topicRecord.GetAttributeValue<string>("new_name"),
                    Color = topicRecord.GetAttributeValue<string>("new_color")
                });
            }

            return topics;
        }

        /// <summary>
        /// Matches names containing the text through like %text%, sorted by name ascending, and
        /// appends each match to _topics.
        /// </summary>
        private void SearchOrgTopics(string search, IOrganizationService crmSvc)
        {
            string fetch = string.Format
            (@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                        <entity name=""new_such"">
                          <attribute name=""new_suchid"" />
                          <attribute name=""new_name"" />
                          <attribute name=""new_color"" />
                          <order attribute=""new_name"" descending=""false"" />
                          <filter type=""and"">
                            <condition attribute=""new_name"" operator=""like"" value=""%{0}%"" />
                          </filter>
                        </entity>
                </fetch>", search);
            EntityCollection results = crmSvc.RetrieveMultiple(new FetchExpression(fetch));
            if (results.Entities.Count > 0)
            {
                foreach (Entity ent in results.Entities)
                {
                    Topic topic = new Topic();
                    topic.Color = ent.GetAttributeValue<string>("new_color");
                    topic.Id = ent.GetAttributeValue<Guid>("new_suchid");
                    topic.Name = ent.GetAttributeValue<string>("new_name");

                    _topics.Add(topic);
                }
            }
        }

        /// <summary>
        /// The JSON is encoded as UTF-16 bytes for the stream, and the finally block disposes the
        /// stream whether or not ReadObject throws. Parse errors reach the catch blocks in Execute.
        /// </summary>
        private T DeserializeJson<T>(string json)
        {
            T results;

            var stream = new MemoryStream(Encoding.Unicode.GetBytes(json));
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                results = (T)serializer.ReadObject(stream);
            }
            finally
            {
                if (stream != null) stream.Dispose();
            }

            return results;
        }
    }
}
