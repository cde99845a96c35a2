/*
 * Sets SignalR connection timeouts and maps its hubs when the OWIN app starts, logging any
 * failure.
 */
using Microsoft.AspNet.SignalR;
using Owin;
using System;
using TLibs;
using TWebApi;

namespace PayrollServer
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            try
            {
				TService.log("Startup"); 

				int? keepalive = null;
				GlobalHost
				.Configuration
				.DisconnectTimeout = TimeSpan.FromSeconds(10);
				GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(3);
				
				Microsoft.AspNet.SignalR.Configuration.IConfigurationManager cfg = GlobalHost.Configuration;

				// keepalive is always null here, so this replaces the 3-second value set above and
				// turns keep-alive off.
				cfg
				.KeepAlive = keepalive == null ? (TimeSpan?)null : TimeSpan.FromSeconds((int)keepalive);

				app.MapSignalR();
			}
			catch (Exception e)
            {
				// Errors are logged and swallowed, so a failure before MapSignalR leaves the hubs
				// unmapped.
				TService.log(TLibs.TApp.DebugInfo(e));
			}
        }
    }
}
