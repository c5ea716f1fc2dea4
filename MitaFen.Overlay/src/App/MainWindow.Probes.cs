/*
 * Nested helper classes of MainWindow, each holding the state that one handler or predicate closes
 * over. ExtensionInstallChecks tests the order of items in the extension manager list and whether
 * a copied instance has gone from the catalog. ManagementPageProbe drives a management page over
 * the pipe protocol, records each pass or fail check in a results file and saves PNG screenshots.
 * DebugCommandHandlers serve the debug enable, disable and export buttons. ApplicationHost runs a
 * WPF Application whose Startup handler gets the host, app and window through an
 * ApplicationStartup instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using Localization;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;

namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
	private sealed partial class ExtensionInstallChecks
	{
		/// <summary>
		/// Each predicate is built once and cached in a field through ??=. Only when the copied
		/// item is listed are the two indexes compared. FindIndex gives -1 for a missing item, so a
		/// missing legacy item counts as coming before a present first item.
		/// </summary>
		internal bool IsLegacyBeforeFirst()
		{
			if (Driver.GetManagerItems().Any(CopiedItemFilter ??= new Func<ListBoxItem, bool>(MatchesCopiedId)))
			{
				var legacyIndex = Driver.GetManagerItems().ToList().FindIndex(LegacyItemFilter2 ??= new Predicate<ListBoxItem>(MatchesLegacyItemId));
				return legacyIndex < Driver.GetManagerItems().ToList().FindIndex(ClosingItemPredicate ??= new Predicate<ListBoxItem>(MatchesFirstItemId));
			}
			return false;
		}

		internal bool MatchesCopiedId(ListBoxItem item)
		{
			// An item's automation id is the HN prefix followed by the instance Id as text, so a
			// match needs the exact same Id string.
			return AutomationProperties.GetAutomationId(item) == UiStrings.HN() + copied.Id.ToString();
		}

		internal bool MatchesLegacyItemId(ListBoxItem item)
		{
			return AutomationProperties.GetAutomationId(item) == UiStrings.HN() + legacyInstance.Id.ToString();
		}

		internal bool MatchesFirstItemId(ListBoxItem item)
		{
			return AutomationProperties.GetAutomationId(item) == UiStrings.HN() + first.Id.ToString();
		}

		internal bool MatchesLegacyItemIdCheck(ListBoxItem item)
		{
			return AutomationProperties.GetAutomationId(item) == UiStrings.HN() + legacyInstance.Id.ToString();
		}

		internal bool MatchesFirstItemIdCheck(ListBoxItem item)
		{
			return AutomationProperties.GetAutomationId(item) == UiStrings.HN() + first.Id.ToString();
		}

		internal bool MatchesCopiedName(TextBlock text)
		{
			return text.Text == copied.Name;
		}

		internal bool PopupContainsCopiedName()
		{
			// Walks every TextBlock under the popup's child with the shared filter cached in
			// DelegateCache, which is created on first use.
			return FindAncestors<TextBlock>(popup.Child).Any(DelegateCache.TextBlockFilterSeven ??= new Func<TextBlock, bool>(DelegateCache.Instance.HasAsTText));
		}

		internal bool HasCopiedId(ExtensionInstance instance)
		{
			return instance.Id == copied.Id;
		}

		internal bool IsPopupClosedAndUnique()
		{
			// An open popup always gives false. Once it is closed, All returns true for an empty
			// catalog, and otherwise only if no instance carries the copied Id.
			if (!popup.IsOpen)
				return Driver.GetExtensionState().Catalog.Instances.All(CopiedInstanceFilter ??= new Func<ExtensionInstance, bool>(IsNotCopied));
			return false;
		}

		internal bool IsNotCopied(ExtensionInstance instance)
		{
			return instance.Id != copied.Id;
		}

		internal bool HasFirstId(ExtensionInstance instance)
		{
			return instance.Id == first.Id;
		}
	}

	private sealed class ManagementPageProbe
	{
		public List<string> checks;
		public string output;
		public Window window;
		public double font;
		public int invokes;
		public Process owner;
		public string session;
		public ManagementPageSnapshot shown;
		public ManagementPage editor;
		public Func<UiNode, bool> UiNodeFilter;

		internal void LogCheck(bool passed, string message)
		{
			// The whole results file is rewritten on each call, so it lists every check so far,
			// the failing one included, before the exception stops the run.
			checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
			File.WriteAllLines(Path.Combine(output, UiStrings.ResultsFileName()), checks);
			if (!passed)
				throw new InvalidOperationException(message);
		}

		/// <summary>Render the entire WPF window through its real visual tree.</summary>
		/// <param name="name">Screenshot file name without extension.</param>
		internal void SaveScreenshot(string name)
		{
			window.UpdateLayout();
			// Size is cut to whole pixels at 96 DPI, one pixel per device-independent unit. A
			// width of 1280.7 gives a 1280 pixel bitmap. UpdateLayout runs first so that
			// ActualWidth and ActualHeight are current.
			var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
			bitmap.Render(window);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			using var stream = File.Create(Path.Combine(output, name + UiStrings.IZ()));
			encoder.Save(stream);
		}

		internal async Task<OperationResult> SendOperationAsync(string operation, string data)
		{
			// For the two view operations the request is rewritten with the probe's font scale, so
			// the snapshot context that comes back can be compared against font in IsEditorReady.
			if (operation == UiStrings.gK() || operation == UiStrings.gM())
			{
				var request = JsonSerializer.Deserialize<ViewRequest>(data, ExtensionJson.Options) with { FontScale = font };
				data = JsonSerializer.Serialize(request, ExtensionJson.Options);
			}
			if (operation == UiStrings.aVc())
				invokes++;
			var result = await PipeProtocol.SendRequestAsync(owner.Id, session, operation, data, 0, 5000);
			if (result.Ok && (operation == UiStrings.gK() || operation == UiStrings.gM()))
			{
				var current = JsonSerializer.Deserialize<ManagementPageSnapshot>(result.Data, ExtensionJson.Options);
				// A snapshot marked Unchanged keeps both the earlier shown value and the earlier
				// file.
				if (!current.Unchanged)
				{
					shown = current;
					File.WriteAllText(Path.Combine(output, UiStrings.BAT()), result.Data);
				}
			}
			return result;
		}

		internal OperationResult SendOperation(string operation, object data)
		{
			// A blocking wrapper: it serializes data to JSON, then waits on the async send through
			// WaitForTaskResultOrTimeout.
			return WaitForTaskResultOrTimeout(SendOperationAsync(operation, JsonSerializer.Serialize(data, ExtensionJson.Options)));
		}

		internal void WaitForLayout()
		{
			// IsEditorReady also returns true on an editor error, which ends the wait early, and
			// that error is then thrown here as the inner exception.
			WaitUntilTrueOrTimeout(new Func<bool>(IsEditorReady));
			var error = editor.LastError;
			if (error != null)
				throw new InvalidOperationException(UiStrings.asx(), error);
		}

		internal bool IsEditorReady()
		{
			if (editor.LastError != null)
				return true;
			// Ready means the editor is not busy, a view is shown, the font scale matches, and the
			// width equals the editor width clamped to 240..4096. For example, ActualWidth 180.5
			// gives 240, 800.9 gives 800, and 5000 gives 4096.
			if (!editor.IsBusy && shown?.View != null && shown.Context.FontScale == font)
				return shown.Context.Width == Math.Clamp((int)Math.Max(editor.ActualWidth, 240d), 240, 4096);
			return false;
		}

		internal void AppendLog(string line)
		{
			File.AppendAllText(Path.Combine(output, UiStrings.asY()), line + Environment.NewLine);
		}

		internal bool IsButtonEnabled(UiNode node)
		{
			// Single throws unless exactly one button has the Ld prefix plus the node Id as its
			// automation id.
			return FindTypedChildren<Button>(editor).Single(button => AutomationProperties.GetAutomationId(button) == UiStrings.Ld() + node.Id).IsEnabled;
		}
	}

	private sealed class FramePump2
	{
		public DispatcherTimer timer;
		public DispatcherFrame frame;

		internal void OnTick(object sender, EventArgs e)
		{
			// The timer is stopped so it fires only once. Setting Continue to false makes the
			// pending Dispatcher.PushFrame on this frame return.
			timer.Stop();
			frame.Continue = false;
		}
	}

	private sealed class TaskPoller<T>
	{
		public Task<T> task;

		internal bool IsTaskCompleted()
		{
			return task.IsCompleted;
		}
	}

	private sealed class EditorTextLookup
	{
		public string runtime;
		public UiNode @field;
		public ManagementPageProbe Probe;

		internal bool HasConfigFile()
		{
			return File.Exists(Path.Combine(runtime, UiStrings.CQ()));
		}

		internal TextBox FindTextBox()
		{
			// Finds the one element whose automation id is the Ld prefix plus the field Id, then
			// the one TextBox inside it. Either Single throws on zero or several matches.
			return FindTypedChildren<TextBox>(FindTypedChildren<FrameworkElement>(Probe.editor).Single(MatchesTargetAutomationId)).Single();
		}

		internal bool MatchesTargetAutomationId(FrameworkElement element)
		{
			return AutomationProperties.GetAutomationId(element) == UiStrings.Ld() + @field.Id;
		}
	}

	private sealed class DebugCommandHandlers
	{
		public MainWindow Window;
		public Wpf.Ui.Controls.Button export;

		internal async void OnEnableDebugClick(object sender, RoutedEventArgs e)
		{
			// Clicks are ignored while the remote debug state is being applied. Since this is
			// async void, every exception is caught and logged. If the remote send fails, the
			// local logs stay as they were.
			if (Window.applyingRemoteDebug)
				return;
			try
			{
				if (Window.service is HudClient remote)
					await remote.SendAsync(UiStrings.cf(), UiStrings.Pa(), 0);
				Window.debugLogs.SetEnabled(true);
				Window.nextDebugSnapshot = Window.nextMemorySnapshot = Window.nextRecentMemory = 0d;
			}
			catch (Exception ex)
			{
				Window.AppendLog(ex.Message);
			}
		}

		internal async void OnDisableDebugClick(object sender, RoutedEventArgs e)
		{
			if (Window.applyingRemoteDebug)
				return;
			try
			{
				if (Window.service is HudClient remote)
					await remote.SendAsync(UiStrings.cf(), UiStrings.Ph(), 0);
				Window.debugLogs.SetEnabled(false);
				Window.debugStatus.Text = Localizer.Translate(UiStrings.II());
			}
			catch (Exception ex)
			{
				Window.AppendLog(ex.Message);
			}
		}

		internal async void OnExportClick(object sender, RoutedEventArgs e)
		{
			// The button is disabled for the length of the export and turned back on in finally,
			// so a second click cannot start an overlapping export.
			if (!export.IsEnabled)
				return;
			var dialog = new SaveFileDialog
			{
				Filter = ExtensionListPanel.FileFilter(LocalizationManager.Translate(UiStrings.BAt())),
				FileName = $"{UiStrings.BAU()}{ReadManifestVersion()}{UiStrings.BAu()}{DateTime.Now.ToString(UiStrings.BAV())}{UiStrings.BAv()}"
			};
			if (!dialog.ShowDialog(Window).GetValueOrDefault())
				return;
			export.IsEnabled = false;
			try
			{
				Window.debugLogs.LogText(UiStrings.asN(), UiStrings.BAW());
				var remote = Window.service as HudClient;
				if (remote != null)
				{
					string remoteData = null;
					try
					{
						// Fetch errors are swallowed, and an empty reply counts as no remote data.
						var result = await Task.Run(() => PipeProtocol.SendRequestAsync(remote.ProcessId, remote.Session, UiStrings.Cz(), UiStrings.Bx(), 0, 2000));
						if (result.Ok && result.Data.Length > 0)
							remoteData = result.Data;
					}
					catch
					{
					}
					// The host writes its own bundle, with its logs, for this one to carry; a failure
					// is logged and the bundle is written without it.
					var hostBundle = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
					try
					{
						await remote.SendAsync(UiStrings.CZ(), hostBundle);
					}
					catch (Exception ex)
					{
						Window.AppendLog(ex.Message);
					}
					// A null hostLog adds nothing after the line break.
					var hostText = string.Concat(Window.hostDetail, Environment.NewLine, Window.hostLog?.ToString());
					await DiagnosticsExporter.A(dialog.FileName, ReadManifestVersion(), remote.Snapshot, remoteData, hostText, Window.debugLogs.GetBufferedEvents(), Window.debugLogs, hostBundle);
				}
				else
				{
					// Without a remote HudClient, the local debug logs write the bundle from the
					// service's own diagnostic snapshot.
					await Window.debugLogs.ExportBundleAsync(dialog.FileName, ReadManifestVersion(), Window.service.DiagnosticSnapshot);
				}
				Window.debugStatus.Text = UiStrings.BAw();
			}
			catch (Exception ex)
			{
				Window.AppendLog(ex.ToString());
				Window.debugStatus.Text = UiStrings.BAX();
			}
			finally
			{
				export.IsEnabled = true;
			}
		}
	}

	private sealed class ApplicationHost
	{
		public int process;
		public string session;
		public string directory;
		public Action allowExit;
		public TaskCompletionSource<bool> result;

		internal void RunApplication()
		{
			var startup = new ApplicationStartup();
			startup.host = this;
			// With explicit shutdown, closing windows does not end Run. Run blocks this thread
			// until Shutdown is called, and the Startup handler reaches the host through
			// startup.host.
			startup.app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
			startup.window = null;
			startup.app.Startup += startup.OnStartup;
			startup.app.Run();
		}
	}

	private sealed partial class ApplicationStartup
	{
		public MainWindow window;
		public Application app;
		public ApplicationHost host;
	}
}
