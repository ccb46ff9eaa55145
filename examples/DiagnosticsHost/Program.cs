// The host's part of the app for the diagnostics endpoint: it creates the library's services, hands
// in the stand-ins from stubs/ for what the app's UI and AI layer supply, and serves until Ctrl+C
// or the end of standard input.
using System.Net;
using System.Net.Sockets;
using BrinoRex.Core.Notifications;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.ValidationEvidence;
using BrinoRex.Stubs;

// Each setting comes from the command-line option first and the environment variable second; a
// missing port stays null and is handed to the endpoint service as it is.
var portSetting = Setting("--port", "BRINOREX_DIAGNOSTICS_PORT");
// int.Parse throws FormatException on a non-numeric value, which stops the host before any service
// is created.
int? port = portSetting is null ? null : int.Parse(portSetting);
var evidenceEndpoint = Setting("--evidence-endpoint", "BRINOREX_VALIDATION_EVIDENCE_ENDPOINT");

// Without an evidence endpoint, the replacement ingestion service takes a free loopback port.
await using var ingestion = evidenceEndpoint is null ? new ValidationEvidenceIngestionService(FreeLoopbackPort()) : null;
// The null-forgiving operator holds because ingestion is null only when an endpoint setting was
// given; new Uri throws UriFormatException for text that is not an absolute URI.
var evidenceOptions = new ValidationEvidenceOptions
{
    Endpoint = ingestion?.BatchEndpoint ?? new Uri(evidenceEndpoint!),
    AppId = "brinorex-diagnostics-host",
};

var logs = new LogCollectorService();
var perf = new PerfMonitorService();
var systemInfo = new SystemInfoService();
var advisories = new DiagnosticsAdvisoryLogService();
// Any platform other than Windows or macOS is reported as linux.
var testSession = new DiagnosticsTestSessionService(
    [
        new UserSelectedFileSystemCapabilityProvider(), new UserSelectedFolderSystemCapabilityProvider(),
        new DocumentsFolderSystemCapabilityProvider(), new DesktopFolderSystemCapabilityProvider(), new DownloadsFolderSystemCapabilityProvider(),
        new RemovableVolumeSystemCapabilityProvider(), new ClipboardReadSystemCapabilityProvider(), new ClipboardWriteSystemCapabilityProvider(),
        new SystemWindowCaptureSystemCapabilityProvider(),
    ],
    OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux");
var notifications = new BrinoRexNotificationCenter();
using var operationAudit = new DiagnosticsOperationAuditService(notifications, advisories);
var agentRunTelemetry = new DiagnosticsAgentRunTelemetryService();
// The capture service reads the same system info, perf and log instances that the endpoint serves,
// so a capture and the live views describe one state.
var capture = new DiagnosticsCaptureService(systemInfo, perf, logs);
using var evidence = new ValidationEvidenceReporter(evidenceOptions, new HttpValidationEvidenceTransport(evidenceOptions));
// One page object backs the visual, input, navigation, interaction map and agent object services,
// so all five act on the same page.
var page = new StubPage(perf);

// Disposal runs in reverse order of declaration when the top level finishes: the endpoint first,
// then the evidence reporter and the operation audit, and the ingestion service last.
await using var endpoint = new HttpDiagnosticsEndpointService(
    systemInfo, perf, logs, advisories, testSession, operationAudit,
    new StubAssistantService(), new StubModelRoutingService(), agentRunTelemetry, capture,
    new StubVisualDiagnosticsService(page), new StubVirtualInputService(page), new StubNavigationService(page), new StubInteractionMapService(page),
    evidence, new StubAgentObjectService(page), new StubMcpEndpoint(), port);
await endpoint.StartAsync();
logs.Log(LogSeverity.Info, $"Diagnostics endpoint serving on {endpoint.BaseUrl}", "DiagnosticsHost");
Console.WriteLine($"Diagnostics endpoint: {endpoint.BaseUrl}");
Console.WriteLine($"Validation evidence endpoint: {evidenceOptions.Endpoint}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the key press keeps the process alive, so that StopAsync and the disposals still
    // run.
    e.Cancel = true;
    stop.TrySetResult();
};
// Lines read here are discarded and only the end of input matters; TrySetResult makes whichever of
// the two signals comes second do nothing.
_ = Task.Run(() =>
{
    while (Console.In.ReadLine() is not null)
    {
    }

    stop.TrySetResult();
});
await stop.Task;
await endpoint.StopAsync();

// The first matching argument wins. "--port=8080" yields the text after the equals sign, and
// "--port 8080" yields the next argument. A trailing "--port" with no value yields null without
// looking at the environment variable.
string? Setting(string option, string environmentVariable)
{
    var index = Array.FindIndex(args, arg => arg == option || arg.StartsWith(option + "=", StringComparison.Ordinal));
    return index < 0 ? Environment.GetEnvironmentVariable(environmentVariable)
        : args[index].Contains('=') ? args[index][(option.Length + 1)..]
        : index + 1 < args.Length ? args[index + 1] : null;
}

// Port 0 makes the system pick a free loopback port. The listener is disposed on return, so the
// port is released for the ingestion service to bind.
static int FreeLoopbackPort()
{
    using var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    return ((IPEndPoint)listener.LocalEndpoint).Port;
}
