using System;
using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.OSDPForOSS
{
    public class OsdpReaderFactory : IOsdpReaderFactory
    {
        private readonly ILifetimeScope _lifetimeScope;
        private readonly ILoggerFactory _loggerFactory;

        public OsdpReaderFactory(ILifetimeScope lifetimeScope, ILoggerFactory loggerFactory)
        {
            _lifetimeScope = lifetimeScope ?? throw new ArgumentNullException(nameof(lifetimeScope));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public IOsdpReader Create(ReaderConnectionContext context) => new OsdpReader(context, _lifetimeScope, _loggerFactory);
    }
}
