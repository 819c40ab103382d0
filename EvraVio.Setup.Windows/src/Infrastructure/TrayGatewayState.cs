/*
 * Enumerates gateway states, with Unknown as the zero default value.
 */
namespace EvraVio.Setup.Windows.Infrastructure;

internal enum TrayGatewayState
{
    Unknown = 0,
    Healthy = 1,
    Running = 2,
    Error = 3,
    Stopped = 4
}
