/*
 * Immutable record reporting that a view, identified by its ID, closed, with a reason.
 */
using System;

namespace MitaFen.ExtensionContracts;

public sealed record ViewClosed(Guid ViewId, string Reason);
