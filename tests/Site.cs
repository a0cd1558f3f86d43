/*
 * Starts the example host in memory on its own temporary copy of the example site, so each test
 * can write App_Data, thumbs and settings without touching the others. A Site can be started
 * installed, given extra config layered over appsettings.json, and restarted on the same folder.
 * It also resolves services in a fresh scope and sends GET and form POST requests. Tests run one
 * at a time because they share process-wide state such as MemoryCache.Default and
 * BundleTable.Bundles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The example host, started on its own copy of the example's site.</summary>
    public sealed class Site : IDisposable
    {
        public string Root { get; }
        public TestServer Server { get; }
        public HttpClient Client { get; }

        public Site(bool installed = false, Dictionary<string, string> config = null, string root = null)
        {
            // Given a root, the host restarts on an existing folder; otherwise a fresh copy is
            // made.
            Root = root ?? CopySite();
            if (installed)
            {
                Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
                // Written before the host starts so it comes up with the plug-in installed; this
                // replaces any existing list.
                File.WriteAllText(Path.Combine(Root, "App_Data", "InstalledPlugins.txt"), "DalmeRen.Plugin.CDN\n");
            }
            // The in-memory collection is added after the JSON file, so its keys override those in
            // appsettings.json.
            Server = new TestServer(new WebHostBuilder()
                .UseContentRoot(Root)
                .UseSetting(WebHostDefaults.ApplicationKey, "Tests")
                .ConfigureAppConfiguration(c => c.AddJsonFile(Path.Combine(Root, "appsettings.json")).AddInMemoryCollection(config ?? new Dictionary<string, string>()))
                .UseStartup<Example.Startup>());
            Client = Server.CreateClient();
        }

        /// <summary>The plug-in installed, with its settings saved through the Configure page.</summary>
        public static Site Configured(Dictionary<string, string> config, params string[] form)
        {
            var site = new Site(installed: true, config: config);
            // form holds name/value pairs in order.
            site.Post("/Admin/CDN/Configure", form);
            return site;
        }

        public static Site Configured(params string[] form) => Configured(null, form);

        private static string CopySite()
        {
            var source = Path.Combine(AppContext.BaseDirectory, "site");
            // A new GUID-named folder per site keeps the copies apart.
            var root = Path.Combine(Path.GetTempPath(), "cdn-site-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Strips the source folder and its separator, so a file at
                // site/wwwroot/images/sample.jpg lands at wwwroot/images/sample.jpg under the new
                // root.
                var target = Path.Combine(root, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        /// <summary>The same site started again, as after the restart nopCommerce asks for.</summary>
        public Site Restart()
        {
            Dispose();
            // Only the root is passed on, so the new host reads the install list as left on disk
            // and gets no in-memory config.
            return new Site(root: Root);
        }

        /// <summary>A request scope's services, outside a request unless one is given.</summary>
        public IServiceProvider Scope(string url = null)
        {
            var services = Server.Host.Services.CreateScope().ServiceProvider;
            // Without a URL the accessor is still set, to null, so services from this scope see no
            // request.
            var context = url == null ? null : new DefaultHttpContext { RequestServices = services };
            if (context != null)
            {
                var uri = new Uri(url);
                context.Request.Scheme = uri.Scheme;
                // Authority keeps any port.
                context.Request.Host = new HostString(uri.Authority);
            }
            services.GetService<IHttpContextAccessor>().HttpContext = context;
            return services;
        }

        /// <summary>
        /// Each call opens a new scope, so scoped services are not shared between two Get calls.
        /// </summary>
        public T Get<T>(string url = null) => Scope(url).GetService<T>();

        /// <summary>
        /// Blocks on the request; a non-success status throws, and Result wraps that exception.
        /// </summary>
        public string GetString(string url) => Client.GetStringAsync(url).Result;

        public HttpResponseMessage Post(string url, params string[] form)
        {
            var values = new List<KeyValuePair<string, string>>();
            // Reads form two at a time; an odd count throws IndexOutOfRangeException on the last
            // name.
            for (var i = 0; i < form.Length; i += 2)
                values.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            // The response is returned without checking its status.
            return Client.PostAsync(url, new FormUrlEncodedContent(values)).Result;
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
        }
    }
}
