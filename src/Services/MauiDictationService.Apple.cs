/*
 * Runs one speech-to-text session at a time on iOS and Mac Catalyst, and lists the microphones
 * that can feed it. DictateAsync checks permissions through the capability gate, configures the
 * shared audio session, and taps the engine's input into a buffer recognition request. It returns
 * a task that HandleRecognitionResult completes with the final text, or with the latest partial
 * text on error. StopAsync, cancellation, Complete and CompleteWithError all end a session through
 * CleanupSession, which nulls the shared fields so later calls find nothing to stop.
 * GetAudioInputDevicesAsync merges audio-session ports with capture devices, or returns a fixed
 * list while a diagnostics test session is active.
 */
using AVFoundation;
using Foundation;
using BrinoRex.Core.Services.Diagnostics;
using Speech;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Channels;

namespace BrinoRex.Core.Services;

[SupportedOSPlatform("ios")]
[SupportedOSPlatform("maccatalyst")]
public sealed class MauiDictationService : NSObject, IDictationService, IDictationAudioInputDeviceProvider
{
    /// <summary>
    /// Optional here, but AuthorizeMicrophoneAsync throws without it, so DictateAsync cannot get
    /// past authorization unless a gate was supplied.
    /// </summary>
    private readonly ISystemCapabilityGate? _capabilityGate;
    /// <summary>
    /// The per-session fields below are read and written under _syncRoot. They are set when a
    /// session starts and all cleared together in CleanupSession, so a null _completion means no
    /// session is active.
    /// </summary>
    private AVAudioEngine? _audioEngine;
    private SFSpeechAudioBufferRecognitionRequest? _recognitionRequest;
    private SFSpeechRecognitionTask? _recognitionTask;
    private TaskCompletionSource<string>? _completion;
    private Func<string, Task>? _partialHandler;
    /// <summary>
    /// Holds the last non-blank recognized text, so StopAsync's timeout path and CompleteWithError
    /// can still return words heard before no final result arrived.
    /// </summary>
    private string? _latestTranscript;
    /// <summary>
    /// Shared by the audio tap thread, the recognition callbacks and callers of StopAsync.
    /// </summary>
    private readonly object _syncRoot = new();

    public MauiDictationService(ISystemCapabilityGate? capabilityGate = null)
    {
        _capabilityGate = capabilityGate;
    }

    /// <summary>
    /// False only for the Restricted status; NotDetermined and Denied still report supported, and
    /// EnsureAuthorizedAsync is what rejects them.
    /// </summary>
    public bool IsSupported => SFSpeechRecognizer.AuthorizationStatus != SFSpeechRecognizerAuthorizationStatus.Restricted;

    /// <summary>
    /// Becomes false as soon as CleanupSession nulls the field, even though the engine object is
    /// stopped and disposed just after.
    /// </summary>
    public bool IsListening => _audioEngine?.Running == true;

    public async Task<string> DictateAsync(
        DictationOptions? options = null,
        Func<string, Task>? onPartial = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new DictationOptions();
        cancellationToken.ThrowIfCancellationRequested();

        // Only one session may exist, so a running one is stopped first; its pending task resolves
        // with whatever text it had.
        if (IsListening)
        {
            await StopAsync();
        }

        // Authorization runs before any audio setup, so a missing permission throws without
        // activating the audio session.
        await EnsureAuthorizedAsync(cancellationToken);

        // The recognizer may be an en-US fallback when the requested locale is unavailable; a
        // fallback that is itself unavailable is rejected here.
        var recognizer = CreateRecognizer(options.Language);
        if (recognizer == null || !recognizer.Available)
        {
            throw new NotSupportedException("当前系统语音识别不可用，请稍后重试或检查系统听写设置。");
        }

        // Throws if the requested input id is not among the session's available inputs; nothing
        // has been stored in the fields yet, so no cleanup is needed.
        ConfigureAudioSession(options.AudioInputDeviceId);

        var audioEngine = new AVAudioEngine();
        var request = new SFSpeechAudioBufferRecognitionRequest
        {
            ShouldReportPartialResults = options.InterimResults,
            TaskHint = SFSpeechRecognitionTaskHint.Dictation,
        };
        // Best effort: punctuation is only requested on OS version 16 or later, and failure leaves
        // the request unchanged.
        TryEnableAddsPunctuation(request);

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the recognition callback thread when TrySetResult is called there.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Pre-allocate for audio level reporting
        var levelHistory = new Queue<double>(5);
        // Starting at zero lets the first buffer pass the throttle check in ReportAudioLevel.
        var lastLevelTimestamp = 0L;
        // Example: with Stopwatch.Frequency at 1,000,000,000 ticks per second, the interval is
        // 83,333,333 ticks, about 83 ms between level reports.
        var levelIntervalTicks = Stopwatch.Frequency / 12; // ~12 updates / sec

        // State is published before the tap is installed, so the first audio callback already
        // finds _recognitionRequest to append to.
        lock (_syncRoot)
        {
            _audioEngine = audioEngine;
            _recognitionRequest = request;
            _completion = completion;
            _partialHandler = onPartial;
            _latestTranscript = null;
        }

        var inputNode = audioEngine.InputNode;
        var nativeFormat = inputNode.GetBusOutputFormat(0);
        // Multichannel input is tapped as mono 32-bit float at the native sample rate.
        // CalculateAudioLevel reads only the first channel in any case.
        var tapFormat = nativeFormat.ChannelCount > 1
            ? new AVAudioFormat(AVAudioCommonFormat.PCMFloat32, nativeFormat.SampleRate, 1, false)
            : nativeFormat;

        // Runs on the audio thread for every buffer. Appending under the lock means that once
        // CleanupSession nulls the request, later buffers are dropped.
        inputNode.InstallTapOnBus(0, 1024, tapFormat, (buffer, _) =>
        {
            lock (_syncRoot)
            {
                _recognitionRequest?.Append(buffer);
            }

            // lastLevelTimestamp is a captured local, so passing it by ref updates the single
            // closure copy shared by every callback.
            ReportAudioLevel(buffer, options.OnLevels, levelHistory, ref lastLevelTimestamp, levelIntervalTicks);
        });

        audioEngine.Prepare();

        // If the engine fails to start, cleanup clears the stored fields and deactivates the audio
        // session before the error is thrown.
        if (!audioEngine.StartAndReturnError(out var audioError))
        {
            CleanupSession(cancelTask: true);
            throw new InvalidOperationException(audioError?.LocalizedDescription ?? "无法启动麦克风听写。");
        }

        // Recognition starts only after the engine runs. Each partial, final or error result
        // arrives in HandleRecognitionResult.
        var task = recognizer.GetRecognitionTask(request, HandleRecognitionResult);

        lock (_syncRoot)
        {
            _recognitionTask = task;
        }

        // Cancellation triggers StopAsync without awaiting it, so the caller receives the text
        // recognized so far rather than an OperationCanceledException.
        using var registration = cancellationToken.Register(() => _ = StopAsync());
        return await completion.Task;
    }

    /// <summary>
    /// Does nothing when no session is active. Otherwise it ends audio input and gives the
    /// recognizer up to 2 seconds to deliver a final result through Complete. After that it
    /// resolves with the latest transcript, or an empty string.
    /// </summary>
    public async Task StopAsync()
    {
        TaskCompletionSource<string>? completion;
        string? transcript;
        AVAudioEngine? audioEngine;
        SFSpeechAudioBufferRecognitionRequest? request;

        lock (_syncRoot)
        {
            completion = _completion;
            audioEngine = _audioEngine;
            request = _recognitionRequest;
        }

        if (completion == null)
        {
            return;
        }

        // Removing the tap and calling EndAudio tells the recognizer no more audio is coming,
        // which lets it produce the final result being waited for.
        StopAudioCapture(audioEngine, request);

        // Example: if the final result arrives after 0.5 s, Complete has already set the result
        // and cleaned up, and this branch is skipped.
        if (await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(2))) != completion.Task)
        {
            // Read after the wait, so words recognized during it are kept.
            lock (_syncRoot)
            {
                transcript = _latestTranscript;
            }

            completion.TrySetResult(transcript ?? string.Empty);
        }

        // When Complete already ran, the fields are null and this call does nothing. Otherwise it
        // cancels the unfinished recognition task.
        CleanupSession(cancelTask: true);
    }

    public async Task<IReadOnlyList<DictationAudioInputDevice>> GetAudioInputDevicesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A non-null diagnostics answer, including an empty list, replaces the real device lookup.
        var diagnosticsDevices = await TryGetDiagnosticsAudioInputDevicesAsync(cancellationToken).ConfigureAwait(false);
        if (diagnosticsDevices != null)
        {
            return diagnosticsDevices;
        }

        try
        {
            var session = AVAudioSession.SharedInstance();
            // Category and mode errors are ignored; the listing continues with whatever inputs the
            // session reports.
            ConfigureAudioSessionForInputDiscovery(session);

            var preferredInputId = session.PreferredInput is { } preferred
                ? GetAudioInputDeviceId(preferred)
                : null;
            var devices = new Dictionary<string, DictationAudioInputDevice>(StringComparer.Ordinal);

            // Current-route inputs are added after available inputs, so an entry with the same id
            // is replaced by the route's version.
            AddAudioSessionInputs(devices, session.AvailableInputs, preferredInputId);
            AddAudioSessionInputs(devices, session.CurrentRoute?.Inputs, preferredInputId);

            // This snapshot holds only session-port ids; capture devices are marked selectable
            // only when their id is in it.
            var selectableIds = devices.Keys.ToHashSet(StringComparer.Ordinal);
            AddCaptureAudioInputDevices(devices, selectableIds);
            return devices.Values.ToArray();
        }
        catch (Exception)
        {
            // Any failure in the lookup yields an empty list instead of an exception.
            return [];
        }
    }

    /// <summary>
    /// Returns null when no test session is active, meaning real devices should be listed. Returns
    /// an empty list when the gate denies the action, and a single non-selectable fixture device
    /// for TestNoop and Fixture providers. Other provider kinds also return null.
    /// </summary>
    private async Task<IReadOnlyList<DictationAudioInputDevice>?> TryGetDiagnosticsAudioInputDevicesAsync(CancellationToken cancellationToken)
    {
        if (_capabilityGate == null || !_capabilityGate.HasActiveTestSession)
        {
            return null;
        }

        var decision = await _capabilityGate
            .EvaluateAsync("microphone.capture", "list-audio-input-devices", true, cancellationToken)
            .ConfigureAwait(false);
        if (!decision.Allowed)
        {
            return [];
        }

        return decision.ProviderKind switch
        {
            SystemCapabilityProviderKind.TestNoop or SystemCapabilityProviderKind.Fixture =>
                new[]
                {
                    new DictationAudioInputDevice("diagnostics.microphone.fixture", "Diagnostics microphone fixture", IsDefault: true, IsSelected: true, IsSelectable: false)
                },
            _ => null,
        };
    }

    /// <summary>
    /// Microphone permission is checked first; speech permission is requested only once the
    /// microphone is granted.
    /// </summary>
    private async Task EnsureAuthorizedAsync(CancellationToken cancellationToken)
    {
        var microphone = await AuthorizeMicrophoneAsync(cancellationToken);
        if (!microphone)
        {
            throw new InvalidOperationException("未获得麦克风权限，无法开始听写。");
        }

        var speech = await AuthorizeSpeechRecognitionAsync(cancellationToken);
        switch (speech)
        {
            case "Authorized":
                return;
            case "Denied":
                throw new InvalidOperationException("未获得语音识别权限，无法开始听写。");
            case "Restricted":
                throw new NotSupportedException("当前设备或系统限制了语音识别。");
            // Any other status, including the null returned when the gate invocation fails, is
            // treated as not yet authorized.
            default:
                throw new InvalidOperationException("语音识别权限尚未授权。");
        }
    }

    private async Task<bool> AuthorizeMicrophoneAsync(CancellationToken cancellationToken)
    {
        if (_capabilityGate == null)
        {
            throw new InvalidOperationException("缺少系统能力 gate，无法安全请求麦克风权限。");
        }

        var result = await _capabilityGate.InvokeAsync(
            new SystemCapabilityInvocation("microphone.capture", "authorize"),
            cancellationToken);
        // True only when the invocation succeeded and its value is boolean true; a missing value
        // counts as denied.
        return result.Succeeded && result.Value?.GetValue<bool>() == true;
    }

    private async Task<string?> AuthorizeSpeechRecognitionAsync(CancellationToken cancellationToken)
    {
        if (_capabilityGate == null)
        {
            throw new InvalidOperationException("缺少系统能力 gate，无法安全请求语音识别权限。");
        }

        var result = await _capabilityGate.InvokeAsync(
            new SystemCapabilityInvocation("speech.recognition", "authorize"),
            cancellationToken);
        return result.Succeeded ? result.Value?.GetValue<string>() : null;
    }

    /// <summary>
    /// Sets the category, then the mode, then activates the session, and finally chooses the input.
    /// The first failing step throws with the system's message, and later steps do not run.
    /// </summary>
    private static void ConfigureAudioSession(string? audioInputDeviceId)
    {
        var session = AVAudioSession.SharedInstance();

        if (!session.SetCategory(AVAudioSessionCategory.PlayAndRecord, AVAudioSessionCategoryOptions.AllowBluetooth | AVAudioSessionCategoryOptions.DefaultToSpeaker, out var error))
        {
            throw new InvalidOperationException(error?.LocalizedDescription ?? "无法配置麦克风听写音频会话。");
        }

        if (!session.SetMode(AVAudioSessionMode.Measurement, out error))
        {
            throw new InvalidOperationException(error?.LocalizedDescription ?? "无法配置麦克风听写采样模式。");
        }

        if (!session.SetActive(true, out error))
        {
            throw new InvalidOperationException(error?.LocalizedDescription ?? "无法启动麦克风听写音频会话。");
        }

        SetPreferredAudioInput(session, audioInputDeviceId);
    }

    /// <summary>
    /// Best effort only: both setters report errors through discarded out values, and any exception
    /// is swallowed.
    /// </summary>
    private static void ConfigureAudioSessionForInputDiscovery(AVAudioSession session)
    {
        try
        {
            session.SetCategory(AVAudioSessionCategory.PlayAndRecord, AVAudioSessionCategoryOptions.AllowBluetooth | AVAudioSessionCategoryOptions.DefaultToSpeaker, out _);
            session.SetMode(AVAudioSessionMode.Measurement, out _);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Entries whose id is blank are skipped. Every session port is selectable and never marked
    /// default, and IsSelected is true only for the session's preferred input.
    /// </summary>
    private static void AddAudioSessionInputs(IDictionary<string, DictationAudioInputDevice> devices, AVAudioSessionPortDescription[]? inputs, string? preferredInputId)
    {
        if (inputs == null)
        {
            return;
        }

        foreach (var input in inputs)
        {
            var id = GetAudioInputDeviceId(input);
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            devices[id] = new DictationAudioInputDevice(
                id,
                string.IsNullOrWhiteSpace(input.PortName) ? id : input.PortName,
                IsDefault: false,
                IsSelected: string.Equals(id, preferredInputId, StringComparison.Ordinal),
                IsSelectable: true);
        }
    }

    private static void AddCaptureAudioInputDevices(IDictionary<string, DictationAudioInputDevice> devices, ISet<string> selectableIds)
    {
        try
        {
            // The capture API takes the media type as a string, so the audio constant is
            // converted; if it comes back blank, no capture devices are added.
            var mediaType = AVMediaTypes.Audio.GetConstant()?.ToString();
            if (string.IsNullOrWhiteSpace(mediaType))
            {
                return;
            }

            foreach (var device in AVCaptureDevice.DevicesWithMediaType(mediaType))
            {
                var id = device.UniqueID;
                // Skipping existing ids keeps the session-port entries, with their selection
                // state, over capture-device duplicates.
                if (string.IsNullOrWhiteSpace(id) || devices.ContainsKey(id))
                {
                    continue;
                }

                devices[id] = new DictationAudioInputDevice(
                    id,
                    string.IsNullOrWhiteSpace(device.LocalizedName) ? id : device.LocalizedName,
                    IsDefault: false,
                    IsSelected: false,
                    IsSelectable: selectableIds.Contains(id));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A blank id clears the preference, returning to the system default input. Otherwise the id
    /// must match an available input using the same id rule as the device list, or this throws.
    /// </summary>
    private static void SetPreferredAudioInput(AVAudioSession session, string? audioInputDeviceId)
    {
        var availableInputs = session.AvailableInputs ?? [];
        if (string.IsNullOrWhiteSpace(audioInputDeviceId))
        {
            if (!session.SetPreferredInput(null, out var clearError))
            {
                throw new InvalidOperationException(clearError?.LocalizedDescription ?? "无法切回系统默认麦克风。");
            }

            return;
        }

        var selected = availableInputs.FirstOrDefault(input =>
            string.Equals(GetAudioInputDeviceId(input), audioInputDeviceId, StringComparison.Ordinal));
        if (selected == null)
        {
            throw new InvalidOperationException("找不到选择的麦克风，请重新选择系统默认或其它输入设备。");
        }

        if (!session.SetPreferredInput(selected, out var error))
        {
            throw new InvalidOperationException(error?.LocalizedDescription ?? "无法切换到选择的麦克风。");
        }
    }

    /// <summary>
    /// Uses UID, falling back to PortName when UID is blank. The listing and SetPreferredAudioInput
    /// share this rule, so an id from the list matches again on selection.
    /// </summary>
    private static string GetAudioInputDeviceId(AVAudioSessionPortDescription input)
    {
        return string.IsNullOrWhiteSpace(input.UID) ? input.PortName : input.UID;
    }

    /// <summary>
    /// Example: "auto" with UI culture "zh-Hans-CN" becomes "zh-CN". If that recognizer is
    /// unavailable, an en-US recognizer is returned without checking it, and the caller tests
    /// Available.
    /// </summary>
    private static SFSpeechRecognizer? CreateRecognizer(string? language)
    {
        var normalized = NormalizeLocale(string.IsNullOrWhiteSpace(language) || string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.CurrentUICulture.Name
            : language);

        var recognizer = new SFSpeechRecognizer(NSLocale.FromLocaleIdentifier(normalized));
        if (recognizer?.Available == true)
        {
            return recognizer;
        }

        if (!string.Equals(normalized, "en-US", StringComparison.OrdinalIgnoreCase))
        {
            recognizer?.Dispose();
            return new SFSpeechRecognizer(NSLocale.FromLocaleIdentifier("en-US"));
        }

        return recognizer;
    }

    /// <summary>
    /// Examples: "zh_Hant_TW" becomes "zh-Hant-TW" and then "zh-TW"; "en" becomes "en-US"; "fr_FR"
    /// becomes "fr-FR"; blank becomes "en-US".
    /// </summary>
    private static string NormalizeLocale(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return "en-US";
        }

        var normalized = locale.Replace('_', '-');
        if (normalized.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-CN";
        }

        if (normalized.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-TW";
        }

        if (string.Equals(normalized, "zh", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-CN";
        }

        if (string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase))
        {
            return "en-US";
        }

        return normalized;
    }

    private static void TryEnableAddsPunctuation(SFSpeechAudioBufferRecognitionRequest request)
    {
        try
        {
            if (!OperatingSystem.IsIOSVersionAtLeast(16) && !OperatingSystem.IsMacCatalystVersionAtLeast(16))
            {
                return;
            }

            // Looked up by reflection, so a binding without the property simply leaves punctuation
            // off.
            var property = request.GetType().GetProperty("AddsPunctuation", BindingFlags.Instance | BindingFlags.Public);
            if (property?.CanWrite == true)
            {
                property.SetValue(request, true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each non-blank text is stored and forwarded as a partial. A final result completes the
    /// session with its text, even when blank, and skips the error check. An error without a final
    /// result goes to CompleteWithError.
    /// </summary>
    private void HandleRecognitionResult(SFSpeechRecognitionResult? result, NSError? error)
    {
        if (result != null)
        {
            var transcript = result.BestTranscription.FormattedString;
            if (!string.IsNullOrWhiteSpace(transcript))
            {
                lock (_syncRoot)
                {
                    _latestTranscript = transcript;
                }

                NotifyPartial(transcript);
            }

            if (result.Final)
            {
                Complete(transcript);
                return;
            }
        }

        if (error != null)
        {
            CompleteWithError(error);
        }
    }

    private void NotifyPartial(string transcript)
    {
        Func<string, Task>? handler;
        lock (_syncRoot)
        {
            handler = _partialHandler;
        }

        if (handler == null)
        {
            return;
        }

        try
        {
            // The handler is not awaited. The empty continuation observes any fault so it is not
            // left unobserved, and a synchronous throw is swallowed so it cannot break the
            // recognition callback.
            _ = handler(transcript).ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Throttled by levelIntervalTicks, and sends the handler the last five levels, oldest first.
    /// </summary>
    private static void ReportAudioLevel(
        AVAudioPcmBuffer buffer,
        Func<IReadOnlyList<double>, Task>? levelHandler,
        Queue<double> levelHistory,
        ref long lastLevelTimestamp,
        long levelIntervalTicks)
    {
        if (levelHandler == null)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        if (now - lastLevelTimestamp < levelIntervalTicks)
        {
            return;
        }

        lastLevelTimestamp = now;

        var currentLevel = CalculateAudioLevel(buffer);
        double[] levels;
        // The lock guards the queue if callbacks overlap. The handler gets an array copy, so later
        // enqueues do not change what it reads.
        lock (levelHistory)
        {
            levelHistory.Enqueue(currentLevel);
            while (levelHistory.Count > 5)
            {
                levelHistory.Dequeue();
            }
            levels = levelHistory.ToArray();
        }

        try
        {
            _ = levelHandler(levels).ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Computes the RMS of the first channel, scaled by 10 and clamped to 0..1. Example: samples
    /// all at 0.05 give 0.5, samples at 0.2 give 2.0 and clamp to 1. Empty buffers, null pointers
    /// and read errors give 0.
    /// </summary>
    private static double CalculateAudioLevel(AVAudioPcmBuffer buffer)
    {
        var frames = (int)buffer.FrameLength;
        if (frames <= 0)
        {
            return 0;
        }

        try
        {
            var channelData = buffer.FloatChannelData;
            if (channelData == IntPtr.Zero)
            {
                return 0;
            }

            // FloatChannelData points to an array of per-channel pointers; reading the first entry
            // gives channel 0's samples.
            var channelPtr = Marshal.ReadIntPtr(channelData);
            if (channelPtr == IntPtr.Zero)
            {
                return 0;
            }

            var samples = new float[frames];
            Marshal.Copy(channelPtr, samples, 0, frames);

            var sum = 0.0;
            for (var i = 0; i < samples.Length; i++)
            {
                var sample = samples[i];
                sum += sample * sample;
            }

            var rms = Math.Sqrt(sum / samples.Length);
            return Math.Clamp(rms * 10.0, 0.0, 1.0);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// The recognition task has already finished, so cleanup does not cancel it.
    /// </summary>
    private void Complete(string transcript)
    {
        TaskCompletionSource<string>? completion;
        lock (_syncRoot)
        {
            completion = _completion;
        }

        completion?.TrySetResult(transcript);
        CleanupSession(cancelTask: false);
    }

    private void CompleteWithError(NSError error)
    {
        TaskCompletionSource<string>? completion;
        string? transcript;

        lock (_syncRoot)
        {
            completion = _completion;
            transcript = _latestTranscript;
        }

        // Recognized words win over the error: a session that heard anything succeeds with its
        // latest partial text.
        if (!string.IsNullOrWhiteSpace(transcript))
        {
            completion?.TrySetResult(transcript);
        }
        else
        {
            completion?.TrySetException(new InvalidOperationException(error.LocalizedDescription ?? "系统语音识别失败。"));
        }

        CleanupSession(cancelTask: false);
    }

    /// <summary>
    /// The tap is removed before EndAudio, so no buffer is appended after the request is told audio
    /// has ended. Each step tolerates an engine that is already stopped.
    /// </summary>
    private static void StopAudioCapture(AVAudioEngine? audioEngine, SFSpeechAudioBufferRecognitionRequest? request)
    {
        try
        {
            audioEngine?.InputNode.RemoveTapOnBus(0);
        }
        catch (Exception)
        {
        }

        if (audioEngine?.Running == true)
        {
            audioEngine.Stop();
        }

        request?.EndAudio();
    }

    /// <summary>
    /// Fields are swapped out under the lock and torn down after it is released, so the tap
    /// callback, which also takes _syncRoot, is not blocked by teardown.
    /// </summary>
    private void CleanupSession(bool cancelTask)
    {
        AVAudioEngine? audioEngine;
        SFSpeechAudioBufferRecognitionRequest? request;
        SFSpeechRecognitionTask? task;

        lock (_syncRoot)
        {
            audioEngine = _audioEngine;
            request = _recognitionRequest;
            task = _recognitionTask;

            _audioEngine = null;
            _recognitionRequest = null;
            _recognitionTask = null;
            _completion = null;
            _partialHandler = null;
        }

        StopAudioCapture(audioEngine, request);

        // Cancelling applies only when stopping early; after a final result or error the task has
        // already ended.
        if (cancelTask)
        {
            task?.Cancel();
        }

        request?.Dispose();
        task?.Dispose();
        audioEngine?.Dispose();

        // Releases the session that ConfigureAudioSession activated; the next dictation activates it again.
        if (audioEngine != null)
        {
            AVAudioSession.SharedInstance().SetActive(false, AVAudioSessionSetActiveOptions.NotifyOthersOnDeactivation, out _);
        }
    }
}
