/*
 * Holds the free-form reason string that ShutdownAsync receives.
 */
namespace MitaFen.ExtensionContracts;

public sealed record ShutdownReason(string Reason);
