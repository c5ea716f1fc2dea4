/*
 * Immutable message made of a title, body text and its actions.
 */
using App.Controls;

namespace Launcher;

internal sealed record MessageRecord(string Title, string Body, ActionItem[] Actions);
