/*
 * Declares the step that turns raw XML bytes into a ParseResult, asynchronously and with
 * cancellation.
 */
using Ixdalin.OSSSO.Models.Import;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Application.Services.Import
{
    public interface IConfigurationXmlParser
    {
        Task<ParseResult> ParseAsync(byte[] rawXmlContent, CancellationToken cancellationToken);
    }
}
