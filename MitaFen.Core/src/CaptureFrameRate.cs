namespace MitaFen.Core;

/// <summary>
/// Capture performance modes that CustomizationPolicy.CaptureRate takes. Sixty, the default mode
/// (HubProject.CapturePerformance 0), captures a secondary source at 60 frames per second, capped
/// at the headset refresh.
/// </summary>
public static class CaptureFrameRate
{
    public const int Sixty = 0;
}
