using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using MitaFen.ExtensionContracts;

namespace App;

internal static class PresentationHelper
{
    /// <summary>
    /// Returns a copy of a JSON object with the workspace presentation added under the same key
    /// the workspace capability uses. The input must be a JSON object.
    /// </summary>
    internal static JsonElement WithPresentation(JsonElement data, HostWorkspacePresentation presentation)
    {
        var node = JsonNode.Parse(data.GetRawText())!.AsObject();
        node[UiStrings.PresentationKey()] = JsonSerializer.SerializeToNode(presentation, ExtensionJson.Options);
        return ExtensionJson.Value(node);
    }
}
