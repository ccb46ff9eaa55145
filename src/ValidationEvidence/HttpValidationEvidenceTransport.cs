/*
 * Sends one batch of evidence envelopes per call and turns each expected outcome into a
 * ValidationEvidenceUploadResult rather than an exception. The endpoint comes from the endpoint
 * provider when one was given, and otherwise from Options.Endpoint. The authorization provider may
 * add an Authorization header. The client is the one from the options' factory, or else a single
 * static HttpClient shared by all instances. A non-success status becomes a failure carrying any
 * Retry-After delay, and a success must carry a readable acknowledgement.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// POSTs a batch as JSON to the evidence ingestion endpoint and reads its acknowledgement.
/// </summary>
public sealed class HttpValidationEvidenceTransport : IValidationEvidenceTransport
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared by all instances and never disposed; used whenever Options.HttpClientFactory is null
    /// or returns null.
    /// </summary>
    private static readonly HttpClient SharedClient = new();

    private readonly ValidationEvidenceOptions _options;
    private readonly IValidationEvidenceAuthorizationProvider _authorizationProvider;
    private readonly IValidationEvidenceEndpointProvider? _endpointProvider;

    /// <summary>
    /// The endpoint provider, when given, names the batch endpoint; otherwise Options.Endpoint does.
    /// </summary>
    public HttpValidationEvidenceTransport(
        ValidationEvidenceOptions options,
        IValidationEvidenceAuthorizationProvider? authorizationProvider = null,
        IValidationEvidenceEndpointProvider? endpointProvider = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // When no provider is given, a NullValidationEvidenceAuthorizationProvider is asked
        // instead.
        _authorizationProvider = authorizationProvider ?? new NullValidationEvidenceAuthorizationProvider();
        _endpointProvider = endpointProvider;
    }

    public async Task<ValidationEvidenceUploadResult> UploadAsync(
        IReadOnlyList<ValidationEvidenceEnvelope> evidence,
        CancellationToken cancellationToken = default)
    {
        var endpoint = _endpointProvider is null
            ? _options.Endpoint
            : await _endpointProvider.GetBatchEndpointAsync(cancellationToken).ConfigureAwait(false);
        if (endpoint is null)
        {
            // A missing endpoint gives a failed result rather than an exception, and no request is
            // built.
            return ValidationEvidenceUploadResult.Failed("No validation evidence endpoint is configured.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new ValidationEvidenceBatchRequest(evidence), options: JsonOptions),
        };
        // The header is set only when the provider returns an authorization.
        if (await _authorizationProvider.GetAuthorizationAsync(cancellationToken).ConfigureAwait(false) is { } authorization)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(authorization.Scheme, authorization.Parameter);
        }

        // A client from HttpClientFactory belongs to whoever made it, so it is not disposed here.
        var client = _options.HttpClientFactory?.Invoke() ?? SharedClient;
        try
        {
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Retry-After may hold a delay or a date; a date becomes its distance from now,
                // which is negative once the date has passed.
                var retryAfter = response.Headers.RetryAfter;
                return ValidationEvidenceUploadResult.Failed(
                    $"Validation evidence upload failed with HTTP {(int)response.StatusCode} {response.ReasonPhrase}.",
                    retryAfter?.Delta ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null));
            }

            var ack = await response.Content.ReadFromJsonAsync<ValidationEvidenceBatchAck>(JsonOptions, cancellationToken).ConfigureAwait(false);
            return ack is null
                ? ValidationEvidenceUploadResult.Failed("The validation evidence endpoint sent no acknowledgement.")
                : ValidationEvidenceUploadResult.Succeeded(ack);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Network, JSON and timeout failures become failed results. A TaskCanceledException
            // counts as a timeout only when the caller's token was not cancelled, so cancellation
            // by the caller still propagates.
            return ValidationEvidenceUploadResult.Failed(ex.Message);
        }
    }
}
