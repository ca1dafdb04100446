// Stands in for the SyleRio web service's host: builds the minimal API over the store, for the program and for tests.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleRioServer
{
    /// <summary>
    /// A running server: the web application, its store and the address it listens on.
    /// </summary>
    public class ServerHost
    {
        public WebApplication App;
        public Store Store;
        public string Url;

        /// <summary>
        /// Paths (matched at their end) whose next request is answered only after the given time,
        /// as a slow web service answers; the delay is used up by that request.
        /// </summary>
        public readonly ConcurrentDictionary<string, TimeSpan> SlowNextAnswer = new ConcurrentDictionary<string, TimeSpan>();

        /// <summary>
        /// Starts the server with command-line arguments (--urls http://127.0.0.1:port) and the
        /// seed file beside the program.
        /// </summary>
        public static ServerHost Start(string[] args)
        {
            return Start(args, null, null);
        }

        /// <summary>
        /// Starts the server in-process on url (a port of 0 picks a free one; Url then holds the
        /// bound address), with the given seed file or the one beside the program.
        /// </summary>
        public static ServerHost Start(string url, string seedPath = null)
        {
            return Start(new string[0], url, seedPath);
        }

        private static ServerHost Start(string[] args, string url, string seedPath)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (url != null)
            {
                builder.WebHost.UseUrls(url);
            }

            Store store = Store.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);

            WebApplication app = builder.Build();
            ServerHost host = new ServerHost { App = app, Store = store };
            app.Use(async (ctx, next) =>
            {
                string path = host.SlowNextAnswer.Keys.FirstOrDefault(p => ctx.Request.Path.Value.EndsWith(p, StringComparison.Ordinal));
                if (path != null && host.SlowNextAnswer.TryRemove(path, out TimeSpan delay))
                {
                    await Task.Delay(delay);
                }
                await next();
            });
            app.Use(Json.BufferBody);
            Auth.Map(app);
            MapAll(app);
            app.Start();

            IServerAddressesFeature addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            host.Url = addresses?.Addresses.FirstOrDefault() ?? url;
            return host;
        }

        /// <summary>
        /// Calls every static Map method of the classes in the namespace SyleRioServer.Endpoints,
        /// so endpoint files can be added without touching this one.
        /// </summary>
        private static void MapAll(WebApplication app)
        {
            foreach (Type type in typeof(ServerHost).Assembly.GetTypes()
                .Where(t => t.Namespace == "SyleRioServer.Endpoints")
                .OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                MethodInfo map = type.GetMethod("Map", BindingFlags.Public | BindingFlags.Static);
                if (map == null)
                {
                    continue;
                }
                ParameterInfo[] parameters = map.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(typeof(WebApplication)))
                {
                    map.Invoke(null, new object[] { app });
                }
            }
        }

        /// <summary>
        /// Stops the server and frees its port.
        /// </summary>
        public void Stop()
        {
            App.StopAsync().GetAwaiter().GetResult();
            App.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
