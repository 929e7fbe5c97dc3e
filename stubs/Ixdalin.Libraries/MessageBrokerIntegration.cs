// Stand-in for the maker's broker-integration library (Ixdalin.MessageBroker.Integration) and for
// the two members of MassTransit.Autofac that the service calls. It registers MassTransit 7 with the
// RabbitMQ transport into the Autofac container through MassTransit's own service-collection
// registration.
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.MessageBroker.Integration.Configuration;
using Ixdalin.MessageBroker.Integration.Options;
using MassTransit;
using MassTransit.AutofacIntegration;
using MassTransit.ExtensionsDependencyInjectionIntegration;
using MassTransit.RabbitMqTransport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixdalin.MessageBroker.Integration
{
    public static class ContainerBuilderExtensions
    {
        public static void AddMessageBroker(this ContainerBuilder builder, IMessageBrokerConfiguration configuration, bool isDevelopment)
        {
            if (configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            var services = new ServiceCollection();
            services.AddMassTransit(x =>
            {
                configuration.ConfigureContainer(new ContainerBuilderConfigurator(x));
                x.UsingRabbitMq((context, cfg) =>
                {
                    var settings = context.GetRequiredService<MessageBrokerSettings>();
                    cfg.Host(settings.Host, settings.Port, settings.VirtualHost, h =>
                    {
                        h.Username(settings.Username);
                        h.Password(settings.Password);
                    });
                    configuration.ConfigureEndpoints(context.GetRequiredService<ILifetimeScope>(), cfg);
                });
            });
            builder.Populate(services);
        }

        private class ContainerBuilderConfigurator : IContainerBuilderConfigurator
        {
            private readonly IServiceCollectionBusConfigurator _configurator;

            public ContainerBuilderConfigurator(IServiceCollectionBusConfigurator configurator)
            {
                _configurator = configurator;
            }

            public void AddConsumer<T>() where T : class, IConsumer => _configurator.AddConsumer<T>();

            public void AddRequestClient<T>() where T : class => _configurator.AddRequestClient<T>();
        }
    }
}

namespace Ixdalin.MessageBroker.Integration.Configuration
{
    public interface IMessageBrokerConfiguration
    {
        void ConfigureContainer(IContainerBuilderConfigurator config);

        void ConfigureEndpoints(IComponentContext context, IRabbitMqBusFactoryConfigurator config);
    }
}

namespace Ixdalin.MessageBroker.Integration.Options
{
    public class MessageBrokerSettings
    {
        public string Host { get; set; } = "localhost";

        public ushort Port { get; set; } = 5672;

        public string VirtualHost { get; set; } = "/";

        public string Username { get; set; } = "guest";

        public string Password { get; set; } = "guest";
    }
}

namespace Ixdalin.MessageBroker.Integration.Services
{
    /// <summary>
    /// Starts the bus with the host and stops it with the host.
    /// </summary>
    public class MessageBrokerService : IHostedService
    {
        private readonly IBusControl _busControl;

        public MessageBrokerService(IBusControl busControl)
        {
            _busControl = busControl ?? throw new ArgumentNullException(nameof(busControl));
        }

        public Task StartAsync(CancellationToken cancellationToken) => _busControl.StartAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken) => _busControl.StopAsync(cancellationToken);
    }
}

namespace MassTransit.AutofacIntegration
{
    public interface IContainerBuilderConfigurator
    {
        void AddConsumer<T>() where T : class, IConsumer;

        void AddRequestClient<T>() where T : class;
    }

    public static class ReceiveEndpointConfiguratorExtensions
    {
        public static void ConfigureConsumer<T>(this IReceiveEndpointConfigurator configurator, IComponentContext context)
            where T : class, IConsumer
        {
            configurator.ConfigureConsumer<T>(context.Resolve<IBusRegistrationContext>());
        }
    }
}
