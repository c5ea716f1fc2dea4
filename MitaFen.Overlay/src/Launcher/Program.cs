/*
 * Runs a self-test against an in-process PipeServer and reports the outcome as indented JSON in
 * the given directory, returning 0 on success and 1 on failure. A background pump answers queued
 * requests from a shared mutable state. Two flags change how it answers: hold defers one request
 * kind, and rejectExit refuses exit commands. The test sends many concurrent requests, drives a
 * HudClient through held and released requests and frame changes, then starts the UI thread. Every
 * check is recorded, and the first failing one throws into the catch that writes the failure
 * report.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using App;
using App.Host;
using Desktop;
using UiStrings = Localization.UiStrings;

namespace Launcher;

internal static class ProbeRunner
{
    internal static async Task<int> RunAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<object>();
        // Each result is added before any throw, so a failure report lists the failing check last
        // after all passed ones.
        void Check(string name, bool ok, object? details = null) { checks.Add(new { Name = name, Ok = ok, Details = details }); if (!ok) throw new InvalidOperationException(name); }
        string session = MitaFen.Shell.HubController.FormatGuid(Guid.NewGuid(), UiStrings.CM());
        // Both the server's lambda and the pump read state, so the later "with" reassignments are
        // what subsequent requests return.
        SessionSnapshot state = new(1, session, Environment.ProcessId, UiStrings.avm(), true, 1, new SessionState(true, false, UiStrings.Rw(), 0, UiStrings.Bx()), UiStrings.Bx(), 1, Stopwatch.GetTimestamp(), UiStrings.eT(), 0, false, UiStrings.Bx(), false);
        using PipeServer mailbox = new(session, () => state);
        using CancellationTokenSource stop = new();
        // Requests deferred while hold is 1 wait here uncompleted until the finally block drains
        // them.
        ConcurrentQueue<PipeServer.PendingRequest> held = new();
        int hold = 0;
        int rejectExit = 1;
        // The pump polls the mailbox and sleeps 1 ms when it is empty. Cancelling stop ends that
        // delay with OperationCanceledException, which is swallowed so awaiting the pump does not
        // throw.
        Task pump = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    if (mailbox.TryTakeNext(out PipeServer.PendingRequest request))
                    {
                        // Order matters: a held kind is deferred first, then exit is refused while
                        // rejectExit is 1, and anything else succeeds with the current state.
                        if (request.Request.Kind == UiStrings.avM() && Volatile.Read(ref hold) == 1) held.Enqueue(request);
                        else if (request.Request.Kind == UiStrings.ExitCommand() && Volatile.Read(ref rejectExit) == 1) request.Completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), UiStrings.BaG(), null));
                        else request.Completion.TrySetResult(new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), state));
                        continue;
                    }
                    await Task.Delay(1, stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
        try
        {
            try
            {
                PublisherTest.RunPublisherTest(Check);
                int calls = 0;
                // 12 workers send 80 requests each, which is 960 calls. Workers 0, 3, 6 and 9 send
                // a different command. A failed result throws before the count check is reached.
                var stopwatch = Stopwatch.StartNew(); await Task.WhenAll(Enumerable.Range(0, 12).Select(async worker =>
                {
                    for (int i = 0; i < 80; i++) { OperationResult result = await PipeProtocol.SendRequestAsync(Environment.ProcessId, session, worker % 3 == 0 ? UiStrings.CW() : UiStrings.StateCommand(), UiStrings.Bx(), 0, 3000); if (!result.Ok) throw new InvalidOperationException(result.Error); Interlocked.Increment(ref calls); }
                })); Check(UiStrings.avN(), calls == 960, new { Calls = calls, ElapsedMilliseconds = stopwatch.ElapsedMilliseconds }); Check(UiStrings.avn(), mailbox.Pending == 0);
                using (HudClient remote = new(Environment.ProcessId, session, _ => { }))
                {
                    // With hold set, 16 requests are sent. The loop waits up to 3000 ms for at
                    // least 8 of them to be held, then sends a control request to see whether
                    // other kinds are still answered.
                    Volatile.Write(ref hold, 1); Task<OperationResult>[] pending = Enumerable.Range(0, 16).Select(_ => remote.SendAsync(UiStrings.avM(), UiStrings.Bx(), 0)).ToArray();
                    bool controlOk = false; string controlDetails = UiStrings.Bx();
                    try
                    {
                        long deadline = Environment.TickCount64 + 3000;
                        while (held.Count < 8 && Environment.TickCount64 < deadline) await Task.Delay(10);
                        try { OperationResult control = await remote.SendAsync(UiStrings.DisableCommand(), UiStrings.Bx(), 0); controlOk = control.Ok; } catch (Exception ex) { controlDetails = ex.Message; }
                    }
                    finally
                    {
                        // Clearing hold before draining lets requests that arrive later be
                        // answered normally, so awaiting pending can finish.
                        Volatile.Write(ref hold, 0);
                        while (held.TryDequeue(out PipeServer.PendingRequest request)) request.Completion.TrySetResult(new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), null));
                        await Task.WhenAll(pending);
                    }
                    // A warning is expected after 3400 ms without a frame change. Bumping Frames
                    // and the timestamp should clear it within 400 ms, and with Enabled false it
                    // should stay clear.
                    Check(UiStrings.avO(), controlOk, controlDetails); await Task.Delay(3400); Check(UiStrings.avo(), remote.InputWarning.Contains(UiStrings.avP())); state = state with { Frames = state.Frames + 1, LastFrameTimestamp = Stopwatch.GetTimestamp() };
                    await Task.Delay(400); Check(UiStrings.avp(), remote.InputWarning.Length == 0); state = state with { State = UiStrings.avQ(), Enabled = false };
                    await Task.Delay(3400); Check(UiStrings.avq(), remote.InputWarning.Length == 0);
                }
                // The callback clears rejectExit, so exit commands sent afterwards succeed.
                bool uiOk = await MainWindow.StartStaThread(Environment.ProcessId, session, directory, () => Volatile.Write(ref rejectExit, 0));
                Check(UiStrings.avR(), uiOk);
                File.WriteAllText(Path.Combine(directory, UiStrings.auZ()), JsonSerializer.Serialize(new { Ok = true, Checks = checks }, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(directory, UiStrings.auZ()), JsonSerializer.Serialize(new { Ok = false, Checks = checks, Error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
                return 1;
            }
        }
        finally
        {
            // Cancelling before awaiting is required, because the pump loop only ends once stop is
            // cancelled.
            stop.Cancel();
            await pump;
        }
    }
}
