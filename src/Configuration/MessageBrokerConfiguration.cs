/*
 * Wires this service's consumers into MassTransit over RabbitMQ in two steps: ConfigureContainer
 * registers the consumers and two request clients in the Autofac builder, and ConfigureEndpoints
 * later resolves those same consumers from the built container and attaches them to one receive
 * endpoint. The two consumer lists must be kept in step, since ConfigureConsumer can only resolve
 * a consumer type that was registered first.
 */
using Autofac;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Cards;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses;
using Ixdalin.MessageBroker.Integration.Configuration;
using Ixdalin.OSSSO.Consumers;
using MassTransit;
using MassTransit.AutofacIntegration;
using MassTransit.RabbitMqTransport;

namespace Ixdalin.OSSSO.Configuration
{
    internal class MessageBrokerConfiguration : IMessageBrokerConfiguration
    {
        public void ConfigureContainer(IContainerBuilderConfigurator config)
        {
            // Request clients let code in this service send license and card requests and await
            // the typed response.
            config.AddRequestClient<ILicenseRequest>();
            config.AddRequestClient<IOssSoCardsRequest>();

            config.AddConsumer<VersionConsumer>();
            
            config.AddConsumer<AuthorizationRequestConsumer>();
            config.AddConsumer<CredentialHolderAuthorizationRequestConsumer>();

            config.AddConsumer<UpdaterRequestConsumer>();
            config.AddConsumer<DoorRequestConsumer>();
            config.AddConsumer<DoorGroupRequestConsumer>();
            config.AddConsumer<ScheduleRequestConsumer>();
            config.AddConsumer<SiteRequestConsumer>();
            config.AddConsumer<ImportRequestConsumer>();
            config.AddConsumer<LicenseRequestConsumer>();
        }

        public void ConfigureEndpoints(IComponentContext context, IRabbitMqBusFactoryConfigurator config)
        {
            // Limits how many unacknowledged messages RabbitMQ delivers at a time; all consumers
            // below share one endpoint, so every request type draws on this same limit.
            config.PrefetchCount = 20;
            config.ReceiveEndpoint(ec =>
            {
				ec.ConfigureConsumer<VersionConsumer>(context);

                ec.ConfigureConsumer<AuthorizationRequestConsumer>(context);
                ec.ConfigureConsumer<CredentialHolderAuthorizationRequestConsumer>(context);

                ec.ConfigureConsumer<UpdaterRequestConsumer>(context);
                ec.ConfigureConsumer<DoorRequestConsumer>(context);
                ec.ConfigureConsumer<DoorGroupRequestConsumer>(context);
                ec.ConfigureConsumer<ScheduleRequestConsumer>(context);
                ec.ConfigureConsumer<SiteRequestConsumer>(context);
                ec.ConfigureConsumer<ImportRequestConsumer>(context);
                ec.ConfigureConsumer<LicenseRequestConsumer>(context);
            });
        }
    }
}
