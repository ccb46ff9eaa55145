/*
 * Declares an advisory log contract with request-based Append and Query, each returning its own
 * result type, and a Clear call.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public interface IDiagnosticsAdvisoryLogService
{
    DiagnosticsAdvisoryAppendResult Append(DiagnosticsAdvisoryAppendRequest request);

    DiagnosticsAdvisoryQueryResult Query(DiagnosticsAdvisoryQueryRequest request);

    void Clear();
}
