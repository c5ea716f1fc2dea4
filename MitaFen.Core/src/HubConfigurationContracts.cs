/*
 * Declares plain enums for docking, controller buttons and gestures, grab-stick actions, workspace
 * phases and wrist metrics, each numbered from zero in declared order.
 */
namespace MitaFen.Core;

public enum DockSide
{
    Left,
    Right,
    Top,
    Bottom,
    /// <summary>
    /// None has value 4, not zero.
    /// </summary>
    None
}

public enum ControllerButton
{
    Trigger,
    Grip,
    Primary,
    Secondary,
    Stick,
    Menu,
    Pad
}

public enum ControllerGesture
{
    Press,
    DoublePress,
    LongPress
}

public enum GrabStickAction
{
    None,
    Scale,
    Distance
}

public enum WorkspacePhase
{
    Hidden,
    Preview,
    Visible
}

public enum WristMetric
{
    Cpu,
    Gpu,
    Memory,
    VideoMemory,
    SteamVrFps,
    CpuTemperature,
    GpuTemperature,
    CpuFrameTime,
    GpuFrameTime
}
