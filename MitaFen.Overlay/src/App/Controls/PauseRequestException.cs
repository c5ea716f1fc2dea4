/*
 * Exception that carries a message and a PauseAll flag, true by default.
 */
using System;

namespace App.Controls;

sealed class PauseRequestException(string message, bool pauseAll = true) : Exception(message)
{
    public bool PauseAll { get; } = pauseAll;
}
