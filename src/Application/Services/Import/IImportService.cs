/*
 * Declares the step that applies an already-parsed configuration and reports the outcome as an
 * ImportResult.
 */
using Ixdalin.OSSSO.Models.Import;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Application.Services.Import
{
    public interface IImportService
    {
        Task<ImportResult> ImportAsync(ImportParsedConfiguration parsedConfiguration, CancellationToken cancellationToken);
    }
}
