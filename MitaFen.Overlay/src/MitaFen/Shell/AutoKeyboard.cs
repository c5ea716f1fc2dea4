using System;

namespace MitaFen.Shell;

internal enum AutoKeyboardAction
{
    None,
    Show,
    Hide
}

/// <summary>
/// Decides when the keyboard opens and closes on its own as desktop focus moves between text
/// fields. A focus must stay put for SettleMilliseconds before it opens the keyboard. Only a
/// keyboard that opened this way, or from a prompt, is closed again; a focus the user closed the
/// keyboard on stays suppressed until focus moves elsewhere.
/// </summary>
internal sealed class AutoKeyboard
{
    private const double SettleMilliseconds = 150;
    private string? focus;
    private double focusSince = double.NaN;
    private string? suppressed;
    private bool autoOpened;

    internal AutoKeyboardAction Advance(double now, string? identity, bool? editable, bool preferred, bool otherModality, bool keyboardOpen)
    {
        if (!string.Equals(identity, focus, StringComparison.Ordinal))
        {
            focus = identity;
            focusSince = now;
            if (!string.Equals(identity, suppressed, StringComparison.Ordinal)) suppressed = null;
        }
        // An unknown focus, a desktop that does not want the keyboard, or another input in progress
        // leaves the keyboard as it is.
        if (editable is not { } text || !preferred || otherModality) return AutoKeyboardAction.None;
        if (!keyboardOpen) autoOpened = false;
        if (text && !keyboardOpen && identity is not null && identity != suppressed && now - focusSince >= SettleMilliseconds)
        {
            autoOpened = true;
            return AutoKeyboardAction.Show;
        }
        if (!text && keyboardOpen && autoOpened)
        {
            autoOpened = false;
            return AutoKeyboardAction.Hide;
        }
        return AutoKeyboardAction.None;
    }

    /// <summary>
    /// The keyboard opened from a prompt, so it closes again like one opened on focus.
    /// </summary>
    internal void OpenPrompt()
    {
        autoOpened = true;
    }

    /// <summary>
    /// The user opened or closed the keyboard. With an identity, that focus no longer opens it.
    /// </summary>
    internal void Close(string? suppress = null)
    {
        autoOpened = false;
        if (suppress is not null) suppressed = suppress;
    }

    /// <summary>
    /// The keyboard closed without suppressing the current focus.
    /// </summary>
    internal void Dismiss()
    {
        autoOpened = false;
    }

    /// <summary>
    /// The input mode changed: the current focus is judged again once it has settled.
    /// </summary>
    internal void Invalidate()
    {
        focus = null;
        focusSince = double.NaN;
    }

    /// <summary>
    /// The auto popup setting changed: earlier suppressions no longer apply.
    /// </summary>
    internal void Refresh()
    {
        suppressed = null;
        Invalidate();
    }

    internal void Clear()
    {
        autoOpened = false;
        suppressed = null;
        Invalidate();
    }
}
