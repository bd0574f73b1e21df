using System;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    /// <summary>
    /// A plain data shape for a chat topic; the id is null until the topic is saved.
    /// </summary>
    public class Topic
    {
        public Topic() { }
        public Guid? Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }
    }
}
