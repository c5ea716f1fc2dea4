/*
 * Messages for converting stored JSON data from one numbered data version to another, per scope.
 */
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

public sealed record MigrationInput(
    string Scope,
    Guid? InstanceId,
    int FromVersion,
    int ToVersion,
    JsonElement Data);

public sealed record MigrationResult(bool Success, JsonElement Data, string? Error = null);
