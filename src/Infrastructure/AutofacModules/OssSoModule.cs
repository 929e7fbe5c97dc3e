/*
 * Registers the domain services, application services, import parsing, card and license providers,
 * updater connection parts and repositories. Every lifetime not stated is Autofac's default, a new
 * instance for each resolution. The updater connection repository and factory are single shared
 * instances. The repositories live once per lifetime scope.
 */
using Autofac;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.OSSSO.Application.DomainEventHandlers;
using Ixdalin.OSSSO.Application.Queries;
using Ixdalin.OSSSO.Application.Services.Authorizations;
using Ixdalin.OSSSO.Application.Services.CredentialHolderAuthorizations;
using Ixdalin.OSSSO.Application.Services.Doors;
using Ixdalin.OSSSO.Application.Services.DoorGroups;
using Ixdalin.OSSSO.Application.Services.Schedules;
using Ixdalin.OSSSO.Application.Services.Sites;
using Ixdalin.OSSSO.Application.Services.Updaters;
using Ixdalin.OSSSO.Application.Services.UpdaterConnections;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Services.Cards;
using Ixdalin.OSSSO.Domain.Services.Licenses;
using Ixdalin.OSSSO.Infrastructure.Repositories;
using Ixdalin.OSSSO.Infrastructure.Services;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.OSSSO.Infrastructure.AutofacModules
{
    [ExcludeFromCodeCoverage]
    internal class OssSoModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Domain event handlers
            builder.RegisterType<AceCultureProvider>().As<ICultureProvider>();
            // Types registered without As are resolvable only by their concrete class.
            builder.RegisterType<DatabaseSeeder>();
            builder.RegisterType<UpdaterDomainEventHandler>();
            builder.RegisterType<SiteDomainEventHandler>();
            builder.RegisterType<Base64CursorTransform>().As<ICursorTransform>();

            // Services
            builder.RegisterType<AuthorizationsService>().As<IAuthorizationsService>();
            builder.RegisterType<CredentialHolderAuthorizationsService>().As<ICredentialHoldersAuthorizationsService>();
            builder.RegisterType<DoorsService>().As<IDoorsService>();
            builder.RegisterType<DoorGroupsService>().As<IDoorGroupsService>();
            builder.RegisterType<SchedulesService>().As<ISchedulesService>();
            builder.RegisterType<SitesService>().As<ISitesService>();


            // The full namespace is written here because the import types are not covered by the
            // using directives.
            builder.RegisterType<Application.Services.Import.ImportService>().As<Application.Services.Import.IImportService>();
            builder.RegisterType<Application.Services.Import.ConfigurationResultParser>().As<Application.Services.Import.IConfigurationXmlParser>();
            builder.RegisterType<CardsService>().As<ICardsService>();
            builder.RegisterType<CardsProvider>().As<ICardsProvider>();
            builder.RegisterType<UpdateReaderConnection>();
            builder.RegisterType<UpdaterService>().As<IUpdaterService>();
            builder.RegisterType<UpdaterConnectionService>().As<IUpdaterConnectionService>();
            // SingleInstance keeps one repository and one factory for the whole container, so any
            // state they hold is shared by all callers and lasts as long as the container.
            builder.RegisterType<UpdaterConnectionRepository>().As<IUpdaterConnectionRepository>().SingleInstance();
            builder.RegisterType<UpdaterConnectionFactory>().As<IUpdaterConnectionFactory>().SingleInstance();
            builder.RegisterType<LicenseService>().As<ILicenseService>();
            builder.RegisterType<LicenseProvider>().As<ILicenseProvider>();

            // Repositories
            builder.RegisterType<CardEvaluationService>().As<OSDPForOSS.Infrastructure.ICardEvaluationService>();
            // InstancePerLifetimeScope gives every service resolved in the same scope the same
            // repository instance, while a new scope gets a new one.
            builder.RegisterType<AuthorizationRepository>().As<IAuthorizationRepository>().InstancePerLifetimeScope();
            builder.RegisterType<CredentialHolderAuthorizationRepository>().As<ICredentialHolderAuthorizationsRepository>().InstancePerLifetimeScope();
            builder.RegisterType<UpdaterRepository>().As<IUpdaterRepository>().InstancePerLifetimeScope();
            builder.RegisterType<DoorRepository>().As<IDoorRepository>().InstancePerLifetimeScope();
            builder.RegisterType<DoorGroupRepository>().As<IDoorGroupRepository>().InstancePerLifetimeScope();
            builder.RegisterType<ScheduleRepository>().As<IScheduleRepository>().InstancePerLifetimeScope();
            builder.RegisterType<SiteRepository>().As<ISiteRepository>().InstancePerLifetimeScope();
        }
    }
}
