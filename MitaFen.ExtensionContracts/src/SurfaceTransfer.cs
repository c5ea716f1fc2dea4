/*
 * Immutable message records for negotiating a pixel surface stream over a named pipe, describing
 * each frame, and reporting host operations with nullable failure details.
 */
using System.Text.Json;

namespace MitaFen.ExtensionContracts;
/// <summary>
/// Callers that omit PixelFormat get "bgra8-premultiplied".
/// </summary>
public sealed record SurfaceStreamRequest(Guid ViewId, Guid ActivationId, long ContextRevision, int Width, int Height, string PixelFormat = "bgra8-premultiplied");
public sealed record SurfaceStreamLease(Guid StreamId, string PipeName, int MaximumFrameBytes);
public sealed record SurfaceFrameHeader(Guid StreamId, long ContextRevision, long FrameId, int Width, int Height, int Stride, int ByteLength);
public sealed record HostOperationRequest(string Operation, Guid OperationId);
public sealed record HostFailure(string Code, string Message);
/// <summary>
/// Data holds arbitrary JSON, and Failure may be null.
/// </summary>
public sealed record HostOperationStatus(Guid OperationId, Guid ActivationId, string Capability, string Status, JsonElement Data, HostFailure? Failure, string CompletionLevel);
