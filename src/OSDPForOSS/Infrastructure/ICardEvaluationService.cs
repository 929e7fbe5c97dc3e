using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;

namespace Ixdalin.OSSSO.OSDPForOSS.Infrastructure
{
    public interface ICardEvaluationService
    {
        /// <summary>
        /// Null when nothing is to be written onto the card.
        /// </summary>
        Task<OssCardSpecification> GetCardSpecificationAsync(string codeData);
    }
}
