using MitaFen.Core;
namespace Launcher;

/// <summary>
/// The revision goes with the next save.
/// </summary>
internal sealed record WidgetState(WidgetConfiguration Configuration, int Revision);
