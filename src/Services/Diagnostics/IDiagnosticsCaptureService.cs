/*
 * Declares a contract that captures diagnostics asynchronously, returns a history list of
 * captures, and exports a single capture as a JSON string.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsCaptureService
{
    Task<DiagnosticsCapture> CaptureAsync();

    IReadOnlyList<DiagnosticsCapture> GetHistory();

    Task<string> ExportAsJsonAsync(DiagnosticsCapture capture);
}
