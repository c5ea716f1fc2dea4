/*
 * Carries one identified slot value as raw JSON, versioned from 1 and optionally tied to a
 * feature.
 */
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

public sealed record HostProviderContribution(
    string Id,
    string Slot,
    string TitleKey,
    JsonElement Value,
    int Version = 1,
    string? FeatureId = null);
