namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// The lifecycle a host drives: start serving, stop, and where it serves.
/// </summary>
public interface IDiagnosticsEndpointService
{
    /// <summary>
    /// Binds the first free candidate port on 127.0.0.1 and begins serving.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();

    /// <summary>
    /// For example http://127.0.0.1:61001/; null while stopped.
    /// </summary>
    string? BaseUrl { get; }
}
