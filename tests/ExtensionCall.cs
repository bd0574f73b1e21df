using System;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using PowerChat.Example;
using TelriNia.Xrm.Common;

namespace PowerChat.Tests
{
    /// <summary>
    /// Calls an extension command's private handler with the arguments Execute passes, behind
    /// the licence check, which refuses here and stays so.
    /// </summary>
    public static class ExtensionCall
    {
        /// <summary>The extension's JSON answer after the handler ran; error is what the handler threw.</summary>
        public static JsonElement Run(CrmHost host, POExtension extension, string handler, string command, string parameters, out Exception error)
        {
            var provider = host.Context.PluginContextProperties.GetServiceProvider(host.PluginContext("RetrieveMultiple"));
            var method = extension.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            var arguments = new object[] { command + parameters, command, provider, host.Service, provider.GetService(typeof(ITracingService)) };
            error = null;
            try
            {
                method.Invoke(extension, arguments[..method.GetParameters().Length]);
            }
            catch (TargetInvocationException e)
            {
                error = e.InnerException;
            }
            return JsonDocument.Parse(extension.ToJSONString()).RootElement;
        }
    }
}
