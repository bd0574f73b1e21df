using System;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    /// <summary>
    /// A plain data shape for the record a chat log created: its id, title, case number,
    /// description and customer.
    /// </summary>
    public class OutputField
    {
        public OutputField() { }
        public Guid recordGuid { get; set; }

        public string Title { get; set; }

        public string CaseNumber { get; set; }

        public string Description { get; set; }

        public EntityReference Customer { get; set; }
    }
}
