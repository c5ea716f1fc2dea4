using System.Drawing;
using System.Runtime.InteropServices;

namespace App.Controls;

internal readonly record struct TouchSample(int X, int Y, uint Flags);

/// <summary>
/// Injects a single touch contact through the Windows touch injection API.
/// </summary>
internal sealed class TouchInjector
{
    /// <summary>
    /// Down and update both carry in-range and in-contact. Up carries neither, and adds CancelFlag
    /// when cancelled.
    /// </summary>
    internal const uint DownFlags = 0x0002 | 0x0004 | 0x00010000;
    internal const uint UpdateFlags = 0x00020000 | 0x0002 | 0x0004;
    internal const uint UpFlags = 0x00040000;
    internal const uint CancelFlag = 0x8000;
    private readonly Action<TouchSample>? sink;
    internal struct ContactRect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Sequential layout must match the native POINTER_TOUCH_INFO that InjectTouchInput reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TouchInfo
    {
        public PointerInfo Pointer;
        public uint Flags;
        public uint Mask;
        public ContactRect Contact;
        public ContactRect RawContact;
        public uint Orientation;
        public uint Pressure;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct PointerInfo
    {
        public uint Type;
        public uint Id;
        public uint Frame;
        public uint Flags;
        public nint Device;
        public nint Target;
        public Point Pixel;
        public Point Himetric;
        public Point RawPixel;
        public Point RawHimetric;
        public uint Time;
        public uint History;
        public int InputData;
        public uint Keys;
        public ulong Performance;
        public uint Change;
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool InitializeTouchInjection(uint feedbackMask, uint maximumContacts);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool InjectTouchInput(uint contactCount, [In] TouchInfo[] contacts);
    private bool initialized;
    private Point current;

    internal bool Active { get; private set; }
    internal TouchInjector(Action<TouchSample>? sink = null) { this.sink = sink; }
    /// <summary>
    /// Same pixel step as InputSender.ToAbsoluteCoordinates. Example: bounds (0,0,800,600) with x =
    /// 1 gives X = 799.
    /// </summary>
    internal static Point ToScreenPoint(Rectangle bounds, float x, float y) => new(bounds.X + (int)Math.Round(Math.Clamp(x, 0f, 1f) * (bounds.Width - 1)), bounds.Y + (int)Math.Round(Math.Clamp(y, 0f, 1f) * (bounds.Height - 1)));
    internal void BeginTouch(Point point)
    {
        if (Active) return;
        Inject(point, DownFlags);
        current = point;
        Active = true;
    }
    internal void MoveTouch(Point point)
    {
        if (!Active) return;
        Inject(point, UpdateFlags);
        current = point;
    }
    internal void RefreshTouch()
    {
        if (Active) MoveTouch(current);
    }
    internal void EndTouch(bool cancelled = false)
    {
        if (!Active) return;
        // Active is cleared even if injection throws, so a later BeginTouch starts fresh.
        try { Inject(current, UpFlags | (cancelled ? CancelFlag : 0)); }
        finally { Active = false; }
    }
    private void Inject(Point point, uint flags)
    {
        if (sink != null)
        {
            sink(new TouchSample(point.X, point.Y, flags));
            return;
        }
        if (!initialized)
        {
            // Runs once, for a single contact.
            if (!InitializeTouchInjection(1, 3)) throw CreateInjectionError();
            initialized = true;
        }
        // Mask 1 declares the contact area, a square reaching 2 pixels each side of the point.
        var contact = new TouchInfo {
            Pointer = new() { Type = 2, Id = 0, Flags = flags, Pixel = point },
            Mask = 0x00000001,
            Contact = new() { Left = point.X - 2, Top = point.Y - 2, Right = point.X + 2, Bottom = point.Y + 2 }
        };
        // Error 21 is retried up to three times, 1 ms apart. Any other error clears Active and
        // pauses at once.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (InjectTouchInput(1, new[] { contact })) return;
            int error = Marshal.GetLastWin32Error();
            // Retry briefly only while the device reports ERROR_NOT_READY.
            if (error != 21) { Active = false; throw new PauseRequestException(Localization.UiStrings.oO() + error + Localization.UiStrings.oo() + point + Localization.UiStrings.oP() + Marshal.SizeOf<TouchInfo>(), true); }
            Thread.Sleep(1);
        }
        throw CreateInjectionError();
    }
    private static PauseRequestException CreateInjectionError() => new(Localization.UiStrings.op() + Marshal.GetLastWin32Error(), true);
}
