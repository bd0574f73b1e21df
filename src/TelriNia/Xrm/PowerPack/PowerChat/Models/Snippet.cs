using System;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    /// <summary>
    /// A plain data shape for a canned chat message.
    /// </summary>
    public class Snippet
    {
        public Snippet() { }
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Message { get; set; }
    }
}
