/*
 * Runs an in-headset virtual keyboard overlay: it opens, places and closes the keyboard, sends its
 * key presses to the desktop, and draws its keys into a cached bitmap. The same part also
 * registers the app with SteamVR and sets its start-up behaviour. Opening, closing and resetting
 * all release any press or drag, reset modifier state and set nextUi to 0 so the next frame
 * redraws. RenderKeyboard builds a state signature string and returns the cached bitmap while that
 * signature is unchanged and the motion has finished. Keyboard size comes from KeyboardLayout (0,
 * 1 or 2) or from a CustomKeyboard definition when one is present.
 */
namespace MitaFen.Shell;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Valve.VR;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
	/// <summary>
	/// Joins the layout number and a separator with either an identity string, when uacDesktop
	/// reports Blocked, or the raw JSON of the first keyboard-type provider; if there is no such
	/// provider, only the layout and separator remain.
	/// </summary>
	string KeyboardDefinitionKey => KeyboardLayout.ToString() + Tr("input.divide.short") + (uacDesktop?.Blocked == true ? Tr("keyboard.sasIdentity") : extensionSnapshot.Providers.FirstOrDefault(provider => provider.Slot == KnownExtensions.KeyboardType)?.Value.GetRawText());
	/// <summary>
	/// A custom width is the widest row's units times 62, rounded up, plus a 40-pixel margin, and
	/// never less than 934. For example, a 16-unit row gives 992 + 40 = 1032. Built-in layouts use
	/// 934 for layout 0, 1402 for layout 2 and 1138 otherwise.
	/// </summary>
	int KeyboardWidth => CustomKeyboard is { } definition ? Math.Max(934, (int)Math.Ceiling(definition.Rows.Max(row => row.Keys.Sum(key => key.Units * 62d))) + 40) : KeyboardLayout switch { 2 => 1402, 0 => 934, _ => 1138 };
	float KeyboardMeters => KeyboardWidth * GetPixelScale(LocalDesktopKind, GetViewForKey(LocalDesktopKind));
	/// <summary>
	/// A custom height is 76 plus 50 per row, so 5 rows give 326, the same as layout 0; layouts 1
	/// and 2 use WidgetHeight.
	/// </summary>
	int KeyboardHeight => CustomKeyboard is { } definition ? 76 + definition.Rows.Length * 50 : KeyboardLayout == 0 ? 326 : WidgetHeight;
	/// <summary>
	/// Both keyboard and keyboardPose pass straight through to keyboardView, so a write here
	/// changes the shared view.
	/// </summary>
	OverlaySurface keyboard { get => keyboardView.Surface; set => keyboardView.Surface = value; }
	Matrix4x4 keyboardPose { get => keyboardView.Pose; set => keyboardView.Pose = value; }

	void ToggleKeyboard()
	{
		if (keyboardOpen) HideKeyboard();
		else ShowKeyboard(false);
	}

	/// <summary>
	/// Does nothing without a valid head pose. fromPrompt chooses between opening the auto-keyboard
	/// prompt and closing it. Any press or drag is ended before keyboardOpen is set, so it cannot
	/// carry over onto the new keyboard.
	/// </summary>
	void ShowKeyboard(bool fromPrompt)
	{
		if (input is null || !input.HeadValid) return;
		if (fromPrompt) autoKeyboard.OpenPrompt();
		else autoKeyboard.Close();
		keyboardIdle.MarkActivity(FrameTime);
		ReleasePress(true);
		FinishDrag();
		keyboardOpen = true;
		ResetModifierState();
		if (keyboardOpen) PlaceKeyboard(input.Head);
		// A docked keyboard gets a snap window that ends 900 ms after the current clock time.
		if (keyboardOpen && keyboardDocked) keyboardSnapUntil = clock.Elapsed.TotalMilliseconds + 900;
		nextUi = 0;
	}

	void HandleText(string recordedLabel)
	{
		// Hides only if the keyboard is open, its surface is missing or visible, it is not
		// idle-hidden, and either it is not docked (itself or as a wrist panel) or the widget
		// workspace is active; in every other case the keyboard is opened if needed and then
		// placed.
		var hide = keyboardOpen && (keyboard is null || keyboard.Visible) && !keyboardView.Idle.Hidden &&
			(!(keyboardDocked || IsPanelDockedTo(LocalDesktopKind, Tr("panel.wristKind"))) || WidgetWorkspaceActive);
		if (hide) { HideKeyboard(); return; }
		if (!keyboardOpen) ShowKeyboard(false);
		PlaceKeyboardAt(recordedLabel);
	}

	void PlaceKeyboardAt(string recordedLabel)
	{
		// Leaves placement alone when the keyboard is closed, when a hand panel already holds the
		// desktop kind, or when recordedLabel matches no panel.
		if (!keyboardOpen || FindHandPanel(LocalDesktopKind) is not null || ResolvePanel(recordedLabel) is not { } panel) return;
		var presetPlacement = GetPanelMetrics(recordedLabel, panel);
		// Undocks the keyboard and drops its dock entry before the floating pose is set;
		// SavePanelDocks then stores that change.
		keyboardDocked = false;
		panelDocks.Remove(LocalDesktopKind);
		// KeyboardMeters * KeyboardHeight / KeyboardWidth is the keyboard's height in meters.
		// Item3 is added to it, the sum is halved and negated, and 0.04 more is taken off. For
		// example, Item3 0.3 and a 0.5 m wide 934x326 keyboard (0.1745 m tall) give y = -0.237 -
		// 0.04 = -0.277.
		keyboardPose = MatrixMath.Translate(presetPlacement.Item1, 0f, -(presetPlacement.Item3 + KeyboardMeters * KeyboardHeight / KeyboardWidth) / 2f - 0.04f, FloatingPanelGap);
		keyboardView.Idle.Reset();
		SavePanelDocks(true);
		ApplyKeyboardPlacement();
		nextUi = nextAccessories = 0;
	}

	/// <summary>
	/// Ends any number, preset-name or text edit before closing, and closes with suppression
	/// recorded.
	/// </summary>
	void HideKeyboard()
	{
		EndNumberEdit();
		EndPresetRename();
		EndTextEdit(false, false);
		CloseKeyboard(true);
	}

	void CloseKeyboard(bool recordSuppression)
	{
		// With recordSuppression, the latest focused identity is passed to autoKeyboard.Close; it
		// is null when there is no focusMonitor. Without it, the prompt is only dismissed.
		if (recordSuppression) autoKeyboard.Close(focusMonitor?.Latest.Identity);
		else autoKeyboard.Dismiss();
		FinishDrag();
		// Sets the release wait for both hand slots before the press is released.
		waitForRelease[0] = waitForRelease[1] = true;
		ReleasePress(true);
		keyboardOpen = false;
		keyboardLayoutMenu = false;
		ResetModifierState();
		nextUi = 0;
	}

	void TapKey(ushort keyCode, params ushort[] modifiers) =>
		SendKeyPress(keyCode, false, modifiers);

	/// <summary>
	/// touchDown true sends ReleaseChord and false sends PressChord. Practice mode and presses
	/// taken by HandleKeyPress never reach desktop input, and nothing is sent while
	/// DesktopInputEnabled is off.
	/// </summary>
	void SendKeyPress(ushort keyCode, bool touchDown, params ushort[] modifiers)
	{
		keyboardIdle.MarkActivity(FrameTime);
		lastModifierTap = null;
		if (isPractice) { ClearModifierLatches(); SyncKeyboardModifiers(); return; }
		if (HandleKeyPress(keyCode, modifiers)) return;
		if (!Project.DesktopInputEnabled) return;
		// Marks every held modifier press as used, since it now applies to a real key.
		foreach (var pressed in modifierPresses) if (pressed is not null) pressed.Used = true;
		try
		{
			SyncKeyboardModifiers();
			// When a chord carries explicit modifiers, native modifiers are released first so they
			// do not stack with the chord's own.
			if (modifiers.Length > 0) { ReleaseNativeModifiers(); if (touchDown) desktopInput.ReleaseChord(keyCode, modifiers); else desktopInput.PressChord(keyCode, modifiers); }
			else if (touchDown) desktopInput.ReleaseChord(keyCode);
			else desktopInput.PressChord(keyCode);
		}
		catch (PauseRequestException failure) { HandleInputDenied(failure, -1); }
		finally { ClearModifierLatches(); try { SyncKeyboardModifiers(); } catch (PauseRequestException failure) { HandleInputDenied(failure, -1); } nextUi = 0; }
	}

	static Point GetCenter(Rect rect) => new(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

	/// <summary>
	/// Both provider slots are notified before the new layout is stored, and then all transient
	/// keyboard state is reset.
	/// </summary>
	void SetKeyboardLayout(int value)
	{
		NotifyProviderSlotChanged(KnownExtensions.KeyboardType);
		NotifyProviderSlotChanged(global::Localization.UiStrings.jt());
		Project.KeyboardLayout = value;
		ResetKeyboardState();
	}

	void ResetKeyboardState()
	{
		ReleasePress(true);
		FinishDrag();
		keyboardLayoutMenu = false;
		ResetModifierState();
		nextUi = 0;
		// Emptying the cached signature makes the next RenderKeyboard comparison fail, which
		// forces a full redraw.
		cachedKeyboardState = string.Empty;
		waitForRelease[0] = waitForRelease[1] = true;
	}

	/// <summary>
	/// Codes 65 to 90 are the letter keys. They are uppercase when exactly one of shift and caps is
	/// on, so shift together with caps gives lowercase. A three-character value with a space in the
	/// middle shows its third character when caps is on; otherwise it shows the first character and
	/// uses the third as the tooltip, and shift is ignored. Any other value is returned unchanged.
	/// </summary>
	internal static (string Label, string Tooltip) ResolveKeyLabels(string value, ushort keyCode, bool shift, bool capsOn)
	{
		if (keyCode is >= 65 and <= 90)
		{
			string upper = value.ToUpperInvariant(), lower = value.ToLowerInvariant();
			return (shift ^ capsOn ? upper : lower, string.Empty);
		}
		if (value.Length == 3 && value[1] == ' ')
			return capsOn ? (value[2].ToString(), string.Empty) : (value[0].ToString(), value[2].ToString());
		return (value, string.Empty);
	}

	internal BitmapSource RenderKeyboard()
	{
		// If the cache holds the empty placeholder and no deferred scene is pending, the bitmap is
		// rebuilt from the last completed scene.
		if (ReferenceEquals(cachedKeyboard, emptySettingsRaster) && HudPainter.DeferScene is null)
			cachedKeyboard = cachedKeyboardScene?.RenderBitmap();
		var now = FrameTime;
		keyboardMotion.Reduced = ReducedMotion;
		var pointerEntries = new List<(Point Point, bool Pressed)>();
		// During a drag no hand pointers are gathered. Otherwise each valid, bound hand hitting
		// this keyboard adds its UV scaled to pixels, for example (0.5, 0.25) on 934x326 becomes
		// (467, 81.5).
		foreach (var hand in dragHand >= 0 ? [] : hands)
			if (hand.Valid && hand.Bound && FindHitTarget(hand, null) is { } touch && touch.Kind == LocalDesktopKind)
				pointerEntries.Add((new Point(touch.Uv.X * KeyboardWidth, touch.Uv.Y * KeyboardHeight), hand.Trigger));
		// Falls back to the hover point only when no hand produced a pointer.
		if (dragHand < 0 && pointerEntries.Count == 0 && hoverKind == LocalDesktopKind) pointerEntries.Add((new Point(hoverUv.X * KeyboardWidth, hoverUv.Y * KeyboardHeight), hoverPressed));
		var pointers = string.Join(Tr("wrist.pointerSeparator"), pointerEntries.Select(
			entry => $"{entry.Point.X:0.0},{entry.Point.Y:0.0},{entry.Pressed}"));
		ApplyPastedText();
		// The signature covers menu, layout, settings, pointer positions to one decimal,
		// modifiers, latches and the toggle states of keys 20, 144 and 145; any change in these
		// causes a redraw.
		var stateSignature = $"{PresetNameState}{Tr("widget.trace.keyboard.field")}{keyboardLayoutMenu}{Tr("widget.trace.keyboard.field")}{KeyboardLayout}{Tr("widget.trace.keyboard.field")}{Project.KeyboardAutoPopup}{Tr("widget.trace.keyboard.field")}{ShowKeyboardVoice}{Tr("widget.trace.keyboard.field")}" +
			$"{desktopInput.TouchMode}{Tr("widget.trace.keyboard.field")}{Project.DesktopInputEnabled}{Tr("widget.trace.keyboard.field")}{pointers}{Tr("widget.trace.keyboard.field")}{string.Join(',', keyboardModifiers.Order())}{Tr("widget.trace.keyboard.field")}" +
			$"{string.Join(',', keyboardModifierLatches.OrderBy(item => item.Key))}{Tr("widget.trace.keyboard.field")}{desktopInput.IsKeyToggled(20)}{Tr("widget.trace.keyboard.field")}{desktopInput.IsKeyToggled(144)}{Tr("widget.trace.keyboard.field")}" +
			$"{desktopInput.IsKeyToggled(145)}";
		// The cache is reused only if the signature matches and the motion recorded at the last
		// render had already finished.
		if (cachedKeyboard is not null && stateSignature == cachedKeyboardState && cachedKeyboardMotionComplete) return cachedKeyboard;
		var frame = new HudPainter(KeyboardWidth, KeyboardHeight, true, null, false, Palette.ForKind(LocalDesktopKind), pointerEntries, keyboardMotion,
			Tr("keyboard.renderPrefix") + KeyboardLayout, now, InterfaceTheme);
		var labels = new[] { Tr("wrist.layout.aKey"), Tr("wrist.layout.jisKey"), Tr("wrist.layout.isoKey") };
		frame.DrawHitLabel(CustomKeyboard is null ? labels[KeyboardLayout] : Tr("wrist.layout.customKey"), new(KeyboardWidth - 254, 12, 148, 32), () =>
		{
			keyboardLayoutMenu = !keyboardLayoutMenu;
			ResetKeyboardState();
		}, keyboardLayoutMenu, false, false);
		// Replaces the label and tooltip of the hit region that DrawHitLabel has just appended.
		frame.Hits[^1] = frame.Hits[^1] with
		{
			Label = Tr("privacy.panelOptions.menu"),
			Tooltip = Tr("wrist.layout.menuTooltipPrefix") + labels[KeyboardLayout] + Tr("wrist.layout.menuTooltipSuffix")
		};
		frame.DrawIconButton(Tr("source.keyboardNotice.autoPrompt"), new(KeyboardWidth - 96, 12, 32, 32), () =>
		{
			Project.KeyboardAutoPopup = !Project.KeyboardAutoPopup;
			ResetKeyboardState();
		}, Project.KeyboardAutoPopup, Tr("wrist.layout.autoPopupTooltip"), BuildKeyboardStatus(), false);
		// Custom and layout 0 keyboards keep Escape at the top left, so Shift and Ctrl start at x
		// 86; the other layouts move Escape down, so they start at 20.
		var shiftX = CustomKeyboard is not null || KeyboardLayout == 0 ? 86.0 : 20.0;
		frame.DrawButton(Tr("input.shiftActive"), new(shiftX, 12, 64, 32), () => ToggleModifierLock(ModifierSideIndependent(16)), false, KeyboardInputEnabled, false, true, OpacityPaddingX, true, false, false, false, null);
		frame.DrawButton(Tr("input.controlActive"), new(shiftX + 74, 12, 64, 32), () => ToggleModifierLock(ModifierSideIndependent(17)), false, KeyboardInputEnabled, false, true, OpacityPaddingX, true, false, false, false, null);
		frame.DrawIconButton(Tr("wrist.hide"), new(KeyboardWidth - 52, 12, 32, 32), HideKeyboard, false, null, null, false);
		// While text is edited locally, caps follows presetNameCaps instead of the system
		// caps-lock toggle.
		var caps = LocalTextEditing ? presetNameCaps : desktopInput.IsKeyToggled(20);
		var shift = keyboardModifiers.Contains((ushort)16);
		var keyActions = new KeyboardPanelActions { Host = this, Renderer = frame, caps = caps, shift = shift };
		void DrawKey(string label, ushort key, Rect bounds, bool extended) => keyActions.DrawKey(label, key, bounds, extended);
		void DrawKeyRow(double top, (string Label, ushort Key, double Weight)[] keys) => keyActions.DrawKeyRow(top, keys);
		void DrawWinKeyButton(Rect bounds) => keyActions.DrawWinKeyButton(bounds);
		if (CustomKeyboard is { } customLayout)
		{
			DrawKey(Tr("input.escape"), 27, new(20, 12, 54, 32), false);
			for (var row = 0; row < customLayout.Rows.Length; row++)
			{
				var rowKeys = customLayout.Rows[row].Keys;
				// Unit width is the row width, less the 40-pixel margin and the 6-pixel gaps,
				// divided by the total units. For example, 15 keys and 16 units at width 1032 give
				// (1032 - 40 - 84) / 16 = 56.75.
				var unit = (KeyboardWidth - 40 - (rowKeys.Length - 1) * 6) / rowKeys.Sum(key => key.Units);
				var x = 20d;
				foreach (var key in rowKeys)
				{
					var width = unit * key.Units;
					DrawKey(key.Label, key.Key, new(x, 62 + row * 50, width, 44), key.Extended);
					x += width + 6;
				}
			}
		}
		else
		{
			// Layout 0 has no function row, so its key rows start at 62; the other layouts start
			// at 126, below the F-keys at 62.
			var y = KeyboardLayout == 0 ? 62.0 : 126.0;
			DrawKey(Tr("input.escape"), 27, new(20, KeyboardLayout == 0 ? 12 : 62, 54, KeyboardLayout == 0 ? 32 : 42), false);
			if (KeyboardLayout != 0)
			{
				// F-keys come in groups of four spaced 270 apart, with keys 60 apart, and use
				// codes 112 + i. For example, F6 (i = 5) lands at NoticeHeight + 270 + 60.
				for (int i = 0; i < 12; i++) DrawKey(Tr("keyboard.function.prefix") + (i + 1), (ushort)(112 + i), new(NoticeHeight + i / 4 * 270 + i % 4 * 60, 62, 54, 42), false);
				DrawKey(Tr("input.printScreen.short"), 44, new(944, 62, 54, 42), false);
				DrawKey(Tr("input.scrollLock"), 145, new(1004, 62, 54, 42), false);
				DrawKey(Tr("input.pause"), 19, new(1064, 62, 54, 42), false);
			}
			DrawKeyRow(y, [
				(Tr("key.oem3"), 192, 1), (Tr("key.1"), 49, 1),
				(Tr("key.2"), 50, 1), (Tr("key.3"), 51, 1),
				(Tr("key.4"), 52, 1), (Tr("key.5"), 53, 1),
				(Tr("key.6"), 54, 1), (Tr("key.7"), 55, 1),
				(Tr("key.8"), 56, 1), (Tr("key.9"), 57, 1),
				(Tr("key.0"), 48, 1), (Tr("key.oemMinus"), 189, 1),
				(Tr("key.oemPlus"), 187, 1), (Tr("input.backspace"), 8, 2)]);
			// Each character of the localized row string is used both as the key label and, cast
			// to ushort, as the key code.
			var topRow = ((string)Tr("layout.topRow")).Select(character => (character.ToString(), (ushort)character, 1.0)).ToList();
			topRow.Insert(0, (Tr("key.tab"), 9, 1.5));
			topRow.Add((Tr("key.oemOpenBrackets"), 219, 1));
			topRow.Add((Tr("key.oemCloseBrackets"), 221, 1));
			topRow.Add((Tr("key.backslash"), 220, 1.5));
			DrawKeyRow(y + 50, [.. topRow]);
			var homeRow = ((string)Tr("layout.homeRow")).Select(character => (character.ToString(), (ushort)character, 1.0)).ToList();
			homeRow.Insert(0, (Tr("input.capsLock"), 20, 1.75));
			homeRow.Add((Tr("key.oem1"), 186, 1));
			homeRow.Add((Tr("key.oemQuotes"), 222, 1));
			homeRow.Add((Tr("key.enter"), 13, 2.25));
			DrawKeyRow(y + 100, [.. homeRow]);
			var bottomRow = ((string)Tr("layout.bottomRow")).Select(character => (character.ToString(), (ushort)character, 1.0)).ToList();
			bottomRow.Insert(0, (Tr("key.shift"), 16, 2.25));
			bottomRow.Add((Tr("key.oemComma"), 188, 1));
			bottomRow.Add((Tr("key.oemPeriod"), 190, 1));
			bottomRow.Add((Tr("key.oemQuestion"), 191, 1));
			bottomRow.Add((Tr("key.shift"), 16, 2.75));
			DrawKeyRow(y + 150, [.. bottomRow]);
			if (KeyboardLayout == 0)
			{
				var bottom = y + 200;
				DrawKey(Tr("key.ctrl"), 17, new(20, bottom, 70, 44), false);
				DrawKey(Tr("input.windows.short", "Win"), 91, new(96, bottom, 70, 44), false);
				DrawKey(Tr("key.alt"), 18, new(172, bottom, 70, 44), false);
				// When the voice button is shown, the space bar shrinks from 404 to 354 and the
				// right Alt moves left to make room for it.
				if (ShowKeyboardVoice)
				{
					DrawKey(Tr("input.space"), 32, new(248, bottom, 354, 44), false);
					DrawKey(Tr("key.alt"), 18, new(608, bottom, 70, 44), false);
					DrawWinKeyButton(new(684, bottom, 44, 44));
				}
				else
				{
					DrawKey(Tr("input.space"), 32, new(248, bottom, 404, 44), false);
					DrawKey(Tr("key.alt"), 18, new(658, bottom, 70, 44), false);
				}
				DrawKey(Tr("input.left.short"), 37, new(740, bottom, 54, 44), false);
				// Up and Down share one key-height slot, each 19 pixels tall with a 6-pixel gap.
				DrawKey(Tr("input.up.short"), 38, new(800, bottom, 54, 19), false);
				DrawKey(Tr("input.down.short"), 40, new(800, bottom + 25, 54, 19), false);
				DrawKey(Tr("input.right.short"), 39, new(860, bottom, 54, 44), false);
			}
			else
			{
				DrawKeyRow(y + 200, [(Tr("key.ctrl"), 17, 1.25), (Tr("input.windows.short", "Win"), 91, 1.25), (Tr("key.alt"), 18, 1.25),
					(Tr("input.space"), 32, 6.25), (Tr("key.alt"), 18, 1.25), (Tr("input.windows.short", "Win"), 91, 1.25),
					(Tr("key.apps"), 93, 1.25), (Tr("key.ctrl"), 17, 1.25)]);
				(string Label, ushort KeyCode)[] navigation =
				[
					(Tr("input.insert.short"), 45), (Tr("input.home.short"), 36), (Tr("input.pageUp.short"), 33),
					(Tr("input.delete.short"), 46), (Tr("input.end.short"), 35), (Tr("input.pageDown.short"), 34)
				];
				for (int i = 0; i < navigation.Length; i++) DrawKey(navigation[i].Label, navigation[i].KeyCode, new(944 + i % 3 * 60, y + i / 3 * 50, 54, 44), false);
				DrawKey(Tr("input.up.short"), 38, new(1004, y + 150, 54, 44), false);
				DrawKey(Tr("input.left.short"), 37, new(944, y + 200, 54, 44), false);
				DrawKey(Tr("input.down.short"), 40, new(1004, y + 200, 54, 44), false);
				DrawKey(Tr("input.right.short"), 39, new(1064, y + 200, 54, 44), false);
			}
			// Only layout 2 draws a numpad, at x 1148 to 1382, which fits inside its 1402-pixel
			// width.
			if (KeyboardLayout == 2)
			{
				DrawKey(Tr("input.numLock.short", "Lock"), 144, new(1148, y, 54, 44), false);
				DrawKey(Tr("input.divide.short"), 111, new(1208, y, 54, 44), false);
				DrawKey(Tr("input.multiply.short"), 106, new(1268, y, 54, 44), false);
				DrawKey(Tr("input.subtract.short"), 109, new(1328, y, 54, 44), false);
				for (int row = 0; row < 3; row++)
					for (int column = 0; column < 3; column++)
					{
						// Row 0 gives 7, 8 and 9 and row 2 gives 1, 2 and 3; the key code is 96
						// plus the digit.
						int number = 7 - row * 3 + column;
						DrawKey(number.ToString(), (ushort)(96 + number), new(1148 + column * 60, y + 50 + row * 50, 54, 44), false);
					}
				DrawKey(Tr("key.plus"), 107, new(1328, y + 50, 54, 94), false);
				// This Enter is drawn with the extended flag set, unlike the main Enter.
				DrawKey(Tr("key.enter"), 13, new(1328, y + 150, 54, 94), true);
				DrawKey(Tr("numpad.zero"), 96, new(1148, y + 200, 114, 44), false);
				DrawKey(Tr("key.decimal"), 110, new(1268, y + 200, 54, 44), false);
			}
		}
		if (keyboardLayoutMenu)
		{
			// With the menu open, all earlier hits are removed, so only the layout buttons and the
			// full-surface region added last respond. A tap outside the buttons resets state,
			// which also closes the menu.
			frame.Hits.Clear();
			frame.DrawPopupFrame(new(KeyboardWidth - 254, 50, 148, 126));
			for (int layout = 0; layout < labels.Length; layout++)
			{
				// A copy of the loop index is needed because the for variable is shared by every
				// closure.
				var selected = layout;
				frame.DrawButton(labels[layout], new(KeyboardWidth - 246, 56 + layout * 38, 136, 34), () => SetKeyboardLayout(selected),
					KeyboardLayout == selected, true, false, true, OpacityPaddingX, true, false, false, false, null);
			}
			frame.Hits.Add(new HitRegion(new Rect(0, 0, KeyboardWidth, KeyboardHeight), _ => ResetKeyboardState(), false, Tr("input.keyboardSurface"), null, false, string.Empty, null));
		}
		keyboardHits = frame.Hits;
		cachedKeyboardState = stateSignature;
		// Records whether the motion had finished when this frame was drawn, so the cache stays
		// invalid while an animation is still running.
		cachedKeyboardMotionComplete = now >= keyboardMotion.Until;
		cachedKeyboard = frame.RenderBitmap();
		cachedKeyboardScene = frame.CompletedScene;
		return cachedKeyboard;
	}

	/// <summary>
	/// Serializes an anonymous object whose property names become the JSON keys; binaryPath is
	/// written exactly as given.
	/// </summary>
	internal static string BuildSettingsJson(string binaryPath) => JsonSerializer.Serialize(new
	{
		source = Tr("startup.manifest.source"),
		applications = new[]
		{
			new
			{
				app_key = KnownExtensions.AppKey,
				launch_type = Tr("startup.manifest.launchType"),
				binary_path_windows = binaryPath,
				is_dashboard_overlay = true,
				strings = new
				{
					en_us = new { name = Tr("startup.manifest.name"), description = Tr("startup.manifest.description") }
				}
			}
		}
	});

	void ApplySteamVrStartup()
	{
		// startupApplied is cleared first and set again only after both registration and
		// identification succeed, so a failure or early return leaves it null.
		startupApplied = null;
		// Skips registration unless settings persist, SteamVR is connected and no live trace is
		// running.
		if (!persist || !connected || liveTrace is not null) return;
		try
		{
			ManifestManager.RegisterApplication(AppContext.BaseDirectory, Project.SteamVrAutoStart, null);
			// Identifies the running process, by its id, under the app key; any error other than
			// None is thrown so the shared catch logs it and shows a notice.
			var error = OpenVR.Applications.IdentifyApplication((uint)Environment.ProcessId, KnownExtensions.AppKey);
			if (error != EVRApplicationError.None)
				throw new InvalidOperationException(error.ToString());
			startupApplied = Project.SteamVrAutoStart;
		}
		catch (Exception failure)
		{
			startupApplied = null;
			log(failure.ToString());
			ShowNotice(Tr("settings.startup.notice.registerError"));
		}
	}

	void ToggleSteamVrAutoStart()
	{
		Project.SteamVrAutoStart = !Project.SteamVrAutoStart;
		ApplySteamVrStartup();
		nextUi = 0;
	}

	/// <summary>
	/// Passes null for the auto-start argument and startAtLogin for the other one, the reverse of
	/// ApplySteamVrStartup's call, and the success notice depends on startAtLogin.
	/// </summary>
	void SetSteamVrAutoStart(bool startAtLogin)
	{
		try
		{
			ManifestManager.RegisterApplication(AppContext.BaseDirectory, null, startAtLogin);
			ShowNotice(startAtLogin
				? Tr("settings.startup.notice.created")
				: Tr("settings.startup.notice.createdManualLaunch"));
		}
		catch (Exception failure)
		{
			log(failure.ToString());
			ShowNotice(Tr("settings.startup.notice.shortcutError"));
		}
		nextUi = 0;
	}
}
