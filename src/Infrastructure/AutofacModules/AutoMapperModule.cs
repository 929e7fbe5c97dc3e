/*
 * Registers one shared AutoMapper configuration built from OssSoProfile and one IMapper created
 * from it.
 */
using Autofac;
using AutoMapper;
using Ixdalin.OSSSO.Infrastructure.AutoMapper;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.OSSSO.Infrastructure.AutofacModules
{
    [ExcludeFromCodeCoverage]
    internal class AutoMapperModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // AutoActivate builds the configuration when the container is built, so a faulty
            // profile fails at startup.
            builder.Register(_ => new MapperConfiguration(cfg =>
            {
                cfg.AddProfile(new OssSoProfile());
            })).AsSelf().SingleInstance().AutoActivate();

            // The IMapper is a singleton, so every consumer shares one mapper from the single
            // configuration.
            builder.Register(c => c.Resolve<MapperConfiguration>().CreateMapper()).As<IMapper>().SingleInstance();
        }
    }
}
