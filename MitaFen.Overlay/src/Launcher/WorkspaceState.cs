/*
 * Positional record grouping a workspace's load flag, identifiers, counts, scales and error.
 */
using System;

namespace Launcher;

internal sealed record WorkspaceState(
    bool Loaded,
    Guid Workspace,
    Guid[] Windows,
    int HandBindings,
    double KeyboardScale,
    double WristScale,
    string Error);
