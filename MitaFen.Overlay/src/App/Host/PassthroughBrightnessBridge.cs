/*
 * Carries passthrough-brightness traffic between processes, and dims the headset view with an
 * OpenVR overlay. Requests go over named pipes as length-prefixed JSON frames, using one
 * connection per request. Session snapshots go out through a shared memory region.
 * SharedMemoryWriter and SharedMemoryReader guard that region with a sequence counter: the writer
 * makes it odd before writing and even after, and the reader retries or falls back to its cached
 * copy when it catches a write in progress. DimOverlay turns a brightness value into the alpha of
 * an overlay it creates on first use and destroys at full brightness.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.Controls;
using Launcher;
using Localization;
using Valve.VR;

namespace App.Host
{
    internal sealed record OperationResult(
        bool Ok,
        string Data = "",
        string Error = "",
        SessionSnapshot? State = null);

    internal static class PipeProtocol
    {
        internal const int Version = 1;
        /// <summary>
        /// Both the writer and the reader enforce this limit, so a corrupt or hostile length prefix
        /// cannot force an allocation of more than 8 MiB.
        /// </summary>
        internal const int MaximumBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Pipe names are scoped by process id and session id, so separate sessions of the same
        /// host never share a channel.
        /// </summary>
        internal static string BuildChannelName(int processId, string sessionId) =>
            FormattableString.Invariant(
                $"Local\\{HubConstants.PassthroughBrightnessBridgeMailslotName}.{processId}.{sessionId}");

        /// <summary>
        /// Frame layout is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON;
        /// the prefix is written first so the reader knows how much to wait for.
        /// </summary>
        internal static async Task WriteFrameAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
        {
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(value);
            if (data.Length > MaximumBytes)
                throw new InvalidDataException("Passthrough brightness frame is too large.");

            byte[] length = new byte[sizeof(int)];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, data.Length);
            await stream.WriteAsync(length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        }

        internal static async Task<T> ReadFrameAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            byte[] length = new byte[sizeof(int)];
            await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
            // A size of zero is rejected as well, so a frame always carries at least one byte of
            // JSON.
            int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(length);
            if (size <= 0 || size > MaximumBytes)
                throw new InvalidDataException("Passthrough brightness frame size is not valid.");

            byte[] data = new byte[size];
            await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
            // A payload that deserializes to null, such as the literal null, is treated as
            // malformed rather than returned.
            return JsonSerializer.Deserialize<T>(data)
                   ?? throw new InvalidDataException("Passthrough brightness frame is empty.");
        }

        internal static async Task<OperationResult> SendRequestAsync(
            int process,
            string session,
            string kind,
            string data = "",
            int revision = 0,
            int timeoutMs = 5000)
        {
            // A single timeout token covers the connect, the write and the read together, so 5000
            // ms bounds the whole round trip and not each step.
            using var timeout = new CancellationTokenSource(timeoutMs);
            string channel = BuildChannelName(process, session);
            // Four request kinds go to a separate pipe endpoint, chosen by suffix; every other
            // kind uses the shared endpoint.
            bool dedicated = kind == UiStrings.DedicatedPipeKind1() ||
                             kind == UiStrings.DedicatedPipeKind2() ||
                             kind == UiStrings.DedicatedPipeKind3() ||
                             kind == UiStrings.DedicatedPipeKind4();
            using var pipe = new NamedPipeClientStream(
                ".",
                channel + (dedicated ? UiStrings.DedicatedPipeSuffix() : UiStrings.SharedPipeSuffix()),
                PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

            // Each call opens its own connection and sends exactly one request, so nothing is
            // shared between concurrent callers.
            await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
            await WriteFrameAsync(
                pipe,
                new SessionMessage(1, session, Guid.NewGuid(), kind, data, revision),
                timeout.Token).ConfigureAwait(false);
            return await ReadFrameAsync<OperationResult>(pipe, timeout.Token).ConfigureAwait(false);
        }
    }

    internal sealed class SharedMemoryWriter : IDisposable
    {
        internal const int Capacity = 64 * 1024;
        /// <summary>
        /// The first 16 bytes hold the header: the sequence counter at offset 0 and the payload
        /// length at offset 4. JSON starts at offset 16.
        /// </summary>
        internal const int Header = 16;
        private readonly MemoryMappedFile mapping;
        private readonly MemoryMappedViewAccessor view;
        /// <summary>
        /// The last published snapshot lets Publish skip writes, which keeps the sequence unchanged
        /// when nothing differs.
        /// </summary>
        private SessionSnapshot? previous;
        private int sequence;

        internal static string BuildMappingName(int processId, string sessionId) =>
            FormattableString.Invariant(
                $"Local\\{HubConstants.PassthroughBrightnessBridgeMemoryRegionName}.{processId}.{sessionId}");

        internal SharedMemoryWriter(int process, string session)
        {
            // CreateNew fails if a region with this name already exists, so each session gets one
            // writer.
            mapping = MemoryMappedFile.CreateNew(
                BuildMappingName(process, session),
                Capacity,
                MemoryMappedFileAccess.ReadWrite);
            view = mapping.CreateViewAccessor(0, Capacity, MemoryMappedFileAccess.ReadWrite);
        }

        internal void Publish(SessionSnapshot state)
        {
            // Returning early leaves readers on their cached copy, because their sequence check
            // still matches.
            if (previous == state)
                return;
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(state);
            // Starting at 0, the first publish sets the sequence to 1; an odd value tells readers
            // a write is in progress.
            view.Write(0, ++sequence);
            Thread.MemoryBarrier();
            // A snapshot larger than 65520 bytes is not written. Its length is recorded as 0,
            // which makes readers return null for that sequence.
            if (bytes.Length > Capacity - Header)
            {
                view.Write(4, 0);
            }
            else
            {
                view.Write(4, bytes.Length);
                view.WriteArray(Header, bytes, 0, bytes.Length);
            }

            Thread.MemoryBarrier();
            // The second increment makes the sequence even again (1 becomes 2), marking the
            // payload as complete and consistent.
            view.Write(0, ++sequence);
            previous = state;
        }

        public void Dispose()
        {
            view.Dispose();
            mapping.Dispose();
        }
    }

    internal sealed class SharedMemoryReader : IDisposable
    {
        private readonly MemoryMappedFile mapping;
        private readonly MemoryMappedViewAccessor view;
        private readonly int process;
        private readonly string session;
        /// <summary>
        /// Sized to the largest payload the writer will store, so a valid length always fits.
        /// </summary>
        private readonly byte[] buffer = new byte[SharedMemoryWriter.Capacity - SharedMemoryWriter.Header];
        private SessionSnapshot? cached;
        /// <summary>
        /// Starts at -1, which never equals an even sequence, so the first successful read always
        /// deserializes.
        /// </summary>
        private int cachedSequence = -1;

        private SharedMemoryReader(int process, string session)
        {
            this.process = process;
            this.session = session;
            mapping = MemoryMappedFile.OpenExisting(
                SharedMemoryWriter.BuildMappingName(process, session),
                MemoryMappedFileRights.Read);
            view = mapping.CreateViewAccessor(0, SharedMemoryWriter.Capacity, MemoryMappedFileAccess.Read);
        }

        /// <summary>
        /// Returns null when the writer has not created the region yet or it cannot be opened, so
        /// callers can poll until it appears.
        /// </summary>
        internal static SharedMemoryReader? TryOpen(int process, string session)
        {
            try
            {
                return new SharedMemoryReader(process, session);
            }
            catch (Exception error) when (error is FileNotFoundException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }

        internal SessionSnapshot? Read()
        {
            // Up to four attempts are made; when the writer stays busy, the last good snapshot is
            // returned instead of blocking.
            for (int attempts = 0; attempts < 4; attempts++)
            {
                int before = view.ReadInt32(0);
                if ((before & 1) != 0)
                {
                    Thread.SpinWait(4);
                    continue;
                }
                // An unchanged even sequence means the payload has not moved, so the cached
                // snapshot is reused without parsing.
                if (before == cachedSequence)
                    return cached;
                Thread.MemoryBarrier();
                int length = view.ReadInt32(4);
                // A length of 0 is the writer's oversize marker and yields null.
                if (length <= 0 || length > buffer.Length)
                    return null;
                view.ReadArray(SharedMemoryWriter.Header, buffer, 0, length);
                Thread.MemoryBarrier();
                // If the sequence moved during the copy, the buffer may mix two writes, so it is
                // discarded and the read retried.
                if (before != view.ReadInt32(0))
                    continue;
                try
                {
                    SessionSnapshot? state = JsonSerializer.Deserialize<SessionSnapshot>(
                        buffer.AsSpan(0, length));
                    // The snapshot must declare protocol 1 and name this reader's process id and
                    // session, otherwise it is rejected.
                    if (state is not { Protocol: 1 } || state.ProcessId != process ||
                        state.Session != session)
                        return null;
                    cached = state;
                    cachedSequence = before;
                    return state;
                }
                catch (JsonException)
                {
                    return null;
                }
            }
            return cached;
        }

        public void Dispose()
        {
            view.Dispose();
            mapping.Dispose();
        }
    }

    internal sealed class DimOverlay : IDisposable
    {
        private ulong handle;

        /// <summary>
        /// Brightness is reported as 1 minus the overlay alpha; when there is no overlay or it is
        /// hidden, the view counts as undimmed.
        /// </summary>
        internal float Brightness
        {
            get
            {
                if (handle == 0 || !OpenVR.Overlay.IsOverlayVisible(handle))
                    return 1;
                float alpha = 0;
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.GetOverlayAlpha(handle, ref alpha));
                return 1 - alpha;
            }
        }

        internal ulong Handle => handle;

        internal void SetDimAmount(float brightness)
        {
            // Valid input is the closed range 0 to 1; NaN and infinities are rejected.
            if (!float.IsFinite(brightness) || brightness < 0 || brightness > 1)
                throw new ArgumentOutOfRangeException(nameof(brightness));

            // Full brightness needs no overlay, so the overlay is destroyed instead of being left
            // fully transparent.
            if (brightness >= 1)
            {
                Dispose();
                return;
            }

            if (handle == 0)
                CreateOverlay();

            // Alpha is the complement of brightness, for example brightness 0.3 gives alpha 0.7.
            OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlayAlpha(handle, 1 - brightness));
            OverlaySurface.CheckOverlayError(OpenVR.Overlay.ShowOverlay(handle));
        }

        private unsafe void CreateOverlay()
        {
            ulong created = 0;
            // The overlay key combines process id and a new Guid so that repeated creations never
            // collide.
            OverlaySurface.CheckOverlayError(OpenVR.Overlay.CreateOverlay(
                HubConstants.PassthroughBrightnessBridgeMemoryRegionName + "." +
                Environment.ProcessId.ToString() + "." + Guid.NewGuid().ToString("N"),
                "RealityPanel OpenXR Passthrough Brightness",
                ref created));
            try
            {
                // The highest sort order draws the dimming layer above other overlays.
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlaySortOrder(created, uint.MaxValue));
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlayInputMethod(created,
                    VROverlayInputMethod.None));
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlayFlag(created,
                    VROverlayFlags.VisibleInDashboard, true));
                // The identity rotation with m11 at -0.15 places the overlay 0.15 m along the
                // HMD's negative z axis.
                var identity = new HmdMatrix34_t
                {
                    m0 = 1, m5 = 1, m10 = 1, m11 = 15f / -100f,
                };
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlayTransformTrackedDeviceRelative(
                    created, OpenVR.k_unTrackedDeviceIndex_Hmd, ref identity));
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlayWidthInMeters(created, 1));
                uint pixel = 0xff000000;
                // A single 4-byte pixel, 1x1, is stretched over the 1 m overlay width.
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.SetOverlayRaw(created, (nint)(&pixel),
                    1, 1, 4));
                handle = created;
            }
            catch
            {
                // The handle is assigned only after every setup call succeeds; on failure the
                // half-built overlay is destroyed so it cannot leak.
                OpenVR.Overlay.DestroyOverlay(created);
                throw;
            }
        }

        public void Dispose()
        {
            if (handle != 0)
            {
                OverlaySurface.CheckOverlayError(OpenVR.Overlay.DestroyOverlay(handle));
                // Clearing the handle lets a later SetDimAmount create a new overlay, and makes
                // Brightness report 1.
                handle = 0;
            }
        }
    }
}
