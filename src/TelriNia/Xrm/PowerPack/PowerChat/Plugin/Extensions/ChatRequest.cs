using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerChat.Plugin.Extensions
{
    /// <summary>
    /// The JSON a chat page sends after a ChatExtension command prefix; each command reads only
    /// the members it needs, and absent ones stay null.
    /// </summary>
    public class ChatRequest
    {
        public ChatRequest() { }

        public Guid? ActivityId { get; set; }

        public Guid? AnnotationId { get; set; }

        public Guid? BoxId { get; set; }

        public Guid? ContactId { get; set; }

        public Guid? LeadId { get; set; }

        public Guid? UserId { get; set; }

        public string WebId { get; set; }

        public string Topics { get; set; }

        public string LogicalName { get; set; }

        public List<ChatRequestAttribute> Attributes { get; set; }

        public string ActualStartUtcIso { get; set; }

        public string ActualEndUtcIso { get; set; }

        public string Description { get; set; }

        public string VisitorInfo { get; set; }

        public string JsonData { get; set; }

        public int? RatingCode { get; set; }
    }

    /// <summary>
    /// One column of the record a chat log creates: its logical name and text value.
    /// </summary>
    public class ChatRequestAttribute
    {
        public ChatRequestAttribute() { }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
