/*
 * One battery reading; Status gives charging text, empty text, or, without Percent,
 * UnavailableReason or a fallback.
 */
namespace App.Host;

internal sealed record BatteryReading(string Id, string Label, string Kind, int? Percent, bool Charging, string? UnavailableReason = null)
{
    public string Status => Percent.HasValue
        ? (Charging ? Localization.UiStrings.VD() : "")
        : UnavailableReason ?? Localization.UiStrings.Vd();
}
