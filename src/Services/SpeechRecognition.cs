using System.Threading.Channels;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services;

/// <summary>
/// Result emitted by a speech recognition session.
/// </summary>
public sealed record SpeechRecognitionResult(
    string Text,
    bool IsFinal = false,
    IReadOnlyList<double>? Levels = null,
    double? Confidence = null);

/// <summary>
/// A live recognition session. Consumers enumerate <see cref="Results"/> and
/// call <see cref="StopAsync"/> to end speech intake. <see cref="Completion"/>
/// resolves with the final transcript when the session ends.
/// </summary>
public sealed class SpeechRecognitionSession : IAsyncDisposable
{
    /// <summary>
    /// Invoked by both StopAsync and DisposeAsync, so it may run more than once.
    /// </summary>
    private readonly Func<ValueTask> _stop;

    public SpeechRecognitionSession(
        IAsyncEnumerable<SpeechRecognitionResult> results,
        Task<string> completion,
        Func<ValueTask> stop)
    {
        Results = results ?? throw new ArgumentNullException(nameof(results));
        Completion = completion ?? throw new ArgumentNullException(nameof(completion));
        _stop = stop ?? throw new ArgumentNullException(nameof(stop));
    }

    /// <summary>Streaming intermediate and final results.</summary>
    public IAsyncEnumerable<SpeechRecognitionResult> Results { get; }

    /// <summary>Resolves with the final transcript after the session ends.</summary>
    public Task<string> Completion { get; }

    /// <summary>Stops the current recognition session.</summary>
    public ValueTask StopAsync() => _stop();

    /// <summary>
    /// Disposing only stops intake. Results still drains whatever was already queued.
    /// </summary>
    public ValueTask DisposeAsync() => StopAsync();
}

public sealed record SpeechTranscriptionRequest(
    Stream Audio,
    string? FileName = null,
    string? MimeType = null,
    string? Language = null,
    bool RequireLocal = false);

public sealed record SpeechTranscriptionSegment(
    string Text,
    TimeSpan? Start = null,
    TimeSpan? End = null,
    double? Confidence = null,
    string? Speaker = null);

public sealed record SpeechTranscriptionResult(
    string Text,
    IReadOnlyList<SpeechTranscriptionSegment> Segments,
    string ProviderId,
    bool IsLocal);

/// <summary>
/// Adapts an existing live dictation provider to the generic streaming
/// speech contract.
/// </summary>
public sealed class DictationStreamingSpeechRecognizer : IStreamingSpeechRecognizer
{
    private readonly IDictationService _dictationService;

    public DictationStreamingSpeechRecognizer(IDictationService dictationService)
    {
        _dictationService = dictationService ?? throw new ArgumentNullException(nameof(dictationService));
    }

    public bool IsSupported => _dictationService.IsSupported;

    public ValueTask<SpeechRecognitionSession> StartAsync(
        SpeechRecognitionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new SpeechRecognitionOptions();
        // SingleWriter is false because the level callback and the partial-text callback may write
        // at the same time. Unbounded means writes never wait, and results are buffered until the
        // consumer starts enumerating.
        var channel = Channel.CreateUnbounded<SpeechRecognitionResult>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        // Dictation starts here, before the session is returned to the caller.
        var completion = RunDictationAsync(options, channel, cancellationToken);

        var session = new SpeechRecognitionSession(
            channel.Reader.ReadAllAsync(cancellationToken),
            completion,
            // Stopping the service lets DictateAsync return the final transcript; only the
            // caller's token cancels it.
            () => new ValueTask(_dictationService.StopAsync()));

        return new ValueTask<SpeechRecognitionSession>(session);
    }

    private async Task<string> RunDictationAsync(
        SpeechRecognitionOptions options,
        Channel<SpeechRecognitionResult> channel,
        CancellationToken cancellationToken)
    {
        try
        {
            // Level-only results carry a null Text, so consumers must check Levels before reading
            // Text.
            var dictationOptions = new DictationOptions(
                options.Language,
                options.Continuous,
                options.InterimResults,
                levels => channel.Writer.WriteAsync(
                    new SpeechRecognitionResult(null!, false, Levels: levels), cancellationToken).AsTask(),
                options.AudioInputDeviceId);

            var final = await _dictationService.DictateAsync(
                dictationOptions,
                partial => channel.Writer.WriteAsync(new SpeechRecognitionResult(partial), cancellationToken).AsTask(),
                cancellationToken).ConfigureAwait(false);

            // CancellationToken.None ensures the final transcript is queued even if a stop arrives
            // after DictateAsync returns.
            await channel.Writer.WriteAsync(new SpeechRecognitionResult(final, true), CancellationToken.None).ConfigureAwait(false);
            return final;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation makes Completion resolve to null instead of faulting.
            // Any other exception faults Completion.
            return null!;
        }
        finally
        {
            // This always runs, so Results ends on success, cancellation or error. Errors surface
            // only through Completion, never through the channel.
            channel.Writer.TryComplete();
        }
    }
}
