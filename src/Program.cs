/*
 * Builds and runs the generic host for the service. Main may first open a console window, then
 * builds the host through CreateHostBuilder, applies the culture from ICultureProvider to the
 * whole process, and runs until shutdown. CreateHostBuilder picks the content root, layers
 * configuration sources and hands service registration, Autofac container setup and Serilog setup
 * to Startup. Startup binds OssSoOptions, registers Autofac modules, works out the database
 * connection string and EF Core provider, and registers the hosted services. Its logging splits
 * events into two pipelines by source context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.Ace.Hosting;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Hosting.Constants;
using Ixdalin.MessageBroker.Integration;
using Ixdalin.OSSSO.Configuration;
using Ixdalin.OSSSO.Infrastructure.AutofacModules;
using Ixdalin.OSSSO.OSDPForOSS;
using Ixdalin.OSSSO.Services;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using Serilog.Events;
using Serilog.Filters;

namespace Ixdalin.OSSSO
{
    [ExcludeFromCodeCoverage] // Not much to test in here.
    [UsedImplicitly]
    public static class Program
    {
        public static Task Main(string[] args)
        {
            // The flag must appear as an exact element of args, and ConfigureConsole calls into
            // kernel32, so the switch relies on Windows.
            if (args.Contains("--console"))
            {
                ConfigureConsole();
            }

            // Build runs Startup.ConfigureServices and ConfigureContainer, so the culture can only
            // be set afterwards, once ICultureProvider can be resolved from the container.
            var host = CreateHostBuilder(args).Build();

            // The culture is applied before RunAsync starts the hosted services, so threads they
            // create pick up the default thread culture.
            ConfigureCulture(host.Services.GetRequiredService<ICultureProvider>());

            return host.RunAsync();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var current = Directory.GetCurrentDirectory();

            // A Windows service's working directory is usually not the install folder, so the
            // folder of the running executable is used as content root instead.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                var pathToContentRoot = Process.GetCurrentProcess().MainModule.FileName;
                current = Path.GetDirectoryName(pathToContentRoot);
            }
            else
            {
                // Reading WindowHeight throws when no usable console is attached; the catch only
                // prints a message, and startup carries on.
                try
                {
                    // Do not remove, will otherwise throw error.
                    var _ = Console.WindowHeight;
                    Console.Title = "Ixdalin.OSSSO";
                }
                catch
                {
                    Console.WriteLine("Console title cannot be set");
                }
            }

            // Sources added later override earlier ones, so for the same key the command line
            // beats environment variables, which beat appsettings.User.json, the
            // environment-specific file and appsettings.json, in that order. The environment comes
            // from ASPNETCORE_ENVIRONMENT and falls back to Production.
            return Host.CreateDefaultBuilder(args)
                       .UseEnvironment(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? Microsoft.Extensions.Hosting.Environments.Production)

                       .UseServiceProviderFactory(new AutofacServiceProviderFactory())

                       .ConfigureAppConfiguration((hostingContext, config) =>

                                                      config
                                                         .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                                                         .AddJsonFile($"appsettings.{hostingContext.HostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: true)
                                                         .AddJsonFile("appsettings.User.json", optional: true, reloadOnChange: true)
                                                         .AddEnvironmentVariables()
                                                         .AddCommandLine(args))
                       .UseContentRoot(current)

                       .ConfigureContainer<ContainerBuilder>(Startup.ConfigureContainer)
                       .ConfigureServices(Startup.ConfigureServices)
                       .UseSerilog(Startup.ConfigureLogging);
        }

        /// <summary>
        /// Sets the current thread's culture and also the default for threads created later, so
        /// both existing and new threads format with the provider's culture.
        /// </summary>
        private static void ConfigureCulture(ICultureProvider cultureProvider)
        {
            if (cultureProvider is null)
            {
                throw new ArgumentNullException(nameof(cultureProvider));
            }

            var culture = cultureProvider.GetCulture();
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        /// <summary>
        /// AllocConsole returns false if the process already has a console; ConfigureConsole
        /// ignores the result.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        private static void ConfigureConsole() => AllocConsole();
    }

    [ExcludeFromCodeCoverage] // Not much to test in here.
    internal static class Startup
    {
        /// <summary>
        /// Formats each line with a millisecond timestamp and the level as three uppercase letters.
        /// </summary>
        private const string LogTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Logger name prefix that routes events to the per-connection pipeline; the Remove in
        /// ConfigureLogging expects the source context to be this name followed by one separator
        /// character.
        /// </summary>
        private const string UpdateReaderConnectionLoggerName = "UpdateReaderConnectionLog";

        /// <summary>
        /// ConfigureOptions runs first, so the OssSoOptions that ConfigureOssSo may register later
        /// comes after it, and the later registration is the one resolved.
        /// </summary>
        public static void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services)
        {
            ConfigureOptions(hostContext, services);
            ConfigureOssSo(services, hostContext);
        }

        /// <summary>
        /// OssSoOptions is read straight from configuration here, and the defaults are used when
        /// the section is missing. DevelopmentModule is added only when EnableLocalDevelopment is
        /// true.
        /// </summary>
        public static void ConfigureContainer(HostBuilderContext hostContext, ContainerBuilder builder)
        {
            builder.RegisterModule<MediatorModule>();
            builder.RegisterModule<OssSoModule>();
            builder.RegisterModule<AutoMapperModule>();
            builder.RegisterModule<OsdpModule>();

            var options = hostContext.Configuration.GetSection("OssSoOptions").Get<OssSoOptions>() ?? new OssSoOptions();
            if (options.EnableLocalDevelopment)
            {
                builder.RegisterModule<DevelopmentModule>();
            }

            builder.AddMessageBroker(new MessageBrokerConfiguration(), hostContext.HostingEnvironment.IsDevelopment());
        }

        public static void ConfigureLogging(HostBuilderContext hostContext, LoggerConfiguration config)
        {
            // The two sub-loggers use opposite filters on the same source, so each event goes to
            // exactly one of them. Settings read from configuration, such as minimum levels, apply
            // before either one.
            config.ReadFrom.Configuration(hostContext.Configuration)

                  .Enrich.FromLogContext()

                  // Configure specific Serilog sinks
                  .WriteTo.Logger(lc => lc
                                        .Filter.ByExcluding(Matching.FromSource(UpdateReaderConnectionLoggerName))
                                        .WriteTo.Console(
                                                         outputTemplate: LogTemplate)
                                        .WriteTo.File(
                                                      $"{PathConstants.LogPath}/{hostContext.HostingEnvironment.ApplicationName}-.log",
                                                      outputTemplate: LogTemplate,
                                                      fileSizeLimitBytes: 100000000L,
                                                      retainedFileCountLimit: 7,
                                                      rollingInterval: RollingInterval.Day,
                                                      rollOnFileSizeLimit: true))
                  .WriteTo.Logger(lc => lc
                                        .Filter.ByIncludingOnly(Matching.FromSource(UpdateReaderConnectionLoggerName))
                                        .WriteTo.Map("SourceContext", (sourceContext, wt) =>
                                                     {
                                                         // Map keeps separate sinks for each distinct
                                                         // SourceContext. For example
                                                         // "UpdateReaderConnectionLog.host_4001" loses 25 + 1
                                                         // characters to give "host_4001". The console shows
                                                         // "host:4001", while the file name keeps the
                                                         // underscore form, so each connection logs to its
                                                         // own file.
                                                         var sourceName = sourceContext.Remove(0, UpdateReaderConnectionLoggerName.Length + 1);
                                                         var addressPart = sourceName.Replace('_', ':');
                                                         // Verbose lets through every level that reaches this
                                                         // sink.
                                                         wt.Console(
                                                                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                                                                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} [" + addressPart + "] {Message:lj}{NewLine}{Exception}");
                                                         // Like the main log file, it rolls daily or at
                                                         // 100,000,000 bytes and keeps seven files.
                                                         wt.File(
                                                                 $"{PathConstants.LogPath}/OSS-SO/UpdateReader-{sourceName}-.log",
                                                                 outputTemplate: LogTemplate,
                                                                 fileSizeLimitBytes: 100000000L,
                                                                 retainedFileCountLimit: 7,
                                                                 rollingInterval: RollingInterval.Day,
                                                                 rollOnFileSizeLimit: true);
                                                     }));
        }

        private static void ConfigureOssSo(IServiceCollection services, HostBuilderContext hostContext)
        {
            var ossSoOptions = hostContext.Configuration.GetSection("OssSoOptions").Get<OssSoOptions>() ?? new OssSoOptions();

            // When OssSoOptions has no connection string, one is built from DatabaseOptions
            // through the Ace helper and written back into the options.
            if (string.IsNullOrEmpty(ossSoOptions.ConnectionString))
            {
                var dbOptions = hostContext.Configuration.GetSection("DatabaseOptions").Get<DatabaseOptions>();
                dbOptions.ConnectionString = Ixdalin.Ace.Hosting.Common.ConnectionStringHelper.TransformAceConnectionString(
                    dbOptions.ConnectionString,
                    trustDbCertificate: dbOptions.TrustDbCertificate,
                    initialCatalog: dbOptions.InitialCatalog);

                // Clear the environment variable used by the configuration builder (that ensures that appsettings.json is used correctly)
                Environment.SetEnvironmentVariable("DatabaseOptions:ConnectionString", null);

                // Both option objects are registered as singletons. ossSoOptions now carries the
                // transformed string and replaces the instance registered in ConfigureOptions when
                // OssSoOptions is resolved.
                services.AddSingleton(dbOptions);
                ossSoOptions.ConnectionString = dbOptions.ConnectionString;
                services.AddSingleton(ossSoOptions);
            }

            // The provider is chosen each time a context's options are built, from the resolved
            // OssSoOptions. The SQLite branch returns early, so the migrations assembly and retry
            // settings apply only to SQL Server.
            services.AddDbContext<Infrastructure.OssSoContext>(
                (ctx, options) =>
                {
                    var config = ctx.GetRequiredService<OssSoOptions>();
                    if (config.UseSqlite)
                    {
                        options.UseSqlite(config.ConnectionString);
                        return;
                    }

                    options.UseSqlServer(
                        config.ConnectionString,
                        sqlOptions =>
                        {
                            string migrationsAssembly = typeof(Infrastructure.OssSoContext).GetTypeInfo().Assembly.GetName().Name;
                            sqlOptions.MigrationsAssembly(migrationsAssembly);
                            // Transient SQL failures are retried up to 10 times with delays capped
                            // at 30 seconds; no error numbers are added beyond the provider's
                            // defaults.
                            sqlOptions.EnableRetryOnFailure(maxRetryCount: 10, maxRetryDelay: TimeSpan.FromSeconds(30), errorNumbersToAdd: null);
                        });
                },
                contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

            // IUnitOfWork resolves to the same scoped OssSoContext instance, so work done through
            // either shares one change tracker within a scope.
            services.AddScoped<Domain.Common.IUnitOfWork>(provider => provider.GetService<Infrastructure.OssSoContext>());

            // The host starts hosted services one after another in registration order. The message
            // broker starts first, and UpdaterControlService starts only after
            // DatabaseInitializationService's StartAsync has finished migrating.
            services.AddHostedService<Ixdalin.MessageBroker.Integration.Services.MessageBrokerService>();
            services.AddHostedService<DatabaseInitializationService>();
            services.AddHostedService<UpdaterControlService>();
        }

        private static void ConfigureOptions(HostBuilderContext hostContext, IServiceCollection services)
        {
            // Configure service and strongly-type options objects
            services.AddSingleton(x => hostContext.Configuration.GetSection("OssSoOptions").Get<OssSoOptions>() ?? new OssSoOptions());
            services.Configure<OssSoOptions>(hostContext.Configuration.GetSection("OssSoOptions"));
            // MessageBrokerSettings are registered in both forms, like OssSoOptions above, with
            // defaults when the section is missing.
            services.AddSingleton(_ => hostContext.Configuration.GetSection("MessageBrokerSettings").Get<Ixdalin.MessageBroker.Integration.Options.MessageBrokerSettings>() ?? new Ixdalin.MessageBroker.Integration.Options.MessageBrokerSettings());
            services.Configure<Ixdalin.MessageBroker.Integration.Options.MessageBrokerSettings>(hostContext.Configuration.GetSection("MessageBrokerSettings"));
        }
    }
}
