using Launcher;
using App.Host;
using System.Text.Json;
using MitaFen.Core;

namespace Desktop;

internal sealed class WidgetConfigurationSource(HudClient client, WidgetState initial) : IWidgetConfigurationStore
{
    private HudClient client = client; private WidgetState current = initial;
    /// <summary>
    /// The serialize round trip hands out a copy, so callers cannot alter the stored state.
    /// </summary>
    public WidgetConfiguration Load() => System.Text.Json.JsonSerializer.Deserialize<WidgetConfiguration>(System.Text.Json.JsonSerializer.Serialize(current.Configuration))!;
    /// <summary>
    /// Saving is async only.
    /// </summary>
    public void Save(WidgetConfiguration c) => throw new System.InvalidOperationException(Localization.UiStrings.aWy());
    /// <summary>
    /// Sends the held revision and stores the one returned. A failed send leaves the state
    /// unchanged.
    /// </summary>
    public async System.Threading.Tasks.Task SaveAsync(WidgetConfiguration c) { var json = System.Text.Json.JsonSerializer.Serialize(c); var response = await client.SendAsync(Localization.UiStrings.SetConfigurationCommand(), json, current.Revision); current = new WidgetState(System.Text.Json.JsonSerializer.Deserialize<WidgetConfiguration>(json)!, int.Parse(response.Data)); }
    internal async System.Threading.Tasks.Task<bool> SendTextAsync(string text) { await client.SendAsync(Localization.UiStrings.cg(), text); return true; }
}
