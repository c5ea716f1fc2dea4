/*
 * Groups overlay surfaces made on one thread so they share a key prefix and can be hidden
 * together. A surface reads the thread-static Current in its constructor, so EnterScope must run
 * before surfaces are created. Scopes nest, and each restores the group that was current before
 * it.
 */
using System;
using System.Collections.Generic;
using MitaFen.Core;

namespace App.Controls;

internal sealed class OverlayGroup
{
    /// <summary>Thread-owned group that newly created overlays register with.</summary>
    [ThreadStatic] internal static OverlayGroup? Current;
    private readonly string prefix;
    private readonly HashSet<OverlaySurface> surfaces = [];
    /// <summary>
    /// An isolated group gets a fresh GUID prefix, so its overlay keys differ from keys made under
    /// the shared namespace.
    /// </summary>
    internal OverlayGroup(bool isolated = false) =>
        prefix = isolated ? Guid.NewGuid().ToString("N") + "/" : HubIdentity.Namespace;

    internal string PrefixName(string suffix) => prefix + suffix;
    internal void Register(OverlaySurface surface) => surfaces.Add(surface);
    internal void Unregister(OverlaySurface surface) => surfaces.Remove(surface);

    internal void HideAllSurfaces()
    {
        foreach (var surface in surfaces)
            if (surface.Handle != 0) { surface.SetVisible(false); surface.Interactive = false; }
    }

    internal IDisposable EnterScope() => new GroupScope(this);

    private sealed class GroupScope : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the outer group
        /// before Current is replaced.
        /// </summary>
        private readonly OverlayGroup? previous = Current;

        internal GroupScope(OverlayGroup group) => Current = group;

        public void Dispose()
        {
            Current = previous;
        }
    }
}
