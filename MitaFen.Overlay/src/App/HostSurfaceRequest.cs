using System;
using MitaFen.ExtensionContracts;

namespace App
{
    /// <summary>
    /// A management page's surface command to the host: open a stream, register the current frame,
    /// or forward one input event. Input is sent only with input commands, FrameId only when a frame
    /// is registered.
    /// </summary>
    internal sealed record HostSurfaceRequest(string Extension, Guid View, Guid Activation, long ContextRevision, SurfaceInputEvent? Input, long FrameId);
}
