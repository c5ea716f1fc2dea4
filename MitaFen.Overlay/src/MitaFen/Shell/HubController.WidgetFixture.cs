/*
 * Builds one open, visible widget with a single localized button, registers its view in the
 * controller's widget map, and returns the key and view.
 */
using System;
using System.Numerics;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : App.Host.IHeadsetSession, IDisposable
{
    private static (string, WidgetView) CreateWidget(HubController controller, string name)
    {
        var definition = new WidgetDefinition
        {
            Kind = Localization.UiStrings.WidgetKind(),
            Name = name,
            Buttons = [new WidgetButton { Label = Localization.UiStrings.ButtonLabel(), Chord = Localization.UiStrings.ButtonChord() }]
        };
        // The key comes from the definition's Id, tying the stored view to this definition.
        var targetKey = WindowTarget.Widget(definition.Id);
        var widgetView = new WidgetView
        {
            Definition = definition,
            Open = true,
            Visible = true,
            LayoutWidth = WidgetWidth,
            LayoutHeight = 288,
            Pose = Matrix4x4.CreateTranslation(2f, 0f, -2f)
        };
        // Indexer assignment replaces any view already stored under this key rather than throwing.
        controller.widgetViews[targetKey] = widgetView;
        return (targetKey, widgetView);
    }
}
