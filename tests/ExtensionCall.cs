using System;
using System.Reflection;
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
        public static (string Json, Exception Error) Run(CrmHost host, POExtension extension, string handler, string command, string parameters)
        {
            var provider = host.Context.PluginContextProperties.GetServiceProvider(host.PluginContext("RetrieveMultiple"));
            var method = extension.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            var arguments = new object[] { command + parameters, command, provider, host.Service, provider.GetService(typeof(ITracingService)) };
            try
            {
                method.Invoke(extension, arguments[..method.GetParameters().Length]);
                return (extension.ToJSONString(), null);
            }
            catch (TargetInvocationException e)
            {
                return (extension.ToJSONString(), e.InnerException);
            }
        }
    }
}
