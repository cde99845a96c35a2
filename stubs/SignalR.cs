// Stand-in for Owin, Microsoft.Owin.Host.SystemWeb and Microsoft.AspNet.SignalR (not served here):
// the members this project calls, plus a small long-polling transport inside the System.Web app.
// OwinHttpModule calls the Startup class named by the appSetting owin:appStartup once; after
// MapSignalR a client uses, under /signalr:
//   POST connect?hub=NAME             -> {"ConnectionId":"..."}   (the hub's OnConnected runs)
//   POST send?connectionId=ID  body {"M":"ExecCmd","A":["query"]}  (calls a hub method)
//   GET  poll?connectionId=ID         -> [{"M":"broadcast","A":[1001,"..."]}, ...]  (waits up to 5 s)
//   POST abort?connectionId=ID        (the hub's OnDisconnected(true) runs)
// A connection that sends nothing for DisconnectTimeout is dropped (OnDisconnected(false)).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            app.Properties["signalr.path"] = "/signalr";
            HubHost.Map("/signalr");
            return app;
        }
    }
}

namespace Microsoft.Owin.Extensions
{
    public class AppBuilder : global::Owin.IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}

namespace Microsoft.AspNet.SignalR.Configuration
{
    public interface IConfigurationManager
    {
        TimeSpan DisconnectTimeout { get; set; }
        TimeSpan? KeepAlive { get; set; }
    }

    public class DefaultConfigurationManager : IConfigurationManager
    {
        TimeSpan disconnectTimeout = TimeSpan.FromSeconds(30);
        TimeSpan? keepAlive = TimeSpan.FromSeconds(10);

        /// <summary>Setting it sets KeepAlive to a third of it.</summary>
        public TimeSpan DisconnectTimeout
        {
            get => disconnectTimeout;
            // This stub accepts any DisconnectTimeout, unlike SignalR, which throws
            // ArgumentOutOfRangeException for one under six seconds.
            set { disconnectTimeout = value; keepAlive = TimeSpan.FromTicks(value.Ticks / 3); }
        }

        /// <summary>Null turns keep-alive off; otherwise it must be no more than a third of DisconnectTimeout.</summary>
        public TimeSpan? KeepAlive
        {
            get => keepAlive;
            // This stub accepts any non-null KeepAlive up to a third of DisconnectTimeout, unlike
            // SignalR, which also throws for one under two seconds.
            set => keepAlive = value > TimeSpan.FromTicks(disconnectTimeout.Ticks / 3) ? throw new ArgumentOutOfRangeException(nameof(value), "KeepAlive must be no more than a third of DisconnectTimeout.") : value;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        /// <summary>
        /// GlobalHost here offers only Configuration, unlike SignalR's, which also exposes
        /// DependencyResolver, ConnectionManager and HubPipeline.
        /// </summary>
        public static Configuration.IConfigurationManager Configuration { get; } = new Configuration.DefaultConfigurationManager();
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId) { ConnectionId = connectionId; }
        /// <summary>
        /// This context carries only ConnectionId, unlike SignalR's HubCallerContext, which also
        /// gives Request, User, Headers and QueryString.
        /// </summary>
        public string ConnectionId { get; }
    }

    public interface IHubCallerConnectionContext<T>
    {
        /// <summary>
        /// Only Caller is offered here, unlike SignalR, whose caller connection context also has
        /// All, Others, Group and Client.
        /// </summary>
        T Caller { get; }
    }

    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }
        public virtual Task OnConnected() => Task.CompletedTask;
        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;
        /// <summary>
        /// Dispose does nothing in this stub, unlike SignalR's Hub, which forwards to an
        /// overridable Dispose(bool) that derived hubs use to release resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Microsoft.AspNet.SignalR.Hosting
{
    /// <summary>A message a hub sent to a client: client method M with arguments A.</summary>
    public class HubMessage
    {
        public string M;
        public object[] A;
    }

    /// <summary>Keeps the connections and runs the mapped hubs for the transport.</summary>
    public static class HubHost
    {
        class Connection : IHubCallerConnectionContext<object>
        {
            public Type HubType;
            public DateTime LastSeen = DateTime.UtcNow;
            public readonly BlockingCollection<HubMessage> Messages = new BlockingCollection<HubMessage>();
            public object Caller => new ClientProxy(this);
        }

        class ClientProxy : DynamicObject
        {
            readonly Connection connection;
            public ClientProxy(Connection connection) { this.connection = connection; }
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                connection.Messages.Add(new HubMessage { M = binder.Name, A = args });
                result = Task.CompletedTask;
                return true;
            }
        }

        static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();
        static Dictionary<string, Type> hubs;
        static Timer sweeper;

        public static string Path { get; private set; }

        public static void Map(string path)
        {
            hubs = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract)
                .ToDictionary(t => t.Name, t => t, StringComparer.OrdinalIgnoreCase);
            Path = path;
            if (sweeper == null)
                sweeper = new Timer(_ => DropSilent(), null, 1000, 1000);
        }

        public static string Connect(string hubName)
        {
            if (hubs == null || !hubs.TryGetValue(hubName ?? "", out Type type))
                throw new ArgumentException("Unknown hub: " + hubName);
            string id = Guid.NewGuid().ToString();
            Connection c = Connections[id] = new Connection { HubType = type };
            Run(id, c, h => h.OnConnected());
            return id;
        }

        public static void Send(string connectionId, string method, object[] args)
        {
            Connection c = Find(connectionId);
            Run(connectionId, c, h =>
            {
                MethodInfo m = c.HubType.GetMethods().FirstOrDefault(x => x.DeclaringType != typeof(Hub) && string.Equals(x.Name, method, StringComparison.OrdinalIgnoreCase) && x.GetParameters().Length == (args?.Length ?? 0))
                    ?? throw new ArgumentException("Unknown hub method: " + method);
                object[] values = m.GetParameters().Select((p, i) => args[i] is JToken t ? t.ToObject(p.ParameterType) : Convert.ChangeType(args[i], p.ParameterType)).ToArray();
                return m.Invoke(h, values) as Task ?? Task.CompletedTask;
            });
        }

        /// <summary>Takes the messages sent to the connection, waiting up to <paramref name="wait"/> for the first.</summary>
        public static List<HubMessage> Poll(string connectionId, TimeSpan wait)
        {
            Connection c = Find(connectionId);
            List<HubMessage> list = new List<HubMessage>();
            if (c.Messages.TryTake(out HubMessage first, wait))
                list.Add(first);
            while (c.Messages.TryTake(out HubMessage next))
                list.Add(next);
            c.LastSeen = DateTime.UtcNow;
            return list;
        }

        public static void Disconnect(string connectionId, bool stopCalled)
        {
            if (Connections.TryRemove(connectionId, out Connection c))
                Run(connectionId, c, h => h.OnDisconnected(stopCalled));
        }

        static void DropSilent()
        {
            foreach (KeyValuePair<string, Connection> c in Connections)
                if (DateTime.UtcNow - c.Value.LastSeen > GlobalHost.Configuration.DisconnectTimeout)
                    Disconnect(c.Key, false);
        }

        static Connection Find(string connectionId)
        {
            if (connectionId == null || !Connections.TryGetValue(connectionId, out Connection c))
                throw new ArgumentException("Unknown connection: " + connectionId);
            c.LastSeen = DateTime.UtcNow;
            return c;
        }

        static void Run(string id, Connection c, Func<Hub, Task> call)
        {
            Hub hub = (Hub)Activator.CreateInstance(c.HubType);
            hub.Context = new HubCallerContext(id);
            hub.Clients = c;
            try
            {
                call(hub).Wait();
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>Calls the OWIN Startup class once and serves the SignalR transport (registered in Web.config).</summary>
    public class OwinHttpModule : IHttpModule
    {
        static readonly object Gate = new object();
        static bool started;

        public void Init(HttpApplication context)
        {
            lock (Gate)
            {
                if (!started)
                {
                    started = true;
                    string name = System.Configuration.ConfigurationManager.AppSettings["owin:appStartup"];
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
                    object startup = Activator.CreateInstance(type);
                    type.GetMethod("Configuration").Invoke(startup, new object[] { new Microsoft.Owin.Extensions.AppBuilder() });
                }
            }
            context.BeginRequest += (s, e) => Serve(((HttpApplication)s).Context);
        }

        static void Serve(HttpContext context)
        {
            string path = HubHost.Path;
            string url = context.Request.Path;
            if (path == null || !url.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                return;
            HttpResponse response = context.Response;
            response.ContentType = "application/json";
            try
            {
                string id = context.Request.QueryString["connectionId"];
                switch (url.Substring(path.Length + 1).ToLowerInvariant())
                {
                    case "connect":
                        response.Write(JsonConvert.SerializeObject(new { ConnectionId = HubHost.Connect(context.Request.QueryString["hub"]) }));
                        break;
                    case "send":
                        HubMessage call = JsonConvert.DeserializeObject<HubMessage>(new StreamReader(context.Request.InputStream).ReadToEnd());
                        HubHost.Send(id, call.M, call.A);
                        response.Write("{}");
                        break;
                    case "poll":
                        response.Write(JsonConvert.SerializeObject(HubHost.Poll(id, TimeSpan.FromSeconds(5))));
                        break;
                    case "abort":
                        HubHost.Disconnect(id, true);
                        response.Write("{}");
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 400;
                response.Write(JsonConvert.SerializeObject(new { Error = e.Message }));
            }
            context.ApplicationInstance.CompleteRequest();
        }

        public void Dispose() { }
    }
}
