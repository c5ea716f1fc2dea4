/*
 * Runs a background loop for the given sandbox, started on construction, and names its pipe with a
 * fresh GUID so each instance is unique. DisposeAsync cancels the shared token, waits for the loop
 * to finish, then frees the token source.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MitaFen.Extensions;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class ExtensionLoopbackHttp : IAsyncDisposable
{
    internal string PipeName { get; } = "MitaFen.LoopbackHttp." + Guid.NewGuid().ToString("N");
    readonly ExtensionSandbox sandbox; readonly CancellationTokenSource stop = new(); readonly Task runner;
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);
    internal ExtensionLoopbackHttp(ExtensionSandbox sandbox) { this.sandbox = sandbox; runner = Task.Run(Run); }
    public async ValueTask DisposeAsync()
    { stop.Cancel(); await runner; stop.Dispose(); }
}
