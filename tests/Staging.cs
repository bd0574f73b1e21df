using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Xrm.Sdk;
using PowerChat.Example;
using PowerChat.Stubs.StagingService;
using TelriNia.Xrm.PowerPack.PowerChat.Models;

namespace PowerChat.Tests
{
    /// <summary>
    /// The staging service stand-in, started once on a free localhost port, and hosts whose
    /// settings point at it.
    /// </summary>
    public static class Staging
    {
        public const string SecretWord = "test secret";
        static readonly Lazy<(StagingService Service, string Url)> _started = new Lazy<(StagingService, string)>(() =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            PowerChat.Stubs.StagingService.Program.Start(new[] { "--Port", port.ToString() }, out var service);
            return (service, $"https://localhost:{port}/");
        });

        public static StagingService Service => _started.Value.Service;
        public static string Url => _started.Value.Url;

        /// <summary>A host with CloudUrl and SecretWord set; registered at the service unless told not to.</summary>
        public static CrmHost NewHost(bool registered = true)
        {
            var host = new CrmHost();
            foreach (var (name, value) in new[] { ("CloudUrl", Url), ("SecretWord", SecretWord) })
            {
                host.Service.Create(new Entity("pochat_powerchatconfiguration") { ["pochat_name"] = name, ["pochat_value"] = value });
            }
            if (registered)
            {
                Service.SaveOrg(new OperationId { OrgId = host.OrganizationId, OrgName = host.OrganizationName }, SecretWord, null);
            }
            return host;
        }
    }
}
