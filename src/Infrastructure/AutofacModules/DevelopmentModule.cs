/*
 * Container module whose Load adds no registrations.
 */
using Autofac;
using Ixdalin.Ace.Hosting.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.OSSSO.Infrastructure.AutofacModules
{
    [ExcludeFromCodeCoverage]
    internal class DevelopmentModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
        }
    }
}
