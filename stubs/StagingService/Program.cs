// Starts the staging service stand-in: SOAP 1.2 with WS-Addressing 1.0 (what the plug-ins'
// CustomBinding over HTTPS sends) at https://localhost:<Port>/StagingService.svc, on a
// self-signed certificate for localhost that the clients trust through SSL_CERT_DIR.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SoapCore;
using TelriNia.Xrm.PowerPack.PowerChat.Services;

namespace PowerChat.Stubs.StagingService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = Start(args, out _);
            app.WaitForShutdown();
        }

        /// <summary>
        /// Starts the service on the port named by the setting Port (default 7443) and returns it
        /// with the service instance.
        /// </summary>
        public static WebApplication Start(string[] args, out StagingService service)
        {
            var builder = WebApplication.CreateBuilder(args);
            int port = int.Parse(builder.Configuration["Port"] ?? "7443");
            var certificate = LoadOrCreateCertificate(CertificateFolder());
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
            service = new StagingService();
            builder.Services.AddSingleton(service);
            builder.Services.AddSoapCore();

            var app = builder.Build();
            ((IApplicationBuilder)app).UseSoapEndpoint<StagingService>("/StagingService.svc",
                new SoapEncoderOptions { MessageVersion = MessageVersion.Soap12WSAddressing10 }, SoapSerializer.DataContractSerializer);
            app.Start();
            Console.WriteLine($"staging service at https://localhost:{port}/StagingService.svc");
            return app;
        }

        /// <summary>The first folder of SSL_CERT_DIR: the clients trust the certificates in it.</summary>
        static string CertificateFolder()
        {
            var folder = (Environment.GetEnvironmentVariable("SSL_CERT_DIR") ?? "").Split(':')[0];
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new InvalidOperationException("Set SSL_CERT_DIR=<folder>:/etc/ssl/certs; the certificate is kept in <folder>.");
            }
            return folder;
        }

        /// <summary>Reuses the certificate found in the folder, else makes one for localhost.</summary>
        static X509Certificate2 LoadOrCreateCertificate(string folder)
        {
            string certificateFile = Path.Combine(folder, "powerchat-staging-localhost.pem");
            string keyFile = Path.Combine(folder, "powerchat-staging-localhost.key");
            if (!File.Exists(certificateFile) || !File.Exists(keyFile))
            {
                Directory.CreateDirectory(folder);
                using (var key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("localhost");
                    names.AddIpAddress(IPAddress.Loopback);
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    {
                        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
                        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
                    }
                }
            }
            return X509Certificate2.CreateFromPemFile(certificateFile, keyFile);
        }
    }
}
