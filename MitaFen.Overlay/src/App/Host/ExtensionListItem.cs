/*
 * Immutable record for one widget list entry; with-expressions make modified copies, as title
 * suffixing does.
 */
using System;

namespace App.Host;

internal sealed record ExtensionListItem(
    string Key,
    string Title,
    string Provider,
    string Kind,
    string Type,
    string Extension = "",
    string Contribution = "",
    bool Enabled = true,
    string Reason = "",
    Guid? Existing = null,
    string NewName = null,
    string Replaces = null);
