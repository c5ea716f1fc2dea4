/*
 * Identifies a toolbar pin by extension, action and an optional instance id.
 */
using System;

namespace MitaFen.Core;

public sealed record ExtensionToolbarPin(string ExtensionId, string ActionId, Guid? InstanceId);
