/*
 * Defines the input contract for an extension surface. SurfaceInputKinds names the event kinds as
 * lowercase strings. SurfaceInputEvent carries one event with its view, activation, revision,
 * frame, sequence and pointer identifiers. SurfaceInputResult is the reply, which can also ask for
 * capture, focus, or a text-editing state described by SurfaceTextFocus.
 */
using System;
using System.Collections.Generic;

namespace MitaFen.ExtensionContracts;

public static class SurfaceInputKinds
{
    public const string Enter = "enter";
    public const string Move = "move";
    public const string Leave = "leave";
    public const string Down = "down";
    public const string Up = "up";
    public const string Cancel = "cancel";
    public const string Scroll = "scroll";
    public const string Focus = "focus";
    public const string Blur = "blur";
    public const string Text = "text";
    public const string Key = "key";
    /// <summary>
    /// Lists all eleven kind constants in declaration order behind a read-only wrapper, so callers
    /// cannot change the list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly([
        Enter, Move, Leave, Down, Up, Cancel, Scroll, Focus, Blur, Text, Key
    ]);
}

public sealed record SurfaceInputEvent(
    Guid ViewId,
    Guid ActivationId,
    long ContextRevision,
    long FrameId,
    long Sequence,
    int PointerId,
    string Kind,
    double X = 0,
    double Y = 0,
    double DeltaX = 0,
    double DeltaY = 0,
    string? Text = null,
    string? Key = null,
    int SelectionStart = 0,
    int SelectionLength = 0);

/// <summary>
/// MaxLength defaults to 16,384 characters unless the responder sets another value.
/// </summary>
public sealed record SurfaceTextFocus(
    string Text,
    int SelectionStart = 0,
    int SelectionLength = 0,
    int MaxLength = 16_384,
    bool Multiline = false,
    bool Password = false);

public sealed record SurfaceInputResult(
    bool Handled,
    bool Capture = false,
    bool Focus = false,
    SurfaceTextFocus? TextFocus = null);
