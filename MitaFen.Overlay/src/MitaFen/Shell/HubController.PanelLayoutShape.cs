/*
 * Gives a panel layout shape a mount target that can be set at initialisation, and deconstructs
 * the shape into its key, size, visibility, dock and mount.
 */
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    private sealed partial record PanelLayoutShape
    {
        public object? Mount
        {
            get=>mount;
            init=>mount=value;
        }

        /// <summary>
        /// Yields the six values in the order key, width, height, visible, dock, mount.
        /// </summary>
        public void Deconstruct(
            out string            key,
            out float             width,
            out float             height,
            out bool              visible,
            out PanelDock         dock,
            out object?           mountTarget)
        {
            key=Key;
            width=Width;
            height=Height;
            visible=Visible;
            dock=Dock;
            mountTarget=Mount;
        }
    }
}
