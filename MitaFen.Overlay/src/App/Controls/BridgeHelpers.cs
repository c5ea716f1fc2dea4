/*
 * Runs a file import or export through a separate worker process joined to the host over a one-use
 * named pipe. On the host, ExecuteCapabilityAsync checks the request, starts the worker with the
 * pipe name and the host's process id, and checks that the pipe client is that worker. It then
 * sends one request frame and waits for one result frame. On the worker, RunPipeSessionAsync
 * checks that the pipe server is the expected owner, shows the file dialog and hands the chosen
 * path to ProcessExportFileAsync. Both sides use WriteFrameAsync and ReadFrameAsync, which send a
 * 4-byte length and then a JSON payload.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using MitaFen.UpdateCore;

namespace App.Controls;

internal static class BridgeHelpers
{
    /// <summary>
    /// Limit on the JSON text itself, measured as UTF-8 bytes: 64 × 1024 = 65536.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Limit on one pipe frame's payload, 524288 bytes, which leaves room for the JSON text plus
    /// the record around it.
    /// </summary>
    private const int MaximumFrameBytes = 512 * 1024;
    /// <summary>
    /// Gets the process id of the client connected to a pipe server handle, so the host can match
    /// it to the worker it launched.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint handle, out uint process);
    /// <summary>
    /// The worker uses this to get the process id of the server behind its pipe and compare it with
    /// the owner id it was given.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint handle, out uint process);
    /// <summary>
    /// When Export is true, Text is written to the chosen file. When it is false, the file is read
    /// and Text is null.
    /// </summary>
    internal sealed record ExportRequest(bool Export, string Name, string? Text);
    /// <summary>
    /// Cancelled means the user closed the dialog without a path. A non-null Error makes the host
    /// report failure.
    /// </summary>
    internal sealed record ExportResult(bool Cancelled, string? Name = null, string? Text = null, string? Error = null);
    /// <summary>
    /// Throws InvalidDataException unless the marker and operation match the expected constants. A
    /// missing name falls back to a default. An export without a "text" property fails in
    /// GetProperty.
    /// </summary>
    internal static ExportRequest ParseExportRequest(JsonElement root)
    {
        if (root.GetProperty("marker").GetString() != Product.PrototypeProvider) throw new InvalidDataException(Product.PrototypeNotOverride);
        string? operation = root.GetProperty("operation").GetString();
        if (operation is not (Product.PrototypeImport or Product.PrototypeExport)) throw new InvalidDataException(Product.PrototypeNotOverride);
        string file = root.TryGetProperty("name", out JsonElement nameElement) ? nameElement.GetString() ?? Product.PrototypeMod : Product.PrototypeMod;
        // Accepts names of 1 to 120 characters with no invalid file-name characters, so the name
        // can only seed the dialog and never holds a directory part.
        if (file.Length is < 1 or > 120 || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Rejected unsafe file prototype name.");
        string? text = operation == Product.PrototypeExport ? root.GetProperty("text").GetString() : null;
        if (operation == Product.PrototypeExport) ValidateJsonText(text!);
        return new ExportRequest(operation == Product.PrototypeExport, file, text);
    }
    /// <summary>
    /// Checks the size before parsing, so oversized text is never parsed. Parse throws
    /// JsonException on malformed text or nesting deeper than 32. The document is disposed at once,
    /// since only the parse result matters.
    /// </summary>
    internal static void ValidateJsonText(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException(Product.PrototypeTooLarge);
        using JsonDocument _ = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
    }
    internal static async Task<CapabilityResult> ExecuteCapabilityAsync(CapabilityRequest request, CancellationToken ct)
    {
            ExportRequest provider = ParseExportRequest(request.Parameters);
            // A fresh GUID suffix gives each call its own pipe name, and the worker refuses names
            // without the prefix.
            string name = Product.PrototypeNamePrefix + Guid.NewGuid().ToString("N");
            using NamedPipeServerStream pipe = ExtensionProcess.BridgePipe(name, null);
            var startInfo = new ProcessStartInfo(ProcessLaunchMode.Executable(Path.Combine(AppContext.BaseDirectory, Product.WorkerExecutable)))
            { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, CreateNoWindow = true };
            // The worker receives the host argument, the pipe name and this process's id, and
            // checks the id against the pipe server.
            foreach (string argument in new[] { Product.PrototypeHostArgument, name, Environment.ProcessId.ToString() }) startInfo.ArgumentList.Add(argument);
            using Process process = ExtensionWorkerLaunch.Start(startInfo);
            try
            {
                // The 10-second limit covers only the wait for the worker to connect. Later reads
                // and writes use only the caller's token.
                using var started = CancellationTokenSource.CreateLinkedTokenSource(ct);
                started.CancelAfter(10000);
                await pipe.WaitForConnectionAsync(started.Token);
                // Checks that the pipe client is the process just started and not some other
                // process that took the name.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint client) || client != process.Id) throw new IOException(Product.ExtensionBridgeMismatch);
                ExtensionWorkerLaunch.ValidateProcess(process);
                await WriteFrameAsync(pipe, provider, ct);
                var result = await ReadFrameAsync<ExportResult>(pipe, ct);
                if (result.Error is not null) return new(false, ExtensionJson.Empty, result.Error);
                return new(true, ExtensionJson.Value(result), null);
            }
            finally { pipe.Dispose(); try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch (TimeoutException) { process.Kill(); await process.WaitForExitAsync(); } }
    }
    internal static async Task<int> RunPipeSessionAsync(string name, int owner)
    {
            // Exit code 2 means refused before connecting; exit code 3 means the server was not
            // the owner.
            if (ElevationHelper.IsAdministrator || !name.StartsWith(Product.PrototypeNamePrefix, StringComparison.Ordinal)) return 2;
            using var pipe = new NamedPipeClientStream(Product.ExtensionPipeServer, name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.ConnectAsync(10000);
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint server) || server != owner) return 3;
            ExportRequest provider = await ReadFrameAsync<ExportRequest>(pipe, CancellationToken.None);
            using var cancelled = new CancellationTokenSource();
            // The watcher runs alongside the dialog so that a closed or broken pipe cancels the
            // dialog instead of leaving it open.
            Task deadline = Task.Run(WatchPipeAsync);
            ExportResult result;
            try
            {
                if (provider.Export) ValidateJsonText(provider.Text!);
                string? path = await PrototypeFileDialog.ShowAsync(provider.Export, provider.Name, cancelled.Token);
                result = path is null ? new ExportResult(true) : await ProcessExportFileAsync(provider, path, cancelled.Token);
            }
            catch (OperationCanceledException) { return 0; }
            catch (Exception error) { result = new ExportResult(false, Error: error.Message); }
            try { await WriteFrameAsync(pipe, result, cancelled.Token); }
            finally { cancelled.Cancel(); await deadline; }
            return 0;

            async Task WatchPipeAsync()
            {
                // The host sends nothing after the request, so this read finishes only when the
                // pipe closes or fails.
                try { await pipe.ReadAsync(new byte[1], cancelled.Token); }
                catch (IOException) { }
                catch (OperationCanceledException) { }
                finally { cancelled.Cancel(); }
            }
    }
    internal static async Task<ExportResult> ProcessExportFileAsync(ExportRequest request, string path, CancellationToken ct)
    {
        if (!Path.GetExtension(path).Equals(Product.PrototypeExtension, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Product.PrototypeExportMustBeJson);
        ExtensionPackage.RejectLinks(path);
        if (!request.Export)
        {
            await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            // For a 65536-byte file the check passes. The read loop fills at most 65537 bytes, so
            // a file that grows after the length check is still caught at the second check.
            if (source.Length > MaximumBytes) throw new InvalidDataException(Product.PrototypeTooLarge);
            byte[] bytes = new byte[MaximumBytes + 1];
            int rawLength = 0;
            while (rawLength < bytes.Length)
            {
                int read = await source.ReadAsync(bytes.AsMemory(rawLength), ct);
                if (read == 0) break;
                rawLength += read;
            }
            if (rawLength > MaximumBytes) throw new InvalidDataException(Product.PrototypeTooLarge);
            // Strict UTF-8 decoding throws on invalid bytes. The leading BOM is trimmed before the
            // JSON check.
            string contents = new UTF8Encoding(false, true).GetString(bytes, 0, rawLength).TrimStart('\uFEFF');
            ValidateJsonText(contents);
            return new ExportResult(false, Path.GetFileName(path), contents);
        }
        ValidateJsonText(request.Text!);
        // The temporary file goes in the target's own directory, so File.Move replaces the target
        // in one step on the same volume.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!, Product.PrototypeTemporaryPrefix + Guid.NewGuid().ToString("N") + Product.TemporarySuffix);
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(request.Text!), ct);
                // Flush(true) pushes the data to disk before the move, so the renamed file is
                // complete.
                stream.Flush(true);
            }
            ct.ThrowIfCancellationRequested();
            // If this move succeeds, the temporary file no longer exists. If anything fails
            // earlier, the finally block deletes it.
            File.Move(temporary, path, true);
            return new ExportResult(false, Path.GetFileName(path));
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static async Task WriteFrameAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, ExtensionJson.Options);
        if (payload.Length > MaximumFrameBytes) throw new InvalidDataException(Product.ExtensionFrameTooLarge);
        // The length prefix uses this machine's byte order. A 300-byte payload is sent as those 4
        // bytes followed by the 300 payload bytes.
        await stream.WriteAsync(BitConverter.GetBytes(payload.Length), ct);
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }
    private static async Task<T> ReadFrameAsync<T>(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        int length = BitConverter.ToInt32(header);
        // Rejects a zero, negative or oversized length before allocating, so a bad header cannot
        // force a large buffer.
        if (length is < 1 or > MaximumFrameBytes) throw new InvalidDataException(Product.ExtensionFrameTooLarge);
        byte[] payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return JsonSerializer.Deserialize<T>(payload, ExtensionJson.Options) ?? throw new InvalidDataException(Product.ExtensionFrameEmpty);
    }
}
