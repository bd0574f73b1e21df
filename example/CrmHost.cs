/*
 * Builds an in-memory organization with FakeXrmEasy middleware so that every request reaches
 * RunPipeline before the CRUD and message handlers. RunPipeline picks the registered steps by
 * message and table, snapshots the record before and after the core operation, and runs each
 * plug-in in a stage-40 context made by PluginContext. When a step throws, Undo reverses the core
 * operation through the inner delegate, which skips step lookup. Describe adds user names and
 * formatted dates to retrieved records, ReadIdTextAsIds turns id text in query conditions into
 * Guids, and TraceLog gathers what the plug-ins trace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using PowerChat.Stubs.Crm;
using TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins;
using TelriNia.Xrm.PowerPack.PowerWebForm.Extensions;

namespace PowerChat.Example
{
    /// <summary>
    /// Stands in for CRM, the host that loads the plug-in assembly: an in-memory organization
    /// (FakeXrmEasy) with one calling user, the plug-in steps registered as an administrator
    /// would register them, and a post-operation pipeline that runs them with the organization's
    /// id and name, their images and, for RetrieveMultiple, the BusinessEntityCollection.
    /// </summary>
    public class CrmHost
    {
        /// <summary>
        /// Table and column names that the default ExtensionConfiguration points POExtensionAction
        /// at; the relationship name doubles as the intersect table registered in the constructor.
        /// </summary>
        public const string ExtensionEntityName = "pochat_extension";
        public const string ExtensionNameField = "pochat_name";
        public const string ExtensionValueField = "pochat_value";
        public const string TopicAgentRelationship = "pochat_topic_chat_agent";

        /// <summary>The unsecure configuration of the POExtensionAction step.</summary>
        public static readonly string ExtensionConfiguration = new XElement("config",
            new XElement("EntityName", ExtensionEntityName),
            new XElement("EntityIdFieldName", ExtensionEntityName + "id"),
            new XElement("NameFieldName", ExtensionNameField),
            new XElement("ValueFieldName", ExtensionValueField),
            new XElement("extensions", new[] { "ChatExtension", "ConfigExtension", "TopicExtension" }.Select(name =>
                new XElement("extension", new XElement("name", name),
                    new XElement("type", $"TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions.{name}, TelriNia.Xrm.PowerPack.PowerChat"))))).ToString();

        /// <summary>
        /// One registered plug-in step: its message, its table, and the names under which the pre-
        /// and post-images reach the plug-in. A null table matches any table, as the Associate and
        /// Disassociate steps use.
        /// </summary>
        class Step
        {
            public string Message, Entity;
            public IPlugin Plugin;
            /// <summary>
            /// Empty by default, so RunPipeline can loop over the image names and test Length
            /// without null checks.
            /// </summary>
            public string[] PreImages = new string[0], PostImages = new string[0];
        }

        /// <summary>
        /// Registration order is run order: RunPipeline keeps this order when it filters the list.
        /// </summary>
        readonly List<Step> _steps = new List<Step>();

        public IXrmFakedContext Context { get; }
        /// <summary>The plug-ins' trace log.</summary>
        public TraceLog Tracing { get; } = new TraceLog();
        public IOrganizationService Service { get; }
        public Guid OrganizationId { get; }
        public string OrganizationName { get; }
        public Guid UserId { get; }

        /// <summary>
        /// Null ids become fresh random Guids, so two hosts built without arguments have different
        /// organizations and users. A null extensionConfiguration falls back to
        /// ExtensionConfiguration.
        /// </summary>
        public CrmHost(Guid? organizationId = null, string organizationName = "PowerChatDemo", Guid? userId = null, string extensionConfiguration = null)
        {
            OrganizationId = organizationId ?? Guid.NewGuid();
            OrganizationName = organizationName;
            UserId = userId ?? Guid.NewGuid();
            // The Use stage comes before UseCrud and UseMessages, so each request meets
            // RunPipeline first, and its inner delegate passes the request on to the CRUD and
            // message handlers. ExecuteMultipleExecutor sends each batched request back through
            // the organization service, so steps still run for every request in a batch.
            Context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors()
                .AddFakeMessageExecutor<ExecuteMultipleRequest>(new ExecuteMultipleExecutor())
                .AddFakeMessageExecutor<RetrieveMetadataChangesRequest>(new RetrieveMetadataChangesExecutor())
                .Use(next => (context, request) => RunPipeline(request, inner => next(context, inner)))
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            // Calls through Service run as this user. The user record exists so that Describe can
            // find its fullname for lookups to it.
            Context.CallerProperties.CallerId = new EntityReference("systemuser", UserId);
            Context.Initialize(new Entity("systemuser", UserId) { ["fullname"] = "Demo User" });
            // The in-memory store only accepts Associate and Disassociate on relationships it
            // knows; each intersect table is named after its relationship.
            Context.AddRelationship(TopicAgentRelationship, new XrmFakedRelationship
            {
                IntersectEntity = TopicAgentRelationship,
                Entity1LogicalName = "pochat_topic", Entity1Attribute = "pochat_topicid",
                Entity2LogicalName = "chat_agent", Entity2Attribute = "chat_agentid"
            });
            // TopicExtension links its topics (new_such) to a chat through new_such_<table>.
            Context.AddRelationship("new_such_pchat_chat", new XrmFakedRelationship
            {
                IntersectEntity = "new_such_pchat_chat",
                Entity1LogicalName = "new_such", Entity1Attribute = "new_suchid",
                Entity2LogicalName = "pchat_chat", Entity2Attribute = "pchat_chatid"
            });
            // Taken after the relationships are added. The plug-in context properties receive this
            // same service and Tracing, which the plug-ins then use.
            Service = Context.GetOrganizationService();
            Context.PluginContextProperties = new XrmFakedPluginContextProperties(Context, Service, Tracing);

            // Image names are the keys under which a plug-in finds its images, so their spelling
            // and case matter. The topic Update uses postImage, in a different case from the
            // agent's PostImage.
            Register("Create", "chat_agent", new AgentOperation());
            Register("Update", "chat_agent", new AgentOperation(), new[] { "PreImage" }, new[] { "PostImage" });
            Register("Delete", "chat_agent", new AgentOperation());
            Register("Create", "chat_chatbox", new BoxOperation());
            Register("Update", "chat_chatbox", new BoxOperation(), new[] { "PreImage" });
            Register("Delete", "chat_chatbox", new BoxOperation());
            Register("Create", "pochat_topic", new TopicOperation());
            Register("Update", "pochat_topic", new TopicOperation(), new[] { "postImage" });
            Register("Delete", "pochat_topic", new TopicOperation());
            // With a null table these steps run for Associate and Disassociate on any table and
            // relationship.
            Register("Associate", null, new AssociateTopicOperation());
            Register("Disassociate", null, new DisassociateTopicOperation());
            // Runs after each RetrieveMultiple of pochat_extension. It may replace the returned
            // collection, which RunPipeline copies back into the response.
            Register("RetrieveMultiple", ExtensionEntityName, new POExtensionAction(extensionConfiguration ?? ExtensionConfiguration));
        }

        void Register(string message, string entity, IPlugin plugin, string[] preImages = null, string[] postImages = null)
        {
            // Null image lists become empty arrays, keeping the Step invariant.
            _steps.Add(new Step { Message = message, Entity = entity, Plugin = plugin, PreImages = preImages ?? new string[0], PostImages = postImages ?? new string[0] });
        }

        /// <summary>
        /// Runs the core operation, then the post-operation (stage 40) steps registered for its
        /// message and table. A step's exception reaches the caller as CRM would report it, after
        /// the core operation is undone, as CRM rolls back the transaction the steps run in.
        /// </summary>
        OrganizationResponse RunPipeline(OrganizationRequest request, Func<OrganizationRequest, OrganizationResponse> inner)
        {
            // Runs before the request, including requests with no steps. Only QueryExpression
            // queries are rewritten; a FetchExpression passes unchanged. For a query on
            // chat_agent, conditions on chat_agentid are the ones converted.
            if (request.Parameters.Contains("Query") && request.Parameters["Query"] is QueryExpression expression)
            {
                ReadIdTextAsIds(expression.EntityName + "id", expression.Criteria);
            }
            // Create and Update carry an Entity target, while Delete, Associate and Disassociate
            // carry an EntityReference. RetrieveMultiple has no target, so its table comes from
            // the query.
            var target = request.Parameters.Contains("Target") ? request.Parameters["Target"] : null;
            var reference = target is Entity entity ? entity.ToEntityReference() : target as EntityReference;
            string table = reference?.LogicalName ?? QueryEntityName(request);
            // A step matches when its message equals the request name and its table is null or the
            // resolved table. An Update of chat_agent picks only the chat_agent Update step, while
            // an Associate on any table picks the Associate step.
            var steps = _steps.Where(s => s.Message == request.RequestName && (s.Entity == null || s.Entity == table)).ToList();
            // With no matching step there are no snapshots and nothing to undo.
            if (steps.Count == 0)
            {
                return Describe(inner(request));
            }

            // Read before the core operation, so Update and Delete steps see the record as it was;
            // for a Create it is null. Snapshot reads through Service, so the read itself passes
            // RunPipeline, where no Retrieve step matches and Describe fills in names.
            Entity preImage = Snapshot(reference);
            var response = Describe(inner(request));
            // The new id comes back in response["id"]. It is written onto the request's target and
            // into the table's id column, so steps find the id in Target and the post-image can be
            // read; for chat_agent that column is chat_agentid.
            if (request is CreateRequest create)
            {
                create.Target.Id = (Guid)response["id"];
                create.Target[table + "id"] = create.Target.Id;
                reference = create.Target.ToEntityReference();
            }
            // Read only when some matching step asks for a post-image. After a Delete the record
            // is gone, so the post-image is null.
            Entity postImage = steps.Any(s => s.PostImages.Length > 0) ? Snapshot(reference) : null;

            foreach (var step in steps)
            {
                // Each step gets a fresh context, so parameters one step changes are not seen by
                // the next. The exception is RetrieveMultiple: its collection is copied back at
                // the end of each step and handed to the next through response.Results.
                var pluginContext = PluginContext(request.RequestName);
                pluginContext.PrimaryEntityName = table;
                // Guid.Empty when the request names no record, as for RetrieveMultiple.
                pluginContext.PrimaryEntityId = reference?.Id ?? Guid.Empty;
                pluginContext.InputParameters.AddRange(request.Parameters);
                pluginContext.OutputParameters.AddRange(response.Results);
                if (response is RetrieveMultipleResponse retrieved)
                {
                    // Plug-ins read and replace a RetrieveMultiple result under
                    // BusinessEntityCollection, while the response holds it as EntityCollection.
                    pluginContext.OutputParameters["BusinessEntityCollection"] = retrieved.EntityCollection;
                }
                // Every listed name gets the same snapshot object, so a change one step makes to
                // an image is seen by later steps.
                foreach (var name in step.PreImages) { pluginContext.PreEntityImages[name] = preImage; }
                foreach (var name in step.PostImages) { pluginContext.PostEntityImages[name] = postImage; }

                try
                {
                    Context.ExecutePluginWith(pluginContext, step.Plugin);
                }
                catch
                {
                    // Only the core operation is reversed, and the original exception is then
                    // rethrown unchanged. Whatever earlier steps wrote through the service stays.
                    // A RetrieveMultiple has nothing to undo, so the switch in Undo falls through.
                    Undo(request, reference, preImage, inner);
                    throw;
                }

                if (response is RetrieveMultipleResponse)
                {
                    // Whatever collection the step left becomes what the caller receives.
                    response.Results["EntityCollection"] = pluginContext.OutputParameters["BusinessEntityCollection"];
                }
            }
            return response;
        }

        /// <summary>Reverses a core operation through the inner pipeline, so that no step runs for it.</summary>
        static void Undo(OrganizationRequest request, EntityReference reference, Entity before, Func<OrganizationRequest, OrganizationResponse> inner)
        {
            // Each case sends the opposite request. A Create is undone by deleting the record
            // named by the reference built from the returned id.
            switch (request)
            {
                case CreateRequest _:
                    inner(new DeleteRequest { Target = reference });
                    break;
                case UpdateRequest update:
                    // Only the columns the update wrote are restored: each takes its pre-image
                    // value, or null where the pre-image lacked it. An update that set name and
                    // color, on a record whose pre-image held only name, restores name and clears
                    // color.
                    var earlier = new Entity(reference.LogicalName, reference.Id);
                    foreach (var name in update.Target.Attributes.Keys) { earlier[name] = before.Contains(name) ? before[name] : null; }
                    inner(new UpdateRequest { Target = earlier });
                    break;
                case DeleteRequest _:
                    // Recreates the deleted record from the pre-image, with its id and all its
                    // columns.
                    inner(new CreateRequest { Target = before });
                    break;
                case AssociateRequest link:
                    // Associate and Disassociate undo each other with the same target,
                    // relationship and related records.
                    inner(new DisassociateRequest { Target = link.Target, Relationship = link.Relationship, RelatedEntities = link.RelatedEntities });
                    break;
                case DisassociateRequest unlink:
                    inner(new AssociateRequest { Target = unlink.Target, Relationship = unlink.Relationship, RelatedEntities = unlink.RelatedEntities });
                    break;
            }
        }

        /// <summary>
        /// CRM returns a lookup to a user with the user's name, and a date-time with its display
        /// text in FormattedValues.
        /// </summary>
        OrganizationResponse Describe(OrganizationResponse response)
        {
            // Only Retrieve and RetrieveMultiple responses carry records; other responses pass
            // through untouched. Records are changed in place: the Name goes onto the very
            // EntityReference the record holds, and a lookup to a user who is not in the store
            // keeps its Name.
            var records = response is RetrieveMultipleResponse many ? many.EntityCollection.Entities.ToList()
                : response is RetrieveResponse one ? new List<Entity> { one.Entity } : new List<Entity>();
            foreach (var record in records)
            {
                foreach (var attribute in record.Attributes)
                {
                    if (attribute.Value is EntityReference user && user.LogicalName == "systemuser" && Context.ContainsEntity("systemuser", user.Id))
                    {
                        user.Name = Context.GetEntityById("systemuser", user.Id).GetAttributeValue<string>("fullname");
                    }
                    else if (attribute.Value is DateTime time)
                    {
                        // Uses the invariant culture's short date and short time pattern, so the
                        // text does not depend on the machine's culture.
                        record.FormattedValues[attribute.Key] = time.ToString("g", CultureInfo.InvariantCulture);
                    }
                }
            }
            return response;
        }

        /// <summary>A post-operation context of this organization and its calling user.</summary>
        public XrmFakedPluginExecutionContext PluginContext(string messageName)
        {
            // Built fresh on each call. Stage 40 is post-operation and mode 0 is synchronous.
            var pluginContext = Context.GetDefaultPluginContext();
            pluginContext.MessageName = messageName;
            pluginContext.Stage = 40;
            pluginContext.Mode = 0;
            pluginContext.OrganizationId = OrganizationId;
            pluginContext.OrganizationName = OrganizationName;
            return pluginContext;
        }

        /// <summary>
        /// CRM reads the text values of a condition on a table's id column as ids; the in-memory
        /// store compares them as they come.
        /// </summary>
        static void ReadIdTextAsIds(string idColumn, FilterExpression filter)
        {
            // Only conditions on the queried table's own id column are rewritten, at any depth of
            // nested filters. Text that does not parse as a Guid stays as it is. Values are
            // replaced in the query object, so the caller's query is changed too.
            foreach (var condition in filter.Conditions.Where(c => c.AttributeName == idColumn))
            {
                for (int i = 0; i < condition.Values.Count; i++)
                {
                    if (condition.Values[i] is string text && Guid.TryParse(text, out var id)) { condition.Values[i] = id; }
                }
            }
            foreach (var child in filter.Filters) { ReadIdTextAsIds(idColumn, child); }
        }

        Entity Snapshot(EntityReference reference)
        {
            // Null when there is no reference or the record is not in the store; otherwise every
            // column is read.
            return reference != null && Context.ContainsEntity(reference.LogicalName, reference.Id)
                ? Service.Retrieve(reference.LogicalName, reference.Id, new ColumnSet(true))
                : null;
        }

        static string QueryEntityName(OrganizationRequest request)
        {
            switch (request.Parameters.Contains("Query") ? request.Parameters["Query"] : null)
            {
                case QueryExpression query: return query.EntityName;
                // Takes the name of the fetch element's entity child. A fetch without one gives
                // null, which matches only steps with a null table. Malformed FetchXML throws from
                // XElement.Parse before the request runs.
                case FetchExpression fetch: return XElement.Parse(fetch.Query).Element("entity")?.Attribute("name")?.Value;
                default: return null;
            }
        }
    }

    /// <summary>Keeps the plug-ins' trace lines, as CRM's plug-in trace log does.</summary>
    public class TraceLog : IXrmFakedTracingService
    {
        readonly StringBuilder _trace = new StringBuilder();

        public void Trace(string format, params object[] args)
        {
            // Arguments are formatted only when some are given, so a message with literal braces
            // and no arguments is kept as it is instead of failing in string.Format.
            _trace.AppendLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Returns every line traced so far. Nothing clears the log, so it gathers all requests
        /// over the host's life.
        /// </summary>
        public string DumpTrace() => _trace.ToString();
    }
}
