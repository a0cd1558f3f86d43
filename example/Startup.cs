/*
 * Configures the host in a fixed order. ConfigureServices loads the plug-in list first, because
 * that also loads the plug-in assemblies the type finder later scans for registrars, start-up
 * tasks and route providers. It adds each plug-in assembly, installed or not, as an MVC part and
 * runs every dependency registrar into one Autofac container. It then sets the engine and runs
 * each start-up task once, by ascending Order. Configure maps the route providers ahead of the two
 * fallback routes, so their routes are tried first.
 */
using System;
using System.Linq;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Core.Plugins;
using Nop.Web.Framework.Mvc.Routing;

namespace Example
{
    /// <summary>
    /// Starts the host the way nopCommerce does: loads the plug-ins, builds the container from every
    /// dependency registrar in order, runs every start-up task once and maps every route provider.
    /// </summary>
    public class Startup
    {
        private readonly IConfiguration _configuration;
        private readonly IHostingEnvironment _environment;
        private readonly ITypeFinder _typeFinder = new AppDomainTypeFinder();

        public Startup(IConfiguration configuration, IHostingEnvironment environment)
        {
            _configuration = configuration;
            _environment = environment;
        }

        /// <summary>
        /// Creates each found class through its parameterless constructor, so every call makes new
        /// objects, and a class without such a constructor makes Activator throw.
        /// </summary>
        private T[] Instances<T>() => _typeFinder.FindClassesOfType<T>().Select(t => (T)Activator.CreateInstance(t)).ToArray();

        public IServiceProvider ConfigureServices(IServiceCollection services)
        {
            PluginManager.Initialize(_environment.ContentRootPath);
            var mvc = services.AddMvc().SetCompatibilityVersion(CompatibilityVersion.Version_2_1);
            foreach (var plugin in PluginManager.ReferencedPlugins)
                mvc.AddApplicationPart(plugin.PluginType.Assembly);
            mvc.AddControllersAsServices();
            services.AddHttpContextAccessor();

            var config = new NopConfig();
            _configuration.GetSection("Nop").Bind(config);
            services.AddSingleton(config);

            var builder = new ContainerBuilder();
            builder.Populate(services);
            foreach (var registrar in Instances<IDependencyRegistrar>().OrderBy(r => r.Order))
                registrar.Register(builder, _typeFinder, config);
            var serviceProvider = new AutofacServiceProvider(builder.Build());
            // The engine is set before the start-up tasks run, so code they run can resolve
            // services through it.
            EngineContext.Current = new NopEngine(serviceProvider);

            foreach (var task in Instances<IStartupTask>().OrderBy(t => t.Order))
                task.Execute();
            return serviceProvider;
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseStaticFiles();
            app.UseMvc(routes =>
            {
                // The highest Priority registers first, and routes are matched in the order they
                // were added.
                foreach (var provider in Instances<IRouteProvider>().OrderByDescending(p => p.Priority))
                    provider.RegisterRoutes(routes);
                routes.MapRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
                routes.MapRoute("default", "{controller=Home}/{action=Index}/{id?}");
            });
        }
    }
}
