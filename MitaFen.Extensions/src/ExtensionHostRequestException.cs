/*
 * Exception for invalid operations that carries a string Code beside its message, so callers can
 * branch on the code.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed class ExtensionHostRequestException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
