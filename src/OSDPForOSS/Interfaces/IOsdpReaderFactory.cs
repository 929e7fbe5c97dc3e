/*
 * Builds one reader link from a ReaderConnectionContext's connection values.
 */
using Ixdalin.OSSSO.OSDPForOSS.Entities;

namespace Ixdalin.OSSSO.OSDPForOSS.Interfaces
{
    public interface IOsdpReaderFactory
    {
        IOsdpReader Create(ReaderConnectionContext context);
    }
}
