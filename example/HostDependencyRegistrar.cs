/*
 * Registers the host's services in the Autofac container with their lifetimes, then one settings
 * object per ISettings class. Startup runs registrars in ascending Order, and for a single resolve
 * Autofac returns the last registration of a service. A registrar with a higher Order than this
 * one's 0 therefore overrides these. Settings are made per lifetime scope by loading them through
 * the setting service for the current store's id, so they depend on which store the request's host
 * selects.
 */
using Autofac;
using Autofac.Builder;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Core.Plugins;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.UI;

namespace Example
{
    /// <summary>The host's own services; plug-in registrars come after it and may replace them.</summary>
    public class HostDependencyRegistrar : IDependencyRegistrar
    {
        public void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {
            builder.RegisterType<WebHelper>().As<IWebHelper>().InstancePerLifetimeScope();
            builder.RegisterType<StoreService>().As<IStoreService>().SingleInstance();
            builder.RegisterType<StoreContext>().As<IStoreContext>().InstancePerLifetimeScope();
            builder.RegisterType<WorkContext>().As<IWorkContext>().SingleInstance();
            builder.RegisterType<MemoryCacheManager>().As<ICacheManager>().InstancePerLifetimeScope();
            // This is a second, separate cache: one singleton serves both the static and the named
            // service, while the ICacheManager above is new in each lifetime scope.
            builder.RegisterType<MemoryCacheManager>().As<IStaticCacheManager>().Named<ICacheManager>("nop_cache_static").SingleInstance();
            builder.RegisterType<SettingService>().As<ISettingService>().SingleInstance();
            builder.RegisterType<LocalizationService>().As<ILocalizationService>().SingleInstance();
            builder.RegisterType<PermissionService>().As<IPermissionService>().InstancePerLifetimeScope();
            builder.RegisterType<Logger>().As<ILogger>().SingleInstance();
            builder.RegisterType<EventPublisher>().As<IEventPublisher>().SingleInstance();
            builder.RegisterType<PluginFinder>().As<IPluginFinder>().SingleInstance();
            // Each entity type gets one in-memory repository for the life of the process, so
            // stored pictures last until restart.
            builder.RegisterGeneric(typeof(MemoryRepository<>)).As(typeof(IRepository<>)).SingleInstance();
            builder.RegisterType<MemoryDataContext>().As<IDbContext>().As<IDataProvider>().SingleInstance();
            builder.RegisterType<PictureService>().As<IPictureService>().InstancePerLifetimeScope();
            builder.RegisterType<PageHeadBuilder>().As<IPageHeadBuilder>().InstancePerLifetimeScope();
            // Settings classes are loaded for the current store, as nopCommerce does.
            foreach (var type in typeFinder.FindClassesOfType<ISettings>())
                builder.RegisterComponent(RegistrationBuilder.ForDelegate(type, (c, p) => c.Resolve<ISettingService>().LoadSetting(type, c.Resolve<IStoreContext>().CurrentStore.Id))
                    .InstancePerLifetimeScope().CreateRegistration());
        }

        public int Order => 0;
    }
}
