/*
 * Runs at most one long-running file operation at a time, driven by a "begin", "take" and "cancel"
 * protocol read from the request's "operation" property. "begin" starts the operation on the
 * thread pool and returns a new id. Later calls must present that id: "take" polls until the
 * operation finishes and then releases it, while "cancel" signals the token. CloseAsync cancels
 * and waits for any running operation, then resets the state so the old id no longer matches.
 */
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

internal sealed class ExtensionFileRequests {
    private readonly object sync = new();
    private Guid id;
    private CancellationTokenSource? cancellation;
    private Task<CapabilityResult>? pending;
    private bool cancelled;

    internal CapabilityResult Request(JsonElement data, Func<CancellationToken, Task<CapabilityResult>> execute) {
        // GetProperty throws when "operation" is absent.
        var operation = data.GetProperty("operation").GetString();
        lock (sync) {
            if (operation == "begin") {
                // A cancelled operation that has finished is discarded here, so a new begin is not
                // blocked by a result nobody took.
                if (cancelled && pending?.IsCompleted == true) { pending = null; cancellation!.Dispose(); cancellation = null; }
                if (pending is not null) return new(false, ExtensionJson.Empty, "file_dialog_busy");
                cancelled = false; id = Guid.NewGuid();
                cancellation = new CancellationTokenSource();
                var token = cancellation.Token;
                // Cancellation and any other exception are turned into failed results, so the task
                // itself never faults and the GetResult call below does not throw.
                pending = Task.Run(async () => { try { return await execute(token); } catch (OperationCanceledException) { return new CapabilityResult(false, ExtensionJson.Empty, "cancelled"); } catch (Exception ex) { return new CapabilityResult(false, ExtensionJson.Empty, ex.Message); } });
                return new(true, ExtensionJson.Value(new { id, status = "pending" }), null);
            }
            if (!data.TryGetProperty("id", out var property) || !property.TryGetGuid(out var requestedId) || requestedId != id || pending is null) return new(false, ExtensionJson.Empty, "file_request_missing");
            // Cancel leaves the task in place, so a later take still returns its final, usually
            // "cancelled", result.
            if (operation == "cancel") { cancelled = true; cancellation!.Cancel(); return new(true, ExtensionJson.Value(new { id, status = "cancelling" }), null); }
            if (operation != "take") return new(false, ExtensionJson.Empty, "invalid_request");
            if (!pending.IsCompleted) return new(true, ExtensionJson.Value(new { id, status = "pending" }), null);
            // The task has already completed at this point, so GetResult does not block while the
            // lock is held.
            var completed = pending.GetAwaiter().GetResult();
            pending = null; cancellation!.Dispose(); cancellation = null;
            return new(true, ExtensionJson.Value(new { id, status = "completed", result = completed }), null);
        }
    }

    internal async Task CloseAsync() {
        Task<CapabilityResult>? active;
        lock (sync) { cancellation?.Cancel(); active = pending; }
        // The await happens outside the lock, because a lock statement cannot contain an await.
        if (active is not null) await active;
        lock (sync) { pending = null; cancellation?.Dispose(); cancellation = null; id = Guid.Empty; }
    }
}
