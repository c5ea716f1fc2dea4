/*
 * Pairs a display label with a controller binding, plus optional package and input-binding
 * defaults.
 */
using MitaFen.Core;

namespace Launcher;

internal sealed record ControllerInputMapping(
    string Label,
    ControllerBinding Binding,
    string? PackageName = null,
    string? DefaultInputBinding = null);
