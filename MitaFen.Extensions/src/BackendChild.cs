using System.ComponentModel;
using System.Diagnostics;

namespace MitaFen.Extensions;

/// <summary>
/// One started backend executable with redirected standard streams: Input and Output carry the
/// framed protocol, Error is drained by the caller.
/// </summary>
internal sealed class BackendChild : IDisposable
{
    private BackendChild(Process process) => Process = process;

    internal Process Process { get; }
    internal Stream Input => Process.StandardInput.BaseStream;
    internal Stream Output => Process.StandardOutput.BaseStream;
    internal StreamReader Error => Process.StandardError;

    /// <summary>
    /// Starts the executable in workingDirectory, adds it to job and then awaits register. With
    /// packaged set, the executable must be a file inside workingDirectory reached without links.
    /// A failure after the start ends the process.
    /// </summary>
    internal static async Task<BackendChild> StartAsync(string executable, string workingDirectory, string[] arguments,
        WorkerJob job, Func<Process, CancellationToken, Task> register, CancellationToken ct, bool packaged)
    {
        ct.ThrowIfCancellationRequested();
        if (packaged && !File.Exists(ExtensionPackage.Resolve(workingDirectory, Path.GetRelativePath(workingDirectory, executable).Replace('\\', '/'))))
            throw new FileNotFoundException("backend_executable_missing", executable);
        var info = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        var child = new BackendChild(Process.Start(info) ?? throw new IOException("backend_start_failed"));
        try
        {
            job.Add(child.Process);
            await register(child.Process, ct);
            return child;
        }
        catch
        {
            child.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Kills the process tree if it still runs, then closes the streams.
    /// </summary>
    public void Dispose()
    {
        try { if (!Process.HasExited) Process.Kill(true); }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
        Process.Dispose();
    }
}
