/*
 * Declares the nested records and classes the controller uses to track extension text edits,
 * extension creation, hint keys and pending view requests. It also declares a worker that runs on
 * its own thread and takes animation frame states, each paired with a bitmap completion, from a
 * one-slot queue. Each pending view request can be claimed by only one caller.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using App.Host;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using Debug = System.Diagnostics.Debug;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;

namespace MitaFen.Shell
{
    internal sealed partial class HubController : IHeadsetSession, IDisposable
    {
        sealed partial record SurfaceContact;
        sealed record ExtensionTextState(
            string Key,
            string Field,
            ExtensionFormState Form,
            TextEditBuffer Buffer,
            JsonElement Original,
            ViewContext Context,
            bool KeyboardWasOpen,
            ManagementViewContext? Management = null);
        sealed record ExtensionCreation(
            string Extension,
            string Type,
            Guid Workspace,
            Guid Activation,
            string Kind,
            string Contribution,
            Task<Guid> Result,
            string PackageHash);
        readonly record struct HintKey(
            string Content,
            ThemeDefinition Theme,
            long Language,
            string Background,
            BitmapSource? Icon);
        sealed class PendingViewRequest
        {
            public readonly ExtensionViewRequest Request;
            /// <summary>
            /// Continuations run asynchronously, so code awaiting the result does not run inline on
            /// the thread that completes it.
            /// </summary>
            public readonly TaskCompletionSource<CapabilityResult> Completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// 0 means unclaimed and 1 means claimed; only TryClaim changes it.
            /// </summary>
            int claimed;

            public PendingViewRequest(ExtensionViewRequest request)
            {
                Request = request;
            }

            /// <summary>
            /// Atomically swaps 0 for 1. The first caller gets true and every later caller gets
            /// false, even when the calls race across threads.
            /// </summary>
            public bool TryClaim() => Interlocked.CompareExchange(ref claimed, 1, 0) == 0;
        }
        sealed record AnimationFrameState(
            string Current,
            string? Previous,
            double Progress,
            double Time,
            Vector3 Eye,
            bool Reduced);
        sealed partial class BitmapWorker : IDisposable
        {
            readonly Thread worker;
            /// <summary>
            /// With a capacity of 1, Add blocks while a job is still queued, so at most one frame
            /// job waits at a time.
            /// </summary>
            readonly BlockingCollection<(AnimationFrameState Key,
                TaskCompletionSource<BitmapSource?> Completion)> jobs =
                new(1);

            public BitmapWorker()
            {
                // A background thread does not keep the process alive on exit.
                worker = new Thread(ProcessJobs)
                {
                    IsBackground = true,
                    Name = "MitaFen.TabTransition"
                };
                // The apartment state must be set before Start. STA lets WPF objects be created on
                // this thread.
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
            }
        }
    }
}
