/*
 * Answers a version command by publishing a version fact that describes this service, built from
 * fixed identity strings plus the version data of the assembly that contains this code. Publish
 * sends the fact to every subscriber of IVersionFact rather than replying to the sender only.
 */
using Ixdalin.MessageBroker.Contracts.Commands.Versions;
using Ixdalin.MessageBroker.Contracts.Facts.Versions;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    internal class VersionConsumer : IConsumer<ISendVersionCommand>
    {
        private readonly ILogger<VersionConsumer> _logger;

        public VersionConsumer(ILogger<VersionConsumer> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<ISendVersionCommand> context)
        {
            // An empty command is dropped without logging or publishing anything.
            if (context?.Message == null)
            {
                return;
            }
            
            _logger.LogDebug("Received version request");
            await context.Publish(HandleMessage(context.Message));
        }

        private IVersionFact HandleMessage(ISendVersionCommand command)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version.ToString();

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

            return new VersionFact
            {
                Id = "AccessManagementSystemOssSo",
                Name = "Access Management System OSS-SO Service",
                Description = "Provides services related to OSS-SO for Access Management System.",
                IsApi = false,
                Version = version,
                ProductVersion = fileVersionInfo.ProductVersion
            };
        }

        #region *** Response Model ***

        private class VersionFact : IVersionFact
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public bool IsApi { get; set; }
            public string Version { get; set; }
            public string ProductVersion { get; set; }
        }
        #endregion
    }
}
