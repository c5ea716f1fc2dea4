using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using App.Host;

namespace Launcher;

internal sealed partial class PipeServer
{
	/// <summary>
	/// Serves one client connection: each frame is a SessionMessage, queued for the UI thread and
	/// answered with its OperationResult. A message id seen before gets the first answer again, so
	/// a retried request is not run twice. The pipe and the slot are released when the client
	/// disconnects or the server stops.
	/// </summary>
	private async Task ConnectionWorker(NamedPipeServerStream pipe, SemaphoreSlim slots)
	{
		bool urgent = slots == controlConnections;
		try
		{
			while (!stop.IsCancellationRequested && pipe.IsConnected)
			{
				SessionMessage message = await PipeProtocol.ReadFrameAsync<SessionMessage>(pipe, stop.Token).ConfigureAwait(false);
				OperationResult result;
				if (message.Protocol != PipeProtocol.Version || message.Session != session)
					result = new(false, "", "Remote control session mismatch.", state());
				else
				{
					var completion = new TaskCompletionSource<OperationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
					Task<OperationResult> pending = requests.GetOrAdd(message.Id, completion.Task);
					if (pending == completion.Task)
					{
						if (urgent) { control.Enqueue(new(message, completion)); Interlocked.Increment(ref controlCount); }
						else { normal.Enqueue(new(message, completion)); Interlocked.Increment(ref normalCount); }
						notify?.Invoke();
						// A stopped server answers instead of leaving the client waiting.
						if (stop.IsCancellationRequested) completion.TrySetResult(new(false, "Unknown", "Remote control stopped.", null));
					}
					result = await pending.WaitAsync(stop.Token).ConfigureAwait(false);
					Remember(message.Id);
				}
				await PipeProtocol.WriteFrameAsync(pipe, result, stop.Token).ConfigureAwait(false);
			}
		}
		catch (EndOfStreamException) { }
		catch (IOException exception) { log?.Invoke("Commands channel connection error: " + exception.Message); }
		catch (InvalidDataException exception) { log?.Invoke("Commands channel rejected a frame: " + exception.Message); }
		catch (System.Text.Json.JsonException exception) { log?.Invoke("Commands channel rejected a frame: " + exception.Message); }
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) { }
		finally
		{
			pipe.Dispose();
			try { slots.Release(); } catch (ObjectDisposedException) { }
		}
	}

	/// <summary>
	/// Keeps the answers of the last 256 requests for retries and forgets older ones.
	/// </summary>
	private void Remember(Guid id)
	{
		completed.Enqueue(id);
		while (completed.Count > 256 && completed.TryDequeue(out Guid old))
			requests.TryRemove(old, out _);
	}
}
