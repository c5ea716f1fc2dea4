/*
 * Mutable binary tree node with optional window id, orientation flag and two children.
 */
namespace MitaFen.Core
{
    public sealed class DockNode
    {
        public System.Guid? WindowId { get; set; }
        public bool Horizontal { get; set; }
        public DockNode? First { get; set; }
        public DockNode? Second { get; set; }
    }
}
