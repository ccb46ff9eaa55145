/*
 * Mutable settings for validation evidence: target endpoint, app identity, batch and queue limits,
 * retention, retry and flush timing, opt-out deletion and an optional HttpClient factory.
 */
using System.Net.Http;

namespace BrinoRex.Core.ValidationEvidence;

public sealed class ValidationEvidenceOptions
{
    public Uri? Endpoint { get; set; }
    /// <summary>
    /// CreateEnvelope requires this and AppVersion to pass its token rules, which both defaults do.
    /// </summary>
    public string AppId { get; set; } = "unknown-app";
    public string AppVersion { get; set; } = "0.0.0";
    /// <summary>
    /// CreateEnvelope throws InvalidOperationException outside 1 to 100, or when MaxQueueEntries is
    /// below this.
    /// </summary>
    public int BatchSize { get; set; } = 25;
    public int MaxQueueEntries { get; set; } = 500;
    public TimeSpan Retention { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromHours(6);
    public TimeSpan BackgroundFlushInterval { get; set; } = TimeSpan.FromSeconds(30);
    public bool DeleteQueuedEvidenceOnOptOut { get; set; } = true;
    public bool UploadImmediately { get; set; } = true;
    public Func<HttpClient>? HttpClientFactory { get; set; }
}
