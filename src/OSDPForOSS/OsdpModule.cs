using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;

namespace Ixdalin.OSSSO.OSDPForOSS
{
    public class OsdpModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<OsdpReaderFactory>().As<IOsdpReaderFactory>().SingleInstance();
        }
    }
}
