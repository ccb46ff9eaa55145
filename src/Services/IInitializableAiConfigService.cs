/*
 * Declares a contract for an AI configuration service that has an async initialization step.
 */
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public interface IInitializableAiConfigService
    {
        Task InitializeAsync();
    }
}
