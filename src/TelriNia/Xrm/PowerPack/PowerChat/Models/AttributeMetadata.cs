/*
 * Describes one entity attribute by its logical name, its display name and the SDK's
 * AttributeTypeCode, using plain settable properties.
 */
using Microsoft.Xrm.Sdk.Metadata;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    public class AttributeMetadata
    {
        public AttributeMetadata()
        {

        }

        public string LogicalName { get; set; }

        public string DisplayName { get; set; }

        public Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode AttributeType { get; set; }

    }
}
