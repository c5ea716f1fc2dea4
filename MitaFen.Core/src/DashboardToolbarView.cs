namespace MitaFen.Core;

/// <summary>
/// Views the dashboard toolbar shows; a widget's view key is the member name and the widget id.
/// </summary>
public enum DashboardToolbarView
{
    Widget
}
