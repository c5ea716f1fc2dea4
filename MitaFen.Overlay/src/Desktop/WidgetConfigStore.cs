/*
 * Holds the widget definitions in memory and on disk as JSON. The constructor loads and validates
 * the file, renaming two specific kind-and-name combinations, or seeds two default definitions
 * when no file exists. Any load failure leaves an empty configuration and sets LoadError, which
 * then blocks every write. Load and Capture hand out deep copies, and Capture pairs its copy with
 * the revision that SaveAsync checks, so a save based on stale data is refused. writeGate
 * serializes writers, while gate guards only the in-memory swap of data and revision.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Host;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace Desktop;

/// <summary>Widget definitions persisted as JSON, written through a temporary file and counted by revision.</summary>
sealed class WidgetConfigStore : IWidgetConfigurationStore
{
	static readonly Lazy<WidgetConfigStore> shared = new(() => new WidgetConfigStore(Path.Combine(global::App.Controls.Roots.Root, UiStrings.Cp())));

	readonly string path;
	int revision;
	/// <summary>
	/// Compact JSON of the configuration last known to be on disk, used to skip writes that would
	/// change nothing.
	/// </summary>
	string savedContent;

	internal static WidgetConfigStore Shared => shared.Value;

	public int Revision => Volatile.Read(ref revision);

	readonly object gate = new();
	readonly object writeGate = new();
	WidgetConfiguration data = new();

	internal string LoadError { get; private set; } = UiStrings.Bx();

	internal WidgetConfigStore(string path)
	{
		this.path = path;
		try
		{
			if (File.Exists(path))
			{
				// A JSON null becomes InvalidDataException and is handled by the catch below like
				// any other load failure.
				data = JsonSerializer.Deserialize<WidgetConfiguration>(File.ReadAllText(path)) ?? throw new InvalidDataException();
				data.Validate();
				// Taken before the renames, so a renamed configuration differs from it and really
				// gets written.
				savedContent = JsonSerializer.Serialize(data);
				var renamed = false;
				foreach (var definition in data.Definitions)
				{
					string name;
					if (definition.Kind == UiStrings.fo() && definition.Name == UiStrings.awi())
						name = UiStrings.fm();
					else if (definition.Kind == UiStrings.eq() && definition.Name == UiStrings.awJ())
						name = UiStrings.fM();
					else
						name = definition.Name;

					if (name != definition.Name)
					{
						definition.Name = name;
						renamed = true;
					}
				}
				if (renamed)
					Save(data);
			}
			else
			{
				data.Definitions.Add(new WidgetDefinition
				{
					Name = UiStrings.fm(),
					Buttons =
					[
						new WidgetButton { Label = UiStrings.fP(), Chord = UiStrings.fp() },
						new WidgetButton { Label = UiStrings.Gl(), Chord = UiStrings.GM() },
						new WidgetButton { Label = UiStrings.Gm(), Chord = UiStrings.GN() },
					],
				});
				data.Definitions.Add(new WidgetDefinition { Kind = UiStrings.eq(), Name = UiStrings.fM(), Text = UiStrings.awj() });
				Save(data);
			}
		}
		catch (Exception)
		{
			LoadError = UiStrings.awK();
			data = new WidgetConfiguration();
		}
	}

	/// <summary>
	/// Deep copy by JSON round trip, so callers never share objects with the stored data.
	/// </summary>
	static WidgetConfiguration Copy(WidgetConfiguration configuration) =>
		JsonSerializer.Deserialize<WidgetConfiguration>(JsonSerializer.Serialize(configuration));

	public WidgetConfiguration Load()
	{
		WidgetConfiguration current;
		lock (gate)
			current = data;
		return Copy(current);
	}

	internal Launcher.WidgetState Capture()
	{
		WidgetConfiguration current;
		int currentRevision;
		lock (gate)
		{
			current = data;
			// Read under gate together, so the copy and the revision describe the same state.
			currentRevision = revision;
		}
		return new Launcher.WidgetState(Copy(current), currentRevision);
	}

	public void Save(WidgetConfiguration configuration)
	{
		lock (writeGate)
			Write(configuration);
	}

	/// <summary>Saves only if nothing was written since <paramref name="expectedRevision"/>; yields the new revision.</summary>
	internal Task<int> SaveAsync(WidgetConfiguration configuration, int expectedRevision) =>
		Task.Run(() =>
		{
			lock (writeGate)
			{
				// If another write happened since Capture, the task faults with
				// InvalidOperationException instead of overwriting that write.
				if (expectedRevision != Revision)
					throw new InvalidOperationException(UiStrings.Bah());
				Write(configuration);
				// An unchanged configuration is not rewritten, so the same revision comes back.
				return Revision;
			}
		});

	void Write(WidgetConfiguration configuration)
	{
		// Copying first keeps later changes by the caller out of the stored data.
		configuration = Copy(configuration);
		configuration.Validate();
		// Every chord must parse, and a bad one throws before the file is touched.
		foreach (var button in configuration.Definitions.SelectMany(definition => definition.Buttons))
			HotkeyParser.ParseChord(button.Chord);

		// A file the constructor failed to read is never overwritten.
		if (LoadError.Length > 0)
			throw new InvalidDataException(LoadError);

		var content = JsonSerializer.Serialize(configuration);
		// Compares compact JSON with savedContent, although the file itself is written indented.
		if (File.Exists(path) && savedContent == content)
			return;

		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// Writing a side file and then moving it over the target leaves the previous file in place
		// if the write fails.
		File.WriteAllText(path + UiStrings.CR(), JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
		File.Move(path + UiStrings.CR(), path, true);
		savedContent = content;
		// Readers holding gate never see data and revision out of step.
		lock (gate)
		{
			data = configuration;
			Interlocked.Increment(ref revision);
		}
	}
}
