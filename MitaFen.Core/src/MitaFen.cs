/*
 * Declares capture-source, follow-target and window-sizing enums.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

public enum CaptureKind
{
    Monitor,
    Application
}

public enum FollowTarget
{
    LeftHand,
    RightHand,
    Head
}

/// <summary>
/// Bit flags, so Reflow | UniformScale gives 3; no member is zero.
/// </summary>
[Flags]
public enum WindowSizingMode
{
    Reflow = 0b00000001,
    UniformScale = 0b00000010
}
