/*
 * Serves commands over two current-user named pipes: a shared one with up to eight instances and a
 * dedicated control one with up to two. Each accept loop takes a semaphore slot before creating a
 * pipe instance, then hands the connected pipe and its slot to ConnectionWorker. TryTakeNext takes
 * queued requests from the control queue first. Dispose stops both loops and fails whatever is
 * still queued.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using App.Host;

namespace Launcher;

internal sealed partial class PipeServer : IDisposable
{
	private int normalCount;
	private int controlCount;
	private readonly Func<SessionSnapshot> state;
	private readonly Action<string>? log;
	private readonly string session;
	private readonly string pipeName;
	private readonly Action? notify;
	private readonly ConcurrentQueue<PendingRequest> normal = new();
	private readonly ConcurrentQueue<PendingRequest> control = new();
	private readonly CancellationTokenSource stop = new();
	private readonly SemaphoreSlim connections = new(8);
	private readonly SemaphoreSlim controlConnections = new(2);
	private readonly ConcurrentDictionary<Guid, Task<OperationResult>> requests = new();
	private readonly ConcurrentQueue<Guid> completed = new();

	internal PipeServer(string session, Func<SessionSnapshot> state, Action<string>? log = null, Action? notify = null)
	{
		this.session = session;
		this.state = state;
		this.log = log;
		this.notify = notify;
		pipeName = PipeProtocol.BuildChannelName(Environment.ProcessId, session);
		// Both loops start without being awaited and run until stop is cancelled.
		AcceptLoop(false);
		AcceptLoop(true);
	}

	private async Task AcceptLoop(bool urgent)
	{
		var slots = urgent ? controlConnections : connections;
		bool recovering = false;
		try
		{
			while (!stop.IsCancellationRequested)
			{
				// Taking the slot before creating the pipe keeps the number of live instances
				// within the instance limit set below.
				await slots.WaitAsync(stop.Token).ConfigureAwait(false);
				NamedPipeServerStream? pipe = null;
				bool own = false;
				try
				{
					string name = pipeName + (urgent ? Localization.UiStrings.DedicatedPipeSuffix() : Localization.UiStrings.SharedPipeSuffix());
					var direction = PipeDirection.InOut;
                    int instances = urgent ? 2 : 8;
                    pipe = new(name, direction, instances, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
					await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
					// The recovering flag logs only the first transport error and the next
					// successful connection, so repeated failures every 200 ms don't flood the
					// log.
					if (recovering) { log?.Invoke("Commands channel recovered"); recovering = false; }
					// From here ConnectionWorker owns the pipe and the slot, so the finally block
					// no longer disposes or releases them.
					own = true;
					_ = ConnectionWorker(pipe, slots);
				}
				catch (IOException exception)
				{
					if (!recovering) { log?.Invoke("Commands channel transport error: " + exception.Message); recovering = true; }
					await Task.Delay(200, stop.Token).ConfigureAwait(false);
				}
				finally { if (!own) { pipe?.Dispose(); slots.Release(); } }
			}
		}
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) { }
	}

	internal bool TryTakeNext(out PendingRequest item)
	{
		// The control queue is checked first, so control requests are served before any normal
		// ones still waiting.
		if (control.TryDequeue(out item!))
		{
			Interlocked.Decrement(ref controlCount);
			return true;
		}
		if (normal.TryDequeue(out item!))
		{
			Interlocked.Decrement(ref normalCount);
			return true;
		}
		return false;
	}

	internal int Pending => Volatile.Read(in normalCount) + Volatile.Read(in controlCount);

	public void Dispose()
	{
		// Completing each drained request with a failure result keeps its awaiter from waiting
		// forever once the loops stop.
		stop.Cancel();
		while (TryTakeNext(out var item)) item.Completion.TrySetResult(new(false, "Unknown", "Remote control stopped.", null));
	}

	internal sealed record PendingRequest(SessionMessage Request, TaskCompletionSource<OperationResult> Completion);
}
