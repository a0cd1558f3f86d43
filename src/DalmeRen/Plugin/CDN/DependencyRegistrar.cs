/*
 * Registers the plugin's own services with the Autofac container, but only when exactly one plugin
 * finder type exists and that finder reports the plugin as installed. It picks one of two picture
 * services depending on whether an Azure Blob Storage connection string is configured. It also
 * adds its page head builder and gives the controller the named static cache.
 */
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.Builder;
using System;
using System.Linq;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Core.Plugins;
using System.Web;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Services.Media;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Nop.Services.Logging;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Data;
using DalmeRen.Plugin.CDN.Services;
using Nop.Web.Framework.UI;
using DalmeRen.Plugin.CDN.Controllers;

namespace DalmeRen.Plugin.CDN
{
    public class DependencyRegistrar: IDependencyRegistrar
    {
        /// <summary>
        /// Register services and interfaces
        /// </summary>
        /// <param name="builder">Container builder</param>
        /// <param name="typeFinder">Type finder</param>
        /// <param name="config">Config</param>
        public virtual void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {

            var pluginFinder = typeFinder.FindClassesOfType<IPluginFinder>();
            // With zero or several finder types the choice would be ambiguous, so registration is
            // skipped entirely.
            if (pluginFinder.Count() != 1)
                return;
            // The finder is built with Activator rather than resolved because the container is
            // still being built here; this needs a public parameterless constructor.
            var mypluginobj = Activator.CreateInstance(pluginFinder.First()) as IPluginFinder;
            var descriptor = mypluginobj.GetPluginDescriptorBySystemName("DalmeRen.Plugin.CDN", LoadPluginsMode.InstalledOnly);
            // When the plugin is absent or not installed, none of the registrations below are
            // made.
            if (descriptor == null || !descriptor.Installed)
            {
                return;
            }
            //use Azure as a stogate?
            if (!string.IsNullOrEmpty(config.AzureBlobStorageConnectionString))
            {
                builder.RegisterType<CDNAzurePictureService>().As<IPictureService>().InstancePerLifetimeScope();
            }
            else
            {
                builder.RegisterType<CDNPictureService>().As<IPictureService>().InstancePerLifetimeScope();
            }

            builder.RegisterType<CDNPageHeadBuilder>().As<IPageHeadBuilder>().InstancePerLifetimeScope();

            // The controller's ICacheManager parameter is resolved from the service registered
            // under the name nop_cache_static instead of the default registration.
            builder.RegisterType<NopCDNController>().WithParameter(ResolvedParameter.ForNamed<ICacheManager>("nop_cache_static"));
        }

        /// <summary>
        /// Order of this dependency registrar implementation
        /// </summary>
        public int Order => 100;
    }
}
