using System;
using System.Collections.Generic;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// In-process identity envelope grouping app, process, build and diagnostics endpoint facts.
/// </summary>
public record DiagnosticsIdentitySnapshot(
    DiagnosticsAppIdentityInfo App,
    DiagnosticsProcessIdentityInfo Process,
    DiagnosticsBuildIdentityInfo Build,
    DiagnosticsEndpointRuntimeInfo Diagnostics);

/// <summary>
/// Host/service-derived identity facts.
/// </summary>
public record DiagnosticsAppIdentityInfo(
    string? AppKey,
    string? ApplicationGroupId,
    string? NativeOidcClientId,
    IReadOnlyList<string>? V5AppKeys,
    string? DisplayName,
    string? BundleIdentifier,
    string? BundleName,
    string? BundleDisplayName,
    string? BundleVersion,
    string? BundleShortVersion);

/// <summary>Process-level identity facts (PID, base dirs, bundle path).</summary>
public record DiagnosticsProcessIdentityInfo(
    int ProcessId,
    string? ProcessPath,
    string? CurrentDirectory,
    string? BaseDirectory,
    string? AppBundlePath,
    DateTime? StartedAtUtc,
    string? MachineName);

/// <summary>Build identity facts of the entry assembly.</summary>
public record DiagnosticsBuildIdentityInfo(
    string? EntryAssemblyName,
    string? EntryAssemblyVersion,
    string? EntryAssemblyInformationalVersion,
    string? EntryAssemblyFileVersion,
    string? EntryAssemblyLocation,
    DateTime? EntryAssemblyLastWriteTimeUtc);
