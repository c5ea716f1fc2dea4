/*
 * Runs WPF checks against ManagementPage and ExtensionManagerPanel in an offscreen window, writing
 * pass/fail lines and PNG screenshots into the directory named by the only command-line argument.
 * RunAll builds the Application and one window, then runs four scenarios in order on that same
 * window. Each scenario records outcomes through Check into the shared static results list and
 * failures counter. State classes act as the page's request handler and return snapshots whose
 * revision rises on every build, and the tests assert that controls keep their identity, text,
 * selection, enabled state and visibility across forced refreshes. WaitForRender pumps the
 * dispatcher between steps so layout and queued work run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using App;
using App.Host;
using Desktop;
using Localization;

namespace Launcher;

internal static class ManagementPageTests
{
	/// <summary>
	/// Returns 0 when every Check passed and 1 otherwise. The results file is written even when a
	/// scenario throws, because the exception is caught and the window is closed in finally.
	/// </summary>
	[STAThread]
	public static int RunAll(
		string[] args)
	{
		// Single throws unless args holds exactly one element. The full path is used so the
		// results file, screenshots and the config store all land under one absolute directory.
		output = Path.GetFullPath(args.Single());
		Directory.CreateDirectory(output);
		// Use explicit shutdown so opening and closing the smoke window cannot
		// terminate the host before the smoke body runs.
		new Application
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown
		};
		LocalizationManager.Initialize(false, null, null, null);
		// The window is not shown here. TestActionButtons runs first and calls Show, and the later
		// scenarios reuse the already shown window.
		Window window = new()
		{
			Width = 940,
			Height = 650,
			// Keep this automation window outside the desktop while still treating
			// it as a real shown WPF tree. ShowInTaskbar suppresses its button.
			Left = -10000,
			Top = 0,
			ShowInTaskbar = false,
			ShowActivated = false,
			Title = UiStrings.qV()
		};
		ThemeHelper.ApplyThemeToWindow(window);
		try
		{
			// Order matters: TestActionButtons shows the window and narrows it to 620, then
			// TestStickyEditor resizes it to 940 by 470, which the last two scenarios inherit.
			var scenarios = new Action<Window>[]
			{
				TestActionButtons,
				TestStickyEditor,
				TestInputControls,
				TestRetainedInput
			};
			foreach (var scenario in scenarios)
				scenario(window);
		}
		catch (Exception exception)
		{
			// Any exception stops the remaining scenarios and is recorded as one failure carrying
			// the full exception text.
			Check(false, exception.ToString());
		}
		finally
		{
			window.Close();
		}
		File.WriteAllLines(Path.Combine(output, UiStrings.qv()), results);
		return failures == 0 ? 0 : 1;
	}

	/// <summary>
	/// Prefixes the message with one of two markers chosen by passed. On failure it also counts
	/// toward the exit code. Other lines reach results without a marker, from page log callbacks
	/// and from CheckButtons.
	/// </summary>
	private static void Check(bool passed,
		string message)
	{
		results.Add(
			(passed
				? UiStrings.qw()
				: UiStrings.qW()) +
			message);
		if (!passed)
			++failures;
	}

	/// <summary>
	/// Shared by every scenario and by ButtonTestState; written to disk once, at the end of RunAll.
	/// </summary>
	private static readonly List<string> results = new();
	/// <summary>
	/// Replaced by RunAll before any screenshot or config store path is built from it.
	/// </summary>
	private static string output = UiStrings.Bx();
	private static int failures;


	/// <summary>
	/// Shared reply for the surface request of every handler. Deserialize throws JsonException on
	/// malformed JSON, and a literal null payload throws InvalidDataException. The request must
	/// name the expected extension, view and activation, with context revision 1, no input and
	/// frame 0. The reply is a successful result whose data is a serialized null lease.
	/// </summary>
	private static OperationResult AcceptSurfaceRequest(string payload,
		string extension,
		Guid view,
		Guid activation)
	{
		var request = JsonSerializer.Deserialize<HostSurfaceRequest>(
			payload,
			ExtensionJson.Options)
			       ?? throw new InvalidDataException();
		Check(
			request.Extension == extension &&
			request.View == view &&
			request.Activation == activation &&
			request.ContextRevision == 1 &&
			request.Input is null &&
			request.FrameId == 0,
			UiStrings.qX());
		return new OperationResult(
			true,
			JsonSerializer.Serialize<SurfaceStreamLease?>(
				null,
				ExtensionJson.Options),
			UiStrings.Bx(),
			null);
	}

	/// <summary>
	/// Types text and selects a range, then forces eight refreshes whose snapshots move the input
	/// between container shapes and reverse the list rows. The same TextBox must survive with its
	/// text and selection intact, no action may be invoked, and the page must still report a draft.
	/// </summary>
	private static void TestRetainedInput(Window window)
	{
		var state = new ManagementState();
		state.view = Guid.NewGuid();
		state.activation = Guid.NewGuid();
		state.page = new ManagementPage(
			UiStrings.qx(),
			UiStrings.SettingsWindow(),
			state.HandleRequest,
			static _ => { });
		try
		{
			// The page sits in a ScrollViewer so the tall list can overflow vertically.
			window.Content =
				new ScrollViewer
				{
					Content = state.page,
					VerticalScrollBarVisibility =
						ScrollBarVisibility.Auto
				};
			WaitForRender(window);
			// Single requires exactly one TextBox under the element with that automation id.
			var input =
				Descendants<TextBox>(state.FindById(UiStrings.qY()))
					.Single();
			input.Text = UiStrings.qy();
			// Selects five characters starting at index 2, so SelectionStart 2 and SelectionLength
			// 5 are expected after every refresh.
			input.Select(2, 5);
			object? firstItem = null;
			// phase is set on the state before each refresh because BuildSnapshot reads it to
			// choose the layout.
			for (state.phase = 0; state.phase < 8; ++state.phase)
			{
				state.page.RefreshIfDue(true);
				WaitForRender(window);
				Check(
					state.page.LastError == null,
					UiStrings.qZ() +
					state.phase +
					UiStrings.qz());
				Check(
					ReferenceEquals(
						input,
						Descendants<TextBox>(
							state.FindById(
								UiStrings.qY()))
							.Single()) &&
					input.Text == UiStrings.qy() &&
					input.SelectionStart == 2 &&
					input.SelectionLength == 5,
					UiStrings.RA() +
					state.phase +
					UiStrings.Ra());
				var list = (ListBox)state.FindById(UiStrings.RB());
				// From the second pass on, the item captured in the previous pass is read through
				// a property looked up by name, and that value must still be a Border after the
				// rows were rebuilt.
				if (firstItem != null)
				{
					Check(
						firstItem.GetType()
						  .GetProperty(UiStrings.Rb())!
						  .GetValue(firstItem)
						is Border,
						UiStrings.RC());
				}

				// Scrolling to the top, then to the last item and back, makes the list generate
				// and discard item containers for off-screen rows. Each scroll is followed by a
				// render pass.
				list.ScrollIntoView(list.Items[0]);
				WaitForRender(window);
				firstItem = list.Items[0]!;
				list.ScrollIntoView(list.Items[^1]!);
				WaitForRender(window);
				list.ScrollIntoView(list.Items[0]!);
				WaitForRender(window);

				Check(
					state.page.LastError ==
					null,
					UiStrings.Rc() +
					state.phase +
					UiStrings.RD());
			}

			// invokes counts only the action request, so zero means no refresh or scroll triggered
			// an action.
			Check(
				state.invokes == 0 &&
				state.page.HasDraft,
				UiStrings.Rd());

			SaveScreenshot(window, UiStrings.RE());
		}
		finally
		{
			// The page is detached and a render pass runs before Dispose, so it is not disposed
			// while still in the visual tree.
			window.Content = null;
			WaitForRender(window);
			state.page.Dispose();
		}
	}

	/// <summary>
	/// Depth-first, pre-order walk of the visual tree that includes parent itself and yields
	/// lazily. It sees only realized visuals, so callers render first; content of collapsed or
	/// virtualized parts is not found.
	/// </summary>
	private static IEnumerable<T> Descendants<T>(DependencyObject parent)
		where T : DependencyObject
	{
		var match = parent as T;
		if (match != null)
			yield return match;
		for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); ++index)
			foreach (var descendant in
				Descendants<T>(VisualTreeHelper.GetChild(parent, index)))
				yield return descendant;
	}

	/// <summary>
	/// Lays out, then pushes a nested dispatcher frame that a 250 ms Background-priority timer
	/// ends. Work already queued at Background priority or higher, such as the BeginInvoke actions
	/// in TestInputControls, runs inside that frame. The timer is stopped in its tick so it fires
	/// only once.
	/// </summary>
	private static void WaitForRender(Window window)
	{
		window.UpdateLayout();
		var frame = new DispatcherFrame();
		var timer =
			new DispatcherTimer(DispatcherPriority.Background)
			{
				Interval =
					TimeSpan.FromMilliseconds(250)
			};
		timer.Tick +=
			(_, _) =>
			{
				timer.Stop();
				frame.Continue = false;
			};
		timer.Start();
		Dispatcher.PushFrame(frame);
		window.UpdateLayout();
	}

	/// <summary>
	/// Uses 96 DPI so one pixel equals one device-independent unit. Sizes are rounded up, so a
	/// width of 940.4 becomes 941 pixels. Pbgra32 stores 4 bytes per pixel in blue, green, red,
	/// alpha order.
	/// </summary>
	private static RenderTargetBitmap Render(Visual visual,
		double width,
		double height)
	{
		var bitmap =
			new RenderTargetBitmap(
				(int)Math.Ceiling(width),
				(int)Math.Ceiling(height),
				96,
				96,
				PixelFormats.Pbgra32);
		bitmap.Render(visual);
		return bitmap;
	}

	/// <summary>
	/// File.Create overwrites, so two stages with the same name keep only the later image.
	/// </summary>
	private static void SaveScreenshot(Window window,
		string name)
	{
		var bitmap =
			Render(window, window.ActualWidth, window.ActualHeight);
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmap));
		using (var stream =
			File.Create(
				Path.Combine(
					output,
					name + UiStrings.IZ())))
			encoder.Save(stream);
	}

	/// <summary>
	/// Three labelled action buttons are refreshed six times while the enabled flag alternates and
	/// the second label changes. Then the window is narrowed and the third label is lengthened. The
	/// same Button and TextBlock objects must persist throughout, and the long label must wrap
	/// inside its button.
	/// </summary>
	private static void TestActionButtons(Window window)
	{
		var state = new ButtonTestState();
		state.window = window;
		state.viewId = Guid.NewGuid();
		state.activation = Guid.NewGuid();
		state.labels =
			[
				UiStrings.Re(),
				UiStrings.RF(),
				UiStrings.Rf()
			];
		state.page = new ManagementPage(
			UiStrings.RG(),
			UiStrings.Rg(),
			state.HandleRequest,
			message => results.Add(message));
		try
		{
			window.Content =
				new Border
				{
					Margin = new Thickness(20),
					Child = state.page
				};
			window.Show();
			WaitForRender(window);
			state.original = state.FindButtons();
			// CheckButtons indexes original by position, so exactly three buttons are expected.
			Check(state.original.Length == 3, UiStrings.RH());
			state.originalLabels =
				state.original.Select(state.FindLabel)
				  .ToArray()!;
			state.CheckButtons(UiStrings.Rh());
			for (var step = 0; step < 6; ++step)
			{
				// Even steps enable and odd steps disable, so step 5 leaves the buttons disabled
				// for the checks that follow the loop.
				state.enabled = step % 2 == 0;
				if (step == 2)
				{
					// Only the text changes at step 2. CheckButtons still requires the label
					// TextBlock to be the instance captured before the loop.
					state.labels[1] = UiStrings.RI();
				}

				state.page.RefreshIfDue(true);
				WaitForRender(window);
				state.CheckButtons(UiStrings.Ri() + step);
			}

			window.Width = 620;
			state.page.RefreshIfDue(true);
			WaitForRender(window);
			state.CheckButtons(UiStrings.RJ());
			// Five copies of the same string make the third label long enough to need more room at
			// width 620.
			state.labels[2] =
				string.Concat(
					Enumerable.Repeat(
						UiStrings.Rj(),
						5));
			state.page.RefreshIfDue(true);
			WaitForRender(window);
			state.CheckButtons(UiStrings.RK());
			var longLabel =
				Descendants<TextBlock>(state.FindButtons()[2])
				  .Single(state.IsThirdLabel);
			// The label must be taller than 30 units yet still shorter than its own button.
			Check(
				longLabel.ActualHeight > 30 &&
				longLabel.ActualHeight <
				state.FindButtons()[2]
				  .ActualHeight,
				UiStrings.Rk());
			window.Content = null;
			WaitForRender(window);
		}
		finally
		{
			state.page.Dispose();
		}
	}

	/// <summary>
	/// Fills the editor panel of an ExtensionManagerPanel with 24 rows of 38 units (912 in total)
	/// inside a 470-tall window. It then scrolls the viewer that holds the editor. The surrounding
	/// card must keep its top and bottom within 0.1 units while the editor content moves up by more
	/// than 100.
	/// </summary>
	private static void TestStickyEditor(Window window)
	{
		var state = new ScrollTestState();
		state.manager =
			new ExtensionManagerPanel(
				new WidgetConfigStore(
					Path.Combine(output, UiStrings.RL())),
				null,
				null);
		try
		{
			window.Width = 940;
			window.Height = 470;
			window.Content =
				new Border
				{
					Margin = new Thickness(20),
					Child = state.manager
				};
			WaitForRender(window);
			state.manager.OnSelectionIndexChanged(0);
			WaitForRender(window);
			// The editor is a non-public instance field read by reflection; the ! operators make a
			// missing field or null value throw.
			state.editor =
				(StackPanel)typeof(ExtensionManagerPanel)
				   .GetField(
					   UiStrings.Rl(),
					   BindingFlags.Instance |
					   BindingFlags.NonPublic)!
				   .GetValue(state.manager)!;
			for (var line = 0; line < 24; ++line) state.editor.Children.Add(
				new TextBlock
				{
					Text = UiStrings.RM() + line,
					Height = 38,
					Foreground =
						Brushes.White
				});
			WaitForRender(window);
			var scroll =
				Descendants<ScrollViewer>(state.manager)
				   .Single(state.HasEditor);
			Border? card = null;
			// Walks up from the editor and takes the nearest ancestor Border whose left border
			// thickness is 1 and top-left corner radius is 8.
			for (DependencyObject? current = state.editor;
				   current != null;
				   current =
					   VisualTreeHelper
						.GetParent(current))
			{
				var border = current as Border;
				if (border != null)
				{
					if (border.BorderThickness
						  .Left == 1)
					{
						if (border.CornerRadius
							  .TopLeft == 8)
						{
							card = border;
							break;
						}
					}
				}
			}

			// Throwing ends this scenario and, through RunAll's catch, skips the two scenarios
			// after it.
			if (card == null)
			{
				throw new InvalidOperationException(
					UiStrings.Rm());
			}

			// Bounds are measured relative to the manager, so only movement inside the panel
			// counts.
			var cardBefore = state.GetBounds(card);
			var editorBefore = state.GetBounds(state.editor);
			SaveScreenshot(window, UiStrings.RN());
			scroll.ScrollToVerticalOffset(220);
			WaitForRender(window);
			var cardAfter = state.GetBounds(card);
			var editorAfter = state.GetBounds(state.editor);
			SaveScreenshot(window, UiStrings.Rn());
			// Confirms the scroll really moved, since the card comparison alone would also pass if
			// nothing scrolled.
			Check(scroll.VerticalOffset > 100,
				UiStrings.RO());
			Check(
				Math.Abs(
					cardBefore.Top -
					cardAfter.Top) < 0.1 &&
				Math.Abs(
					cardBefore.Bottom -
					cardAfter.Bottom) < 0.1,
				UiStrings.Ro() +
				cardBefore +
				UiStrings.RP() +
				cardAfter);
			Check(editorBefore.Top - editorAfter.Top > 100,
				UiStrings.Rp());
			// The card may exceed the manager's height by at most one unit.
			Check(
				cardBefore.Height <=
				state.manager.ActualHeight +
				1,
				UiStrings.RQ());
			scroll.ScrollToBottom();
			WaitForRender(window);
			SaveScreenshot(window, UiStrings.Rq());
			Check(Math.Abs(
				state.GetBounds(card)
				  .Top -
				cardBefore.Top) < 0.1,
				UiStrings.RR());
			window.Content = null;
			WaitForRender(window);
		}
		finally
		{
			state.manager.Dispose();
		}
	}

	/// <summary>
	/// Covers input, toggle, select, disclosure, button and list nodes. It checks that the list
	/// item's text and automation name stay correct and that malformed, failed and unchanged
	/// replies are handled. User actions queued before the controls are removed from the view must
	/// raise no dispatcher faults and invoke no action.
	/// </summary>
	private static void TestInputControls(Window window)
	{
		var state = new InputTestState();
		state.view = Guid.NewGuid();
		state.activation = Guid.NewGuid();
		// Six top-level nodes. The select node defaults to its first choice's id, the disclosure
		// node has an empty child array, and the list holds one text child.
		state.initial =
			[
				new UiNode(UiStrings.LI(),
					UiStrings.oa(),
					null,
					new UiText(
						UiStrings.Rr())),
				new UiNode(UiStrings.KW(),
					UiStrings.KW(),
					null,
					new UiText(
						UiStrings.RS()),
					UiStrings.Rs()),
				new UiNode(UiStrings.jZ(),
					UiStrings.jZ(),
					null,
					new UiText(
						UiStrings.RT()))
				{
					Choices =
						[
							new UiChoice(
								UiStrings.Rt(),
								new
									UiText(
										UiStrings.RU())),
							new UiChoice(
								UiStrings.Ru(),
								new
									UiText(
										UiStrings.Km()))
						],
					TextValue =
						UiStrings.Rt()
				},
				new UiNode(UiStrings.Le(),
					UiStrings.LK(),
					null,
					new UiText(
						UiStrings.RV()))
				{
					Variant = UiStrings.LK(),
					Children =
						Array.Empty<
							UiNode>()
				},
				new UiNode(UiStrings.LH(),
					UiStrings.LH(),
					null,
					new UiText(
						UiStrings.Rv()),
					UiStrings.Rs()),
				new UiNode(UiStrings.Lg(),
					UiStrings.Lg(),
					null,
					null)
				{
					Children =
						[
							new
								UiNode(
									UiStrings.LG(),
									UiStrings.LF(),
									new
										UiText(
											UiStrings.RW()))
						]
				}
			];
		state.faults =
			new List<Exception>();
		// Unhandled dispatcher exceptions are collected instead of ending the run, so the fault
		// count can be checked.
		window.Dispatcher
		  .UnhandledException +=
			state.OnUnhandledException;
		state.page = new ManagementPage(
			UiStrings.Rw(),
			UiStrings.RX(),
			state.HandleRequest,
			static _ => { });
		try
		{
			var controls = new InputControls();
			window.Content = state.page;
			WaitForRender(window);
			controls.input =
				Descendants<TextBox>(state.FindById(UiStrings.oa()))
				   .Single();
			controls.toggle =
				(CheckBox)state.FindById(
					UiStrings.KW());
			controls.select =
				Descendants<ComboBox>(state.FindById(UiStrings.jZ()))
				   .Single();
			controls.disclosure =
				(Expander)state.FindById(
					UiStrings.LK());
			controls.button =
				(Button)state.FindById(
					UiStrings.LH());
			var
				list =
					(ListBox)state.FindById(
						UiStrings.Lg());
			var item =
				list.Items[0];
			Check(item.ToString() ==
				UiStrings.RW(),
				UiStrings.Rx());
			// The list's automation peer must expose exactly one item peer.
			var itemPeer =
				new ListBoxAutomationPeer(
					list).GetChildren()
				   .OfType<
					   ListBoxItemAutomationPeer>()
				   .Single();
			Check(itemPeer.GetName() ==
				UiStrings.RW(),
				UiStrings.RY());
			// The surface reply now carries a page snapshot instead of a lease. No render pass
			// runs before the check, so the JsonException and the disabled button must already be
			// set when RefreshIfDue returns.
			state.malformedSurfaceReply = true;
			state.page.RefreshIfDue(true);
			Check(state.page.LastError is
				  JsonException &&
				!controls.button.IsEnabled,
				UiStrings.Ry());
			state.malformedSurfaceReply =
				false;
			state.page.RefreshIfDue(true);
			WaitForRender(window);
			// After a good reply the same Button instance must be back in place and enabled.
			Check(
				state.page.LastError ==
				null &&
				ReferenceEquals(
					controls.button,
					state.FindById(
						UiStrings.LH())) &&
				controls.button.IsEnabled,
				UiStrings.RZ());
			// The handler fails the next matching refresh request once and then clears the flag
			// itself.
			state.failNext = true;
			state.page.RefreshIfDue(true);
			Check(
				state.page.LastError !=
				null &&
				!controls.button.IsEnabled,
				UiStrings.Rz());
			// An unchanged reply carries no view and no action states. The previous button must
			// remain enabled and the earlier error must be cleared.
			state.unchanged = true;
			state.page.RefreshIfDue(true);
			WaitForRender(window);
			state.unchanged = false;
			Check(state.page.LastError ==
				null &&
				controls.button.IsEnabled,
				UiStrings.rA());
			// These five actions are only queued. They run during the WaitForRender after the
			// refresh that removes the controls, so they act on controls that are no longer part
			// of the view.
			window.Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				controls.SetInputText);
			window.Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				controls.ClickToggle);
			window.Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				controls.SelectSecondItem);
			window.Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				controls.ToggleDisclosure);
			window.Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				controls.ClickButton);
			state.removed = true;
			state.page.RefreshIfDue(true);
			WaitForRender(window);
			Check(state.faults.Count == 0,
				UiStrings.ra());
			// No draft may remain, and the action request count must still be 0.
			Check(!state.page.HasDraft &&
				state.actions == 0,
				UiStrings.rB());
			Check(item.GetType()
			    .GetProperty(UiStrings.Rb())!
			    .GetValue(item)
			  is Border,
				UiStrings.rb());
			// The item must keep its text and automation name after the page leaves the window.
			window.Content = null;
			WaitForRender(window);
			Check(item.ToString() ==
				UiStrings.RW(),
				UiStrings.rC());
			Check(itemPeer.GetName() ==
				UiStrings.RW(),
				UiStrings.rc());
			Check(state.page.LastError ==
				null,
				UiStrings.rD());
		}
		finally
		{
			window.Content = null;
			WaitForRender(window);
			// Unsubscribed so later scenarios do not have their exceptions marked handled by this
			// handler.
			window.Dispatcher
			  .UnhandledException -=
				state.OnUnhandledException;
			state.page.Dispose();
		}
	}

	/// <summary>
	/// Holds the scenario state and the request handler for TestActionButtons. labels and enabled
	/// are changed by the test between refreshes.
	/// </summary>
	private sealed class ButtonTestState
	{
		public string[] labels = null!;
		public Guid viewId;
		public Guid activation;
		public int revision;
		public bool enabled;
		public ManagementPage page = null!;
		public Button[] original = null!;
		public TextBlock[] originalLabels = null!;
		public Window window = null!;

		/// <summary>
		/// ++revision runs before the action snapshot's argument is read, so the view and the
		/// action states share one revision: 1 on the first build, 2 on the next. All buttons point
		/// to one action id, so the single ActionState enables or disables them together.
		/// </summary>
		public ManagementPageSnapshot? BuildSnapshot() =>
			new(
				UiStrings.RG(),
				UiStrings.aVb(),
				new ManagementViewContext(
					viewId,
					activation,
					UiStrings.Rg(),
					1,
					820,
					520,
					true,
					UiStrings.fR()),
				new ViewSnapshot(
					viewId,
					activation,
					1,
					++revision,
					new ViewDocument(
						1,
						new
							UiNode(
								UiStrings.Le(),
								UiStrings.aHC(),
								null,
								Children:
								[
									new
										UiNode(
											UiStrings.LG(),
											UiStrings
												.Help(),
											new
												UiText(
													UiStrings.aVB())),
									new
										UiNode(
											UiStrings.Lg(),
											UiStrings.Rg(),
											null,
											Children:
											labels
												.Select(
													(
													label,
													index) =>
														new
															UiNode(
																UiStrings.LH(),
																UiStrings.auz() +
																index,
																null,
																new UiText(
																	label),
																UiStrings.aVA()) {
																	Variant =
																		UiStrings.LJ() })
												  .ToArray())
								]))),
				new ActionStateSnapshot(
					revision,
					[
						new
							ActionState(
								UiStrings.aVA(),
								null,
								enabled)
					]));

		/// <summary>
		/// Routes by request name. Any name not listed throws InvalidOperationException.
		/// </summary>
		public Task<OperationResult> HandleRequest(string request,
			string payload)
		{
			if (request == UiStrings.Cb())
				return Task.FromResult(
					AcceptSurfaceRequest(
						payload,
						UiStrings.RG(),
						viewId,
						activation));
			if (request == UiStrings.aVC() ||
				request == UiStrings.aVc())
				return Task.FromResult(
					new
						OperationResult(true,
							UiStrings.Bx(),
							UiStrings.Bx(),
							null));
			if (request == UiStrings.gK() ||
				request == UiStrings.gM())
				return Task.FromResult(
					new OperationResult(
						true,
						JsonSerializer.Serialize
							<ManagementPageSnapshot?>(
								BuildSnapshot(),
								ExtensionJson
									.Options),
						UiStrings.Bx(),
						null));
			throw new InvalidOperationException(
				UiStrings.aVD() + request);
		}

		/// <summary>
		/// Keeps the buttons whose automation id starts with the prefix and sorts them by that id.
		/// Suffixes 0, 1 and 2 therefore come back in label order.
		/// </summary>
		public Button[] FindButtons() =>
			Descendants<Button>(page)
				.Where(button =>
					AutomationProperties
						.GetAutomationId(button)
						.StartsWith(
							UiStrings.aVa(),
							StringComparison
								.Ordinal))
				.OrderBy(button =>
					AutomationProperties
						.GetAutomationId(button))
				.ToArray();

		/// <summary>
		/// SingleOrDefault returns null when no TextBlock text is one of the labels and throws when
		/// two match.
		/// </summary>
		public TextBlock? FindLabel(Button button) =>
			Descendants<TextBlock>(button)
				   .SingleOrDefault(
					   IsExpectedLabel);

		public bool IsExpectedLabel(TextBlock text) =>
			labels.Contains(text.Text);

		/// <summary>
		/// For each button it checks identity against the first capture, label identity, enabled
		/// state, automation name and label size. It then renders the window and counts pixels
		/// where blue, green and red each exceed 175 within the label's bounds, requiring more than
		/// 12. The window is rendered once per button.
		/// </summary>
		public void CheckButtons(string stage)
		{
			var buttons = FindButtons();
			for (var index = 0;
					index < buttons.Length;
					++index)
			{
				var button = buttons[index];
				// The label is looked up by the text currently expected at this index, so after a
				// relabel it must be the same TextBlock carrying the new text.
				var label =
					Descendants<TextBlock>(button)
						   .SingleOrDefault(
							   text =>
								   text.Text ==
								   labels[
									   index]);
				Check(
					ReferenceEquals(
						button,
						original[index]),
					stage +
					UiStrings.aVd() +
					index);
				Check(
					ReferenceEquals(
						label,
						originalLabels[
							index]),
					stage +
					UiStrings.aVE() +
					index);
				Check(
					button.IsEnabled ==
					enabled,
					stage +
					UiStrings.aVe() +
					index);
				Check(
					AutomationProperties
						   .GetName(
							   button) ==
					labels[index],
					stage +
					UiStrings.aVF() +
					index);
				Check(
					label != null &&
					label.IsVisible &&
					label.Opacity > 0 &&
					label.ActualWidth >
					5 &&
					label.ActualHeight >
					5,
					stage +
					UiStrings.aVf() +
					index);
				var bitmap =
					Render(
						window,
						window
							.ActualWidth,
						window
							.ActualHeight);
				// Four bytes per pixel with a stride of width × 4.
				var pixels =
					new byte[bitmap.PixelWidth *
						bitmap.PixelHeight *
						4];
				bitmap.CopyPixels(pixels,
					bitmap.PixelWidth * 4,
					0);
				var bright = 0;
				if (label != null)
				{
					// Bounds are in window coordinates and are clamped to the bitmap edges in both
					// loops.
					var bounds =
						label.TransformToAncestor(
							  window)
						   .TransformBounds(
							   new(label
								   .RenderSize));
					for (var y =
							Math.Max(0,
								(int)bounds
								.Top);
							y <
							Math.Min(
								bitmap.PixelHeight,
								(int)Math
									.Ceiling(
										bounds
										 .Bottom));
							++y)
					for (var x =
						Math.Max(0,
								(int)bounds
								  .Left);
							x <
							Math.Min(
								bitmap.PixelWidth,
								(int)Math
									.Ceiling(
										bounds
										 .Right));
							++x)
					{
						// For example, pixel x = 10, y = 2 in a 940-pixel-wide bitmap starts at
						// byte (2 × 940 + 10) × 4 = 7560.
						var offset =
							(y *
								bitmap.PixelWidth +
								x) *
							4;
						// In Pbgra32 order these three bytes are blue, green and red.
						if (pixels[offset] >
							175 &&
							pixels[offset + 1] >
							175 &&
							pixels[offset + 2] >
							175)
							++bright;
					}
				}

				results.Add(
					stage +
					UiStrings.aVG() +
					index +
					UiStrings.Iw() +
					label?.Foreground);
				Check(bright >
					12,
					stage +
					UiStrings.aVg() +
					index +
					UiStrings.Iw() +
					bright);
			}

			SaveScreenshot(window, stage);
		}

		public bool IsThirdLabel(TextBlock text) =>
			text.Text ==
			labels[2];
	}

	/// <summary>
	/// GetBounds measures relative to the manager, so moving the window does not shift the compared
	/// rectangles.
	/// </summary>
	private sealed class ScrollTestState
	{
		public StackPanel editor = null!;
		public ExtensionManagerPanel manager = null!;

		public bool HasEditor(ScrollViewer scroll) =>
			Descendants<StackPanel>(scroll)
				   .Any(IsEditor);

		public bool IsEditor(StackPanel panel) =>
			ReferenceEquals(panel,
				editor);

		public Rect GetBounds(FrameworkElement element) =>
			element.TransformToAncestor(
				  manager)
			  .TransformBounds(new(
				  element.RenderSize));
	}

	/// <summary>
	/// The flags select what BuildSnapshot and HandleRequest return next. actions counts action
	/// requests.
	/// </summary>
	private sealed class InputTestState
	{
		public UiNode[] initial = null!;
		public Guid view;
		public Guid activation;
		public int revision;
		public bool unchanged;
		public bool malformedSurfaceReply;
		public int actions;
		public bool failNext;
		public bool removed;

		/// <summary>
		/// revision rises on every build, including unchanged replies and the snapshot sent as a
		/// malformed surface reply. With removed set, the root holds one text node in place of
		/// initial.
		/// </summary>
		public ManagementPageSnapshot? BuildSnapshot()
		{
			var snapshot = new ManagementPageSnapshot(
				UiStrings.Rw(),
				UiStrings.aVI(),
				new ManagementViewContext(
					view,
					activation,
					UiStrings.RX(),
					1,
					820,
					520,
					true,
					UiStrings.fR()),
				new ViewSnapshot(
					view,
					activation,
					1,
					++revision,
					new ViewDocument(
						1,
						new
							UiNode(
								UiStrings.Le(),
								UiStrings.aHC(),
								null,
								null,
								Children:
								removed
									? [
										  new
											  UiNode(
												  UiStrings
														.LG(),
												  UiStrings
														.aVH(),
												  new
													  UiText(
														  UiStrings
															 .aVh()))
									  ]
									: initial))),
				new ActionStateSnapshot(
					revision,
					[
						new ActionState(UiStrings.Rs(), null, true)
					]));
			// A copy marked unchanged keeps the identity and context but drops the view and sends
			// an empty action list at the current revision.
			if (unchanged)
			{
				snapshot = snapshot with
				{
					Unchanged = true,
					View = null,
					Actions = new ActionStateSnapshot(revision, Array.Empty<ActionState>())
				};
			}

			return snapshot;
		}

		public Task<OperationResult> HandleRequest(string request,
			string payload)
		{
			if (request == UiStrings.Cb())
			{
				var result =
					AcceptSurfaceRequest(
						payload,
						UiStrings.Rw(),
						view,
						activation);
				// With malformedSurfaceReply set, the result's data is replaced by a serialized
				// page snapshot.
				return
					Task.FromResult(
						malformedSurfaceReply
							? result with
							{
								Data =
									JsonSerializer
										.Serialize(
											BuildSnapshot(),
											ExtensionJson.Options)
							}
							: result);
			}

			if (request == UiStrings.aVC())
				return Task.FromResult(
					new
						OperationResult(true,
							UiStrings.Bx(),
							UiStrings.Bx(),
							null));
			if (request == UiStrings.aVc())
			{
				++actions;
				return Task.FromResult(
					new
						OperationResult(true,
							UiStrings.Bx(),
							UiStrings.Bx(),
							null));
			}

			// Must stay ahead of the general snapshot branch below, or the one-time failure would
			// never be returned.
			if (request == UiStrings.gM() && failNext)
			{
				failNext =
					false;
				return
					Task.FromResult(
						new
							OperationResult(false,
								UiStrings.Bx(),
								UiStrings.aVi(),
								null));
			}

			if (request == UiStrings.gM() ||
				request == UiStrings.gK())
				return
					Task.FromResult(
						new
							OperationResult(true,
								JsonSerializer
									.Serialize(
										BuildSnapshot(),
										ExtensionJson.Options),
								UiStrings.Bx(),
								null));
			throw new InvalidOperationException(UiStrings.aVD() + request);
		}

		/// <summary>
		/// Marking the exception handled keeps the dispatcher running so the remaining checks still
		/// execute.
		/// </summary>
		public void OnUnhandledException(object? sender,
			DispatcherUnhandledExceptionEventArgs args)
		{
			faults.Add(args.Exception);
			args.Handled = true;
		}

		public List<Exception> faults = null!;

		/// <summary>
		/// Automation ids carry a fixed prefix before the node id. Single throws when none or
		/// several elements match.
		/// </summary>
		public FrameworkElement FindById(string id)
		{
			return Descendants<FrameworkElement>(page).Single(element => AutomationProperties.GetAutomationId(element) == UiStrings.Ld() + id);
		}

		public ManagementPage page = null!;
	}

	/// <summary>
	/// Each method is queued with BeginInvoke, so it runs only when the dispatcher is next pumped.
	/// </summary>
	private sealed class InputControls
	{
		public TextBox input = null!;
		public CheckBox toggle = null!;
		public ComboBox select = null!;
		public Expander disclosure = null!;
		public Button button = null!;

		public void SetInputText() =>
			input.Text =
				UiStrings.aVJ();

		/// <summary>
		/// Raises the routed Click event directly on the control.
		/// </summary>
		public void ClickToggle() =>
			toggle.RaiseEvent(
				new
					RoutedEventArgs(
						System.Windows
							.Controls
							.Primitives
							.ButtonBase
							.ClickEvent));

		public void SelectSecondItem() =>
			select.SelectedIndex = 1;

		public void ToggleDisclosure() =>
			disclosure.IsExpanded =
				!disclosure
					.IsExpanded;

		public void ClickButton() =>
			button.RaiseEvent(
				new
					RoutedEventArgs(
						System.Windows
							.Controls
							.Primitives
							.ButtonBase
							.ClickEvent));
	}

	/// <summary>
	/// Request handler for TestRetainedInput. phase drives the snapshot layout, and invokes counts
	/// action requests.
	/// </summary>
	private sealed class ManagementState
	{
		public int revision;
		public int phase;
		public Guid view;
		public Guid activation;
		public int invokes;
		public ManagementPage page = null!;

		public ManagementPageSnapshot? BuildSnapshot()
		{
			var input =
				new UiNode(UiStrings.LI(), UiStrings.qY(), null, new UiText(UiStrings.aVj()))
				{
					Field =
						UiStrings.aVK(),
					TextValue =
						UiStrings.aVk()
				};
			// The status text includes the current revision, so it differs on every refresh.
			var status =
				new UiNode(UiStrings.LG(), UiStrings.aVL(), new UiText(UiStrings.aVl() + revision));
			UiNode editor;
			// For phases where phase % 3 is not 0, the input and status sit together in one
			// container whose Variant alternates. When phase % 3 is 0, each sits in its own child
			// container. Phase 4 gives 4 % 3 = 1, so the first variant is used.
			if (phase % 3 != 0)
			{
				editor = new UiNode(UiStrings.Le(), UiStrings.aVM(), Children: [input, status]);
				editor = editor with { Variant = phase % 3 == 1 ? UiStrings.Lj() : UiStrings.LK(), Value = true };
			}
			else
			{
				editor = new UiNode(UiStrings.LF(), UiStrings.aVM(), Children:
				[
					new UiNode(UiStrings.Le(), UiStrings.No(), Children: [input]),
					new UiNode(UiStrings.Le(), UiStrings.Nq(), Children: [status])
				]);
			}

			// Odd phases reverse the 18 rows. Phase 3, for example, lists row 17 first.
			var rows = Enumerable.Range(0, 18).Select(CreateRow).ToArray();
			if (phase % 2 == 1)
				Array.Reverse(rows);
			// The root id alternates with phase parity, and the submit button uses the same id as
			// the single action state.
			var document = new ViewDocument(1, new UiNode(UiStrings.Le(), phase % 2 == 0 ? UiStrings.aVN() : UiStrings.aVm(), Children:
			[
				new UiNode(UiStrings.Lf(), UiStrings.Rl(), Children:
				[
					editor,
					new UiNode(UiStrings.LH(), UiStrings.aVn(), null, new UiText(UiStrings.aVO()), UiStrings.aVn())
					{
						Submit = true
					}
				]),
				new UiNode(UiStrings.Lg(), UiStrings.RB(), Children: rows)
			]));
			return new(UiStrings.qx(), UiStrings.aVo(), new ManagementViewContext(view, activation, UiStrings.SettingsWindow(), 1, 820, 520, true, UiStrings.fR()),
				new ViewSnapshot(view, activation, 1, ++revision, document), new ActionStateSnapshot(revision, [new ActionState(UiStrings.aVn(), null, true)]));
		}

		/// <summary>
		/// Each row holds one input. Its Variant depends on the phase current when the row is
		/// built.
		/// </summary>
		public UiNode CreateRow(int index) =>
			new(UiStrings.Lf(),
				UiStrings.aVP() + index,
				Children:
				[
					new
						UiNode(
							UiStrings.LI(),
							UiStrings.aVp() +
							index,
							null,
							new UiText(UiStrings
									  .aVQ() +
								index))
						{
							Field =
								UiStrings
									.jT(),
							TextValue =
								UiStrings
									.aVq()
						},
				])
			{
				Variant = phase % 2 == 0 ? null : UiStrings.Lj()
			};

		public Task<OperationResult> HandleRequest(string request,
			string payload)
		{
			if (request == UiStrings.Cb())
				return Task.FromResult(
					AcceptSurfaceRequest(
						payload,
						UiStrings
							.qx(),
						view,
						activation));
			if (request == UiStrings.aVC())
				return Task.FromResult(
					new
						OperationResult(true,
							UiStrings.Bx(),
							UiStrings.Bx(),
							null));
			// Counted so TestRetainedInput can require that no refresh triggered an action.
			if (request == UiStrings.aVc())
			{
				++invokes;
				return Task.FromResult(
					new
						OperationResult(true,
							UiStrings.Bx(),
							UiStrings.Bx(),
							null));
			}

			if (request == UiStrings.gK() ||
				request == UiStrings.gM())
				return Task.FromResult(
					new
						OperationResult(true,
							JsonSerializer
								.Serialize(
									BuildSnapshot(),
									ExtensionJson.Options),
							UiStrings.Bx(),
							null));
			throw new InvalidOperationException(
				UiStrings.aVD() + request);
		}

		public FrameworkElement FindById(string id)
		{
			return Descendants<FrameworkElement>(page).Single(element => AutomationProperties.GetAutomationId(element) == UiStrings.Ld() + id);
		}
	}
}
