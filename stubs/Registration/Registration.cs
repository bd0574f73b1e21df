// Stand-in for the vendor's registration (licence) library TelriNia.Xrm.PowerPack.Registration,
// which is not ours and cannot be had. It always refuses: no key, setting or switch passes it.
using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Where a product keeps its licence: the settings table, its name and value columns, and
    /// the name of the licence row.
    /// </summary>
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }
        public string NameField { get; set; }
        public string ValueField { get; set; }
        public string NameFieldValue { get; set; }
    }

    public class NoCurrentRegistrationException : Exception
    {
        public NoCurrentRegistrationException(string message) : base(message) { }
    }

    public static class LicenseKeyStatus
    {
        /// <summary>
        /// Always throws: this stand-in holds no registration for any product.
        /// </summary>
        public static void ConfirmRegistration(ConfigEntityInfo configEntityInfo, string product, IServiceProvider serviceProvider)
        {
            throw new NoCurrentRegistrationException("No current registration was found for product " + product + ".");
        }
    }
}
