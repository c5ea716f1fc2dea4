/*
 * Declares three kinds of window content; Layout is zero, the default.
 */
namespace MitaFen.Core;

public enum WindowContentKind
{
    Layout,
    Keyboard,
    Capture
}
