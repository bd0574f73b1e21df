// Stands in for CRM's RetrieveMetadataChanges message, which the open edition of FakeXrmEasy
// does not answer: filters the in-memory entity metadata by the query's entity and attribute
// conditions and returns only the properties the query asks for.
using System;
using System.Collections;
using System.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;

namespace PowerChat.Stubs.Crm
{
    public class RetrieveMetadataChangesExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) => request is RetrieveMetadataChangesRequest;

        public Type GetResponsibleRequestType() => typeof(RetrieveMetadataChangesRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            // The request's ClientVersionStamp is never read, so every call returns all matching
            // metadata, unlike CRM, which returns only what changed since that stamp.
            var query = ((RetrieveMetadataChangesRequest)request).Query;
            var found = new EntityMetadataCollection();
            foreach (var entity in ctx.CreateMetadataQuery().Where(e => Matches(e, query.Criteria)))
            {
                var copy = Copy(entity, query.Properties);
                if (query.AttributeQuery != null)
                {
                    var attributes = (entity.Attributes ?? new AttributeMetadata[0])
                        .Where(a => Matches(a, query.AttributeQuery.Criteria))
                        .Select(a => Copy(a, query.AttributeQuery.Properties)).ToArray();
                    typeof(EntityMetadata).GetProperty(nameof(EntityMetadata.Attributes)).SetValue(copy, attributes);
                }
                found.Add(copy);
            }

            var response = new RetrieveMetadataChangesResponse();
            response.Results["EntityMetadata"] = found;
            response.Results["ServerVersionStamp"] = DateTime.UtcNow.Ticks.ToString();
            return response;
        }

        static bool Matches(object metadata, MetadataFilterExpression filter)
        {
            if (filter == null || filter.Conditions.Count == 0) { return true; }
            var results = filter.Conditions.Select(c => Matches(metadata.GetType().GetProperty(c.PropertyName)?.GetValue(metadata), c));
            return filter.FilterOperator == Microsoft.Xrm.Sdk.Query.LogicalOperator.Or ? results.Any(r => r) : results.All(r => r);
        }

        static bool Matches(object value, MetadataConditionExpression condition)
        {
            switch (condition.ConditionOperator)
            {
                case MetadataConditionOperator.Equals: return Equals(value, condition.Value);
                case MetadataConditionOperator.NotEquals: return !Equals(value, condition.Value);
                case MetadataConditionOperator.In: return ((IEnumerable)condition.Value).Cast<object>().Any(v => Equals(value, v));
                case MetadataConditionOperator.NotIn: return !((IEnumerable)condition.Value).Cast<object>().Any(v => Equals(value, v));
                // Operators other than these four throw here, while CRM's metadata queries also
                // accept GreaterThan and LessThan.
                default: throw new NotSupportedException("Metadata condition operator " + condition.ConditionOperator);
            }
        }

        /// <summary>A new metadata object holding only the asked properties.</summary>
        static T Copy<T>(T source, MetadataPropertiesExpression properties) where T : class
        {
            var copy = (T)Activator.CreateInstance(source.GetType(), true);
            foreach (var property in source.GetType().GetProperties().Where(p => p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0))
            {
                if (properties == null || properties.AllProperties || properties.PropertyNames.Contains(property.Name))
                {
                    if (property.Name != nameof(EntityMetadata.Attributes)) { property.SetValue(copy, property.GetValue(source)); }
                }
            }
            return copy;
        }
    }
}
