using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    /// <summary>
    /// A plain data shape for one page of a visitor's earlier chats and the total found.
    /// </summary>
    public class ChatHistoryResponse
    {
        public ChatHistoryResponse() { }
        public List<Activity> Activities { get; set; }

        public int Count { get; set; }

        public int TotalCount { get; set; }

        public bool TotalCountExceeded { get; set; }
    }
}
