/*
 * Holds one activity record as settable properties; the created and modified times are kept as
 * ready-made text, not as date values.
 */
using System;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    public class Activity
    {
        public Activity() { }
        public Guid Id { get; set; }

        public string Subject { get; set; }

        public string Description { get; set; }

        public string CreatedOnText { get; set; }

        public string CreatedBy { get; set; }

        public string ModifiedOnText { get; set; }

        public string ModifiedBy { get; set; }

    }
}
