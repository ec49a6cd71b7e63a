/*
 * Pairs an application name with its document extensions and sidecar file-name patterns.
 */
namespace Latch.Core.Configuration;

/// <summary>
/// The config merge matches entries by ApplicationName ignoring case and records it in the ledger
/// as "sidecar:" plus the name.
/// </summary>
public sealed record SidecarConvention(
    string ApplicationName,
    IReadOnlyList<string> DocumentExtensions,
    IReadOnlyList<string> SidecarPatterns);
