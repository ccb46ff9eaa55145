// Replacement for the validation evidence ingestion service, which is not part of this code:
// a loopback HTTP listener that accepts batch POSTs, answers a ValidationEvidenceBatchAck computed
// from each batch and keeps what it accepted (GET on the same address lists it).
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Stubs;

public sealed class ValidationEvidenceIngestionService : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte> _idempotencyKeys = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<ValidationEvidenceEnvelope> _accepted = new();
    private readonly Task _serving;

    public ValidationEvidenceIngestionService(int port)
    {
        BatchEndpoint = new Uri($"http://127.0.0.1:{port}/v1/validation-evidence/batch");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _serving = ServeAsync();
    }

    public Uri BatchEndpoint { get; }

    public IReadOnlyList<ValidationEvidenceEnvelope> Accepted => [.. _accepted];

    /// <summary>
    /// Accepted: new idempotency keys; duplicates: keys seen before; rejected: envelopes missing a required field.
    /// </summary>
    public ValidationEvidenceBatchAck Ingest(ValidationEvidenceBatchRequest batch)
    {
        var accepted = new List<string>();
        var duplicates = new List<string>();
        var rejected = new List<ValidationEvidenceRejectedItem>();
        foreach (var envelope in batch.Evidence ?? [])
        {
            var missing = new (string Name, string? Value)[]
            {
                ("evidenceId", envelope.EvidenceId), ("idempotencyKey", envelope.IdempotencyKey), ("appId", envelope.AppId),
                ("appVersion", envelope.AppVersion), ("anonymousInstallId", envelope.AnonymousInstallId), ("domain", envelope.Domain),
                ("capability", envelope.Capability), ("protocol", envelope.Protocol),
            }.FirstOrDefault(field => string.IsNullOrWhiteSpace(field.Value)).Name;
            if (missing is not null)
            {
                rejected.Add(new ValidationEvidenceRejectedItem(envelope.EvidenceId ?? "", $"{missing} is required"));
            }
            else if (!_idempotencyKeys.TryAdd(envelope.IdempotencyKey, 0))
            {
                duplicates.Add(envelope.EvidenceId);
            }
            else
            {
                _accepted.Enqueue(envelope);
                accepted.Add(envelope.EvidenceId);
            }
        }

        return new ValidationEvidenceBatchAck(accepted, duplicates, rejected);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            try
            {
                context.Response.ContentType = "application/json";
                object answer;
                if (context.Request.HttpMethod == "POST" && context.Request.Url?.AbsolutePath == BatchEndpoint.AbsolutePath)
                {
                    var batch = await JsonSerializer.DeserializeAsync<ValidationEvidenceBatchRequest>(context.Request.InputStream, JsonOptions);
                    answer = Ingest(batch ?? new ValidationEvidenceBatchRequest([]));
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    answer = Accepted;
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = new { error = "not found" };
                }

                await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, JsonOptions);
            }
            catch (JsonException ex)
            {
                context.Response.StatusCode = 400;
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { error = ex.Message }, JsonOptions);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
            _listener.Close();
        }

        await _serving;
    }
}
