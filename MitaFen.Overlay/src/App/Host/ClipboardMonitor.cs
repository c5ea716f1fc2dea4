/*
 * Keeps a newest-first history of clipboard contents by polling a backend's sequence number from a
 * dedicated STA thread. Callers never touch the backend directly. They enqueue actions that the
 * worker drains at the start of each loop pass, so history changes, clipboard writes and clipboard
 * reads all run on that one thread. Every visible change, including a changed error text,
 * increments Revision. Items is swapped for a new array rather than modified, so readers can
 * compare revisions and take a snapshot. Signal wakes the worker early from its wait.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UiStrings = Localization.UiStrings;

namespace App.Host;

/// <summary>Polls the clipboard on its own STA thread and keeps a bounded history of what was copied.</summary>
sealed class ClipboardMonitor : IDisposable
{
	/// <summary>
	/// Process-wide instance, built on first use with the Windows backend and polling active.
	/// </summary>
	static readonly Lazy<ClipboardMonitor> shared = new(() => new ClipboardMonitor(null, false));

	readonly IClipboardBackend backend;
	readonly Thread worker;
	volatile bool stopping;
	volatile bool suspended;
	/// <summary>
	/// Incremented with Interlocked and read through Volatile.Read by Revision.
	/// </summary>
	int revision;
	/// <summary>
	/// Last clipboard sequence number handled, used only on the worker thread.
	/// </summary>
	uint sequence;

	internal static ClipboardMonitor Shared => shared.Value;

	internal static bool IsCreated => shared.IsValueCreated;

	internal int Revision => Volatile.Read(ref revision);

	internal ClipboardEntry[] Items => items;

	readonly AutoResetEvent wake = new(false);
	readonly ConcurrentQueue<Action> work = new();
	volatile ClipboardEntry[] items = Array.Empty<ClipboardEntry>();
	volatile bool textOnly = true;
	volatile int limit = 25;

	internal string Error { get; private set; } = UiStrings.Bx();

	internal ClipboardMonitor(IClipboardBackend backend = null, bool suspended = false)
	{
		this.backend = backend ?? new global::Desktop.WindowsClipboardBackend();
		this.suspended = suspended;
		worker = new Thread(Run) { IsBackground = true, Name = UiStrings.VX() };
		worker.SetApartmentState(ApartmentState.STA);
		worker.Start();
	}

	internal void SetSuspended(bool value)
	{
		suspended = value;
		Signal();
	}

	internal void SetTextOnlyAndLimit(bool textOnly, int limit)
	{
		this.textOnly = textOnly;
		// Only 25, 50 or 100 are kept, so 40 becomes 25; the worker trims the history to the new
		// limit on its next pass.
		this.limit = limit is 25 or 50 or 100 ? limit : 25;
		Signal();
	}

	internal Task<bool> AddEntryAsync(ClipboardEntry entry)
	{
		var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (stopping)
		{
			completion.SetResult(false);
			return completion.Task;
		}
		Enqueue(() =>
		{
			try
			{
				backend.WriteClipboard(entry);
				// Taking the sequence after this write keeps the next poll from capturing the same
				// entry again.
				sequence = backend.Sequence;
				// An image is still written to the clipboard, but it joins the history only when
				// images are allowed.
				if (entry.Image == null || !textOnly)
				{
					items = MergeItems(items, entry, limit);
					Interlocked.Increment(ref revision);
				}
				SetError(UiStrings.Bx());
				completion.SetResult(true);
			}
			catch (ExternalException)
			{
				SetError(UiStrings.awk());
				completion.SetResult(false);
			}
			catch (Exception)
			{
				SetError(UiStrings.arX());
				completion.SetResult(false);
			}
		});
		return completion.Task;
	}

	internal Task<bool> AddTextAsync(string text) => AddEntryAsync(new ClipboardEntry(Guid.NewGuid(), text, null));

	internal Task<string> GetCurrentTextAsync()
	{
		var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (stopping)
		{
			done.SetResult(null);
			return done.Task;
		}
		Enqueue(() =>
		{
			try
			{
				// Runs on the STA worker, and any failure yields null instead of a faulted task.
				done.SetResult(backend.ReadClipboard(true)?.Text);
			}
			catch
			{
				done.SetResult(null);
			}
		});
		return done.Task;
	}

	internal void Clear() => Enqueue(ClearItems);

	internal void RemoveItem(Guid id) =>
		Enqueue(() =>
		{
			items = items.Where(entry => entry.Id != id).ToArray();
			Interlocked.Increment(ref revision);
		});

	void Signal()
	{
		// Run disposes the event when it exits, so a late Set is ignored.
		try
		{
			wake.Set();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	void Enqueue(Action action)
	{
		// After Dispose, new work is discarded without running.
		if (stopping)
			return;
		work.Enqueue(action);
		Signal();
	}

	void SetError(string error)
	{
		// Revision moves only when the text really changes, so repeating the same error is not
		// counted as a change.
		if (Error == error)
			return;
		Error = error;
		Interlocked.Increment(ref revision);
	}

	/// <summary>Puts <paramref name="next"/> first, drops its duplicates and keeps at most <paramref name="limit"/> entries within 32 MiB.</summary>
	internal static ClipboardEntry[] MergeItems(ClipboardEntry[] items, ClipboardEntry next, int limit)
	{
		// bytes accumulates inside the TakeWhile predicate: an image costs width×height×4 and text
		// costs 2 per character. Two 2000×2000 images use 32,000,000 of 33,554,432, so a third
		// stops the list there and drops every later entry with it.
		long bytes = 0;
		// When next is text, older entries with equal text are removed; images are matched only by
		// Id.
		return items
			.Where(entry => entry.Id != next.Id && (next.Image != null || entry.Text != next.Text))
			.Prepend(next)
			.Take(limit)
			.TakeWhile(entry => (bytes += entry.Image is { } image ? (long)image.PixelWidth * image.PixelHeight * 4L : entry.Text.Length * 2) <= 32L * 1024 * 1024)
			.ToArray();
	}

	void Run()
	{
		// Starting from the current sequence means whatever is already on the clipboard is not
		// recorded.
		sequence = backend.Sequence;
		try
		{
			while (!stopping)
			{
				try
				{
					while (work.TryDequeue(out var action))
						action();

					// Applies a newly enabled text-only setting or a lowered limit to the existing
					// history.
					var kept = items.Where(IsAllowed).Take(limit).ToArray();
					if (kept.Length != items.Length)
					{
						items = kept;
						Interlocked.Increment(ref revision);
					}

					if (!suspended)
					{
						var current = backend.Sequence;
						if (current != sequence)
						{
							var entry = backend.ReadClipboard(textOnly);
							// The sequence advances even when nothing usable was read, so the same
							// content is not retried on every pass.
							sequence = current;
							if (entry != null)
							{
								items = MergeItems(items, entry, limit);
								Interlocked.Increment(ref revision);
							}
							SetError(UiStrings.Bx());
						}
					}
				}
				catch (ExternalException)
				{
					// Clipboard access failures are recorded, and the loop tries again on its next
					// pass.
					SetError(UiStrings.Vx());
				}
				catch (Exception)
				{
					SetError(UiStrings.VY());
				}
				// While suspended, the worker sleeps until Signal; otherwise it polls every 500
				// ms.
				wake.WaitOne(suspended ? -1 : 500);
			}
		}
		finally
		{
			wake.Dispose();
		}
	}

	public void Dispose()
	{
		// The worker finishes its current pass and then exits; Dispose does not wait for it.
		stopping = true;
		Signal();
	}

	void ClearItems()
	{
		items = Array.Empty<ClipboardEntry>();
		Interlocked.Increment(ref revision);
	}

	bool IsAllowed(ClipboardEntry entry) => !textOnly || entry.Image == null;
}
