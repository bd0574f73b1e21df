/*
 * Carries an agent's two identifiers (Id and UserId), name, contact details and picture, which can
 * be given as ImageUrl or as Image64.
 */
using System;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerChat.Models
{
    public class Agent
    {
        public Agent() { }
        public Guid Id { get; set; }

        public Guid UserId { get; set; }

        public string Name { get; set; }

        public string PrimaryEmail { get; set; }

        public string MainPhone { get; set; }

        public string ImageUrl { get; set; }

        public string Image64 { get; set; }
    }
}
