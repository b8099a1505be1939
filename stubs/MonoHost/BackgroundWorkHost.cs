// Stand-in for IIS's hosting of background work: fastcgi-mono-server4 starts the application without the host object
// that Mono's HostingEnvironment.QueueBackgroundWorkItem needs (it throws InvalidOperationException then); Mono's own
// bare application host is put in that place, so that background work items run as under IIS.
using System;
using System.Reflection;
using System.Web.Hosting;

namespace Stubs.MonoHost
{
    public static class BackgroundWorkHost
    {
        /// <summary>Call once at start, in the hosted application.</summary>
        public static void Register()
        {
            var host = typeof(HostingEnvironment).GetField("Host", BindingFlags.NonPublic | BindingFlags.Static);
            if (host != null && host.GetValue(null) == null)
            {
                host.SetValue(null, Activator.CreateInstance(host.FieldType, true));
            }
        }
    }
}
