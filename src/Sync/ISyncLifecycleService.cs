/*
 * Disposable sync lifecycle service exposing a single parameterless Initialize method.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncLifecycleService : IDisposable
{
    void Initialize();
}
