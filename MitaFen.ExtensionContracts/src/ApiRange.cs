/*
 * Holds two version strings, defaulting to "2.0" and "3.0", with no parsing or comparison.
 */
namespace MitaFen.ExtensionContracts;

public sealed record ApiRange(string Min = "2.0", string MaxExclusive = "3.0");
