/*
 * Immutable record contracts describing how an extension runs, how a backend process is launched
 * and exchanges requests and responses that each carry a Guid Id, plus state reads, capabilities
 * and widget size limits.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace MitaFen.ExtensionContracts;

public sealed record RuntimeEntry(
    string Kind = "none",
    string? EntryAssembly = null,
    string? EntryType = null,
    string? TargetFramework = null,
    string? RuntimeIdentifier = null)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays null unless set with an object
    /// initializer.
    /// </summary>
    public BackendEntry? Backend { get; init; }
}
public sealed record BackendEntry(string Executable, string[] Arguments, string Protocol = "json-framed-v1", int TimeoutMs = 2000);
public sealed record BackendRequest(Guid Id, string Method, System.Text.Json.JsonElement Parameters);
public sealed record BackendResponse(Guid Id, bool Success, System.Text.Json.JsonElement Data, string? Error = null);
public sealed record StateRead(string Scope, Guid? InstanceId = null);
public sealed record Capabilities(string[] Required, string[] Optional);
/// <summary>
/// The default size of 560 by 280 lies within the defaults' min and max bounds, but nothing here
/// enforces that ordering.
/// </summary>
public sealed record WidgetSize(
    int Width = 560,
    int Height = 280,
    int MinWidth = 360,
    int MinHeight = 240,
    int MaxWidth = 960,
    int MaxHeight = 714);
