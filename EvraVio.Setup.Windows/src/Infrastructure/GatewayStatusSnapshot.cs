/*
 * Bundles an instance's config path, service and last-run flags, and display texts into one
 * immutable value.
 */
namespace EvraVio.Setup.Windows.Infrastructure;

/// <summary>
/// As a positional record, two snapshots with equal fields compare equal.
/// </summary>
internal sealed record GatewayStatusSnapshot(
    string InstanceName,
    string ConfigPath,
    bool IsServiceRunning,
    bool LastRunHadError,
    string ServiceStatusText,
    string LastSuccessText,
    string LastErrorText,
    string RawOutput);
