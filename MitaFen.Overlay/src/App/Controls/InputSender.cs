using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App.Controls;

/// <summary>
/// Sends mouse, keyboard and touch input to the desktop on behalf of the user.
/// </summary>
internal sealed class InputSender : IDisposable
{
    /// <summary>
    /// pressedButtons holds the buttons this class treats as down, including a caption drag that
    /// sent no mouse event. ordinaryButtons holds only buttons whose down went through plain
    /// SendInput and has had no up yet.
    /// </summary>
    private uint pressedButtons, ordinaryButtons;
    private global::App.WindowDragHandler? hostCaption;
    private global::App.CaptureSource? dragOwner;
    private long? securePointerEpoch;
    private readonly Action<uint>? testSink;
    private readonly TouchInjector touch;
    /// <summary>
    /// Sends up events for everything still down through plain SendInput, then clears both records.
    /// Skipped in tests and while Uac is blocked.
    /// </summary>
    internal void ReleaseOrdinary()
    {
        if (HasTestSink || Uac?.Blocked == true) return;
        // Down flags 2, 8 and 32 become their up flags 4, 16 and 64 when shifted left once.
        foreach (uint button in new uint[] { 2, 8, 32 })
        {
            if ((ordinaryButtons & button) != 0)
                SendInput(1, new[] { new InputEvent { mouse = new() { dwFlags = button << 1 } } }, Marshal.SizeOf<InputEvent>());
        }
        // Entries are stored without the up bit, so OR-ing 2 gives the key-up and keeps the
        // extended bit.
        foreach (var (key, flags) in ordinaryKeys)
            SendInput(1, new[] { new InputEvent { type = 1, keyboard = new() { wVk = key, dwFlags = flags | 2 } } }, Marshal.SizeOf<InputEvent>());
        ordinaryButtons = 0;
        ordinaryKeys.Clear();
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint cInputs, InputEvent[] pInputs, int cbSize);
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);
    private bool pressed => pressedButtons != 0;
    internal global::Launcher.FrameSyncService? Uac { get; set; }
    internal Func<global::App.CaptureSource?, long?>? UacFrameEpoch { get; set; }
    /// <summary>
    /// Returns false only when Uac is not blocked, so the caller falls back to SendInput. Once
    /// blocked it never falls back: a missing epoch or a rejected enqueue throws. Pointer events
    /// reuse the epoch recorded by the last MoveTo, while keyboard events ask for the current one.
    /// </summary>
    private bool TrySendSecure(InputEvent input)
    {
        if (Uac?.Blocked != true) return false;
        long? epoch = input.type == 0 ? securePointerEpoch : UacFrameEpoch?.Invoke(null);
        if (epoch == null) throw new PauseRequestException(Localization.UiStrings.oi(), false);
        bool sent = Uac.EnqueueInput(input.type, input.mouse.dx, input.mouse.dy, input.type == 0 ? input.mouse.dwFlags : input.keyboard.dwFlags, (uint)(input.type == 0 ? input.mouse.mouseData : 0), input.type == 1 ? input.keyboard.wVk : (ushort)0, input.type == 1 ? input.keyboard.wScan : (ushort)0, epoch);
        if (!sent) throw new PauseRequestException(Localization.UiStrings.oi(), false);
        return true;
    }

    private readonly HashSet<(ushort key, uint flags)> ordinaryKeys = new();
    private bool enabled = true;

    public InputSender(Action<uint>? testSink = null)
    {
        this.testSink = testSink;
        touch = new TouchInjector(testSink == null ? null : ForwardTouch);
    }

    /// <summary>
    /// Disabling input releases every held button first.
    /// </summary>
    public bool Enabled
    {
        get => enabled;
        set
        {
            // finally stores the new value even if a release throws.
            try
            {
                if (!value) ReleaseAll(cancelled: true);
            }
            finally
            {
                enabled = value;
            }
        }
    }
    public long Events { get; private set; }
    internal bool HasTestSink => testSink is not null;
    internal Action<uint>? MouseTestSink { get; set; }
    internal Func<ushort, bool>? LockStateTestSource { get; set; }
    public bool IsKeyToggled(ushort key) => LockStateTestSource?.Invoke(key) ?? (!HasTestSink && (GetKeyState(key) & 1) != 0);
    /// <summary>
    /// Maps a normalized point in host to SendInput's 0..65535 virtual-desktop range. Subtracting
    /// one from the width sends 1.0 to the last pixel, and Math.Max avoids dividing by zero.
    /// Example: host (100,50,201,101) with x = 0.5 gives pixel 200; on a 1921-wide screen at 0, 200
    /// * 65535 / 1920 rounds to 6827.
    /// </summary>
    public static (int x, int y) ToAbsoluteCoordinates(Rectangle host, float x, float y, Rectangle virtualScreen) {
        int pixelX = host.X + (int)Math.Round(Math.Clamp(x, 0, 1) * (host.Width - 1));
        int pixelY = host.Y + (int)Math.Round(Math.Clamp(y, 0, 1) * (host.Height - 1));
        return ((int)Math.Round((pixelX - virtualScreen.X) * 65535.0 / Math.Max(1, virtualScreen.Width - 1)), (int)Math.Round((pixelY - virtualScreen.Y) * 65535.0 / Math.Max(1, virtualScreen.Height - 1)));
    }

    public void MoveTo(global::App.CaptureSource window, float x, float y, bool extendBeyondOwnedWindow = false, bool topMost = false, bool continueActive = false)
    {
        if (!Enabled) return;
        // While blocked, coordinates map onto the secure frame. An epoch that differs from the one
        // reported for this window pauses input.
        if (Uac?.Blocked == true)
        {
            var frame = Uac.Current;
            securePointerEpoch = UacFrameEpoch?.Invoke(window);
            if (!Uac.Ready || frame is null || securePointerEpoch != frame.Frame.Epoch) throw new PauseRequestException(Localization.UiStrings.oi(), false);
            var secure = frame.Frame;
            var pixel = ToAbsoluteCoordinates(new(secure.X, secure.Y, secure.Width, secure.Height), x, y, SystemInformation.VirtualScreen);
            SendMouse(new() { mouse = new() { dx = pixel.x, dy = pixel.y, dwFlags = 0xC001 } });
            return;
        }
        var target = window;
        if (window.IsWindow && !HasTestSink)
        {
            var live = global::Launcher.WindowHelper.RefreshWindow(window) ?? throw new PauseRequestException(Localization.UiStrings.oJ(), false);
            // During a press or touch with continueActive, the original target stays, so the
            // gesture keeps its coordinate space.
            if (!continueActive || (!pressed && !touch.Active)) target = live;
            if (topMost) global::Launcher.WindowHelper.ActivateIfNotForeground(target.Window);
            else if (!pressed && !touch.Active && !global::Launcher.WindowHelper.IsForeground(target.Window)) return;
            if (!global::Launcher.WindowHelper.HitTestWindow(target, x, y, continueActive && (pressed || touch.Active) ? dragOwner : null))
            {
                // Leaving the window mid-gesture or on a topMost move pauses input. An idle miss
                // is ignored.
                if (topMost || pressed || touch.Active) throw new PauseRequestException(Localization.UiStrings.oj(), false);
                return;
            }
        }
        touchPoint = TouchInjector.ToScreenPoint(target.Bounds, x, y);
        hostCaption?.ApplyDrag(touchPoint);
        if (touch.Active)
        {
            touch.MoveTouch(touchPoint);
            if (!extendBeyondOwnedWindow) return;
        }
        // In touch mode the cursor moves only while a button is held or extendBeyondOwnedWindow is
        // set.
        if (TouchMode && !extendBeyondOwnedWindow && !pressed) return;
        var absolute = ToAbsoluteCoordinates(target.Bounds, x, y, SystemInformation.VirtualScreen);
        SendMouse(new() { type = 0, mouse = new() { dx = absolute.x, dy = absolute.y, dwFlags = 0xC001 } });
    }

    /// <summary>
    /// A zero relative move: the cursor stays where it is, but held buttons get a fresh move
    /// event, so a drag whose ray has left the window keeps running. A touch contact that is down
    /// is refreshed at its last point instead, so the system does not cancel it. The secure
    /// desktop's helper takes absolute moves only, so none is sent while it is blocked.
    /// </summary>
    public void SendRelativeMotion()
    {
        if (!Enabled || Uac?.Blocked == true) return;
        if (touch.Active) { RefreshTouch(); return; }
        SendMouse(new() { type = 0, mouse = new() { dwFlags = 0x0001 } });
    }

    public void PressButton(uint button = 2)
    {
        // Repeated presses are ignored, as is a left press while a contact is down.
        if (!Enabled || (pressedButtons & button) != 0 || (button == 2 && touch.Active)) return;
        // The first press of a gesture records the window under the point, and MoveTo's hit test
        // then accepts it as dragOwner.
        if (!pressed && !touch.Active) dragOwner = HasTestSink || Uac?.Blocked == true ? null : global::Launcher.WindowHelper.FindWindowAt(touchPoint);
        // A left press on a host caption goes to the drag handler and sends no mouse event. The
        // bit is still set so that ReleaseButton hands the release to the handler.
        if (!HasTestSink && Uac?.Blocked != true && button == 2 && (hostCaption = global::App.WindowDragHandler.FromPoint(touchPoint)) != null)
        {
            pressedButtons |= button;
            return;
        }
        if (TouchMode && button == 2)
        {
            touch.BeginTouch(touchPoint);
            return;
        }
        // With a contact down, the mouse moves to the contact point first. A 1x1 rect at offset
        // 0,0 gives that exact pixel.
        if (touch.Active)
        {
            var down = ToAbsoluteCoordinates(new(touchPoint.X, touchPoint.Y, 1, 1), 0, 0, SystemInformation.VirtualScreen);
            SendMouse(new() { mouse = new() { dx = down.x, dy = down.y, dwFlags = 0xC001 } });
        }
        SendMouse(new() { mouse = new() { dwFlags = button } });
        pressedButtons |= button;
    }
    public void ReleaseButton(uint button, bool cancelled = false)
    {
        // A contact sets no bit in pressedButtons, so every left release ends it.
        if (button == 2) touch.EndTouch(cancelled);
        if ((pressedButtons & button) != 0)
        {
            pressedButtons &= ~button;
            var p = hostCaption;
            if (button == 2 && p is not null)
            {
                hostCaption = null;
                p.HandleMouseMove(touchPoint, cancelled);
            } else
            {
                SendMouse(new() { mouse = new() { dwFlags = button << 1 } });
            }
        }
        if (!pressed && !touch.Active) dragOwner = null;
    }
    public void ReleaseAll(bool cancelled = false)
    {
        PauseRequestException? fail = null;
        // Visits 2, 8 and 32. Every button is tried even after a failure, and the first failure is
        // rethrown.
        for (uint button = 2; button <= 32; button <<= 2)
        {
            try { ReleaseButton(button, cancelled); }
            catch (PauseRequestException ex) { fail ??= ex; }
        }
        if (fail is not null) throw fail;
    }

    public void RightClick()
    {
        if (!Enabled) return;
        try { PressButton(8); } finally { ReleaseButton(8, false); }
    }
    public void PressChord(ushort key, params ushort[] modifiers) => SendChord(key, false, modifiers);
    public void ReleaseChord(ushort key, params ushort[] modifiers) => SendChord(key, true, modifiers);
    private void SendChord(ushort key, bool held, ushort[] modifiers)
    {
        if (!Enabled) return;
        var acquired = new List<(ushort key, bool held)>();
        PauseRequestException? fail = null;
        try
        {
            // Distinct stops a repeated modifier from going down twice. acquired lists only what
            // was sent, so cleanup releases just those.
            foreach (var modifier in modifiers.Distinct()) { acquired.Add((modifier, false)); SendKeyEvent(modifier, false, false); }
            acquired.Add((key, held));
            SendKeyEvent(key, false, held);
        } catch (PauseRequestException ex) { fail = ex; }
        finally
        {
            // Releases in reverse order even after a failure. The first failure wins.
            for (int i = acquired.Count - 1; i >= 0; i--)
                try { SendKeyEvent(acquired[i].key, true, acquired[i].held); } catch (PauseRequestException ex) { fail ??= ex; }
        }
        if (fail is not null) throw fail;
    }
    internal Action<ushort, bool>? KeyTestSink { get; set; }
    internal Action<ushort, uint>? KeyFlagsTestSink { get; set; }
    /// <summary>
    /// Key-ups pass while disabled so held keys can still be released.
    /// </summary>
    internal void SendKey(ushort key, bool up) { if (up || Enabled) SendKeyEvent(key, up); }
    private void SendKeyEvent(ushort key, bool up, bool held = false)
    {
        // Up sets bit 2. Keys 0x21-0x2E, 0x5B, 0x5D, 0x6F and 0x90 get bit 1, which held also
        // sets.
        uint flags = (uint)(up ? 2 : 0) | ((key is >= 0x21 and <= 0x2e or 0x5b or 0x5d or 0x6f or 0x90) ? 1u : 0u);
        if (held) flags |= 1;
        KeyFlagsTestSink?.Invoke(key, flags);
        if (KeyTestSink is not null) KeyTestSink(key, up);
        else if (testSink is not null) testSink(flags);
        else
        {
            var input = new InputEvent { type = 1, keyboard = new() { wVk = key, dwFlags = flags } };
            if (!TrySendSecure(input))
            {
                var attempt = new[] { input };
                if ((int)SendInput(1, attempt, Marshal.SizeOf<InputEvent>()) != 1)
                    throw new PauseRequestException(Localization.UiStrings.oK(), true);
                // Tracked with the up bit cleared, so a key's down and its up hit the same entry.
                if (up) ordinaryKeys.Remove((key, flags & ~2u));
                else ordinaryKeys.Add((key, flags & ~2u));
            }
        }
        Events++;
    }

    /// <summary>
    /// Sends literal Unicode text, one down/up pair per character.
    /// </summary>
    public void TypeText(string text)
    {
        if (!Enabled) return;
        // Works per UTF-16 unit, so a surrogate pair goes out as two pairs. Flag 4 sends wScan as
        // a Unicode character and 6 adds key-up. Nothing is tracked in ordinaryKeys, since each up
        // directly follows its down.
        foreach (char unit in text)
        {
            var down = new InputEvent { type = 1, keyboard = new() { wScan = unit, dwFlags = 4 } };
            var up = new InputEvent { type = 1, keyboard = new() { wScan = unit, dwFlags = 6 } };
            var inputs = new[] { down, up };
            if (testSink is not null) { testSink(4); testSink(6); }
            else if (Uac?.Blocked == true)
            {
                foreach (var input in inputs) TrySendSecure(input);
            }
            else if ((int)SendInput(2, inputs, Marshal.SizeOf<InputEvent>()) != inputs.Length)
                throw new PauseRequestException(Localization.UiStrings.oK(), true);
            Events += 2;
        }
    }

    /// <summary>
    /// Example: 2 steps at speed 1 give 120. Speed is clamped to 0.5..10, so 1 step at speed 20
    /// gives 600.
    /// </summary>
    internal static int ToWheelDelta(float steps, double scrollSpeed) =>
        (int)Math.Round(steps * 60 * Math.Clamp(scrollSpeed, .5, 10));
    public void Scroll(float steps, bool horizontal = false, double scrollSpeed = 1)
    {
        // Steps of 0.3 or less either way are dropped. A negative delta keeps its two's-complement
        // bits through the uint cast.
        if (Enabled && Math.Abs(steps) > .3f) SendMouse(new() { mouse = new() { dwFlags = horizontal ? 0x1000u : 0x0800u, mouseData = (uint)ToWheelDelta(steps, scrollSpeed) } });
    }
    private void SendMouse(InputEvent input)
    {
        if (MouseTestSink is not null)
        {
            MouseTestSink(input.mouse.dwFlags);
            return;
        }
        if (testSink is not null)
        {
            testSink(input.mouse.dwFlags);
            return;
        }
        if (!TrySendSecure(input))
        {
            var attempt = new[] { input };
            if ((int)SendInput(1, attempt, Marshal.SizeOf<InputEvent>()) != 1) throw MakeInputError(input.mouse.dwFlags);
            uint button = input.mouse.dwFlags;
            // Down flags add to ordinaryButtons; up flags shifted right clear the matching down
            // bit.
            if (button is 0x2 or 0x8 or 0x20) ordinaryButtons |= button;
            if (button is 0x4 or 0x10 or 0x40) ordinaryButtons &= ~(button >> 1);
        }
        Events++;
    }
    internal static PauseRequestException MakeInputError(uint flags) => new PauseRequestException(Localization.UiStrings.ok(), (flags & (0x4 | 0x10 | 0x40)) != 0);

    /// <summary>
    /// Releases every held button.
    /// </summary>
    public void Dispose() => ReleaseAll(cancelled: true);
    internal Action<TouchSample>? TouchTestSink { get; set; }
    internal bool TouchMode
    {
        // Reads as off while Uac is blocked.
        get => touchMode && Uac?.Blocked != true;
        set
        {
            if (touchMode == value) return;
            // Releases everything before switching, so nothing stays down from the old mode.
            ReleaseAll(cancelled: true);
            touchMode = value;
        }
    }
    private Point touchPoint;
    private bool touchMode;
    internal void RefreshTouch() => touch.RefreshTouch();
    private void ForwardTouch(TouchSample sample) => TouchTestSink?.Invoke(sample);

    private struct MouseInput
    {
        public int dx, dy; public uint mouseData, dwFlags, time; public nuint dwExtraInfo;
    }
    /// <summary>
    /// 64-bit INPUT layout: type at 0, union at 8, 40 bytes in all, which is the size passed as
    /// cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct InputEvent { [FieldOffset(0)] public uint type; [FieldOffset(8)] public MouseInput mouse; [FieldOffset(8)] public KeyboardInput keyboard; }
    private struct KeyboardInput { public ushort wVk, wScan; public uint dwFlags, time; public nuint dwExtraInfo; }
}
