/*
 * Read-only view of the instance name, config path and the four gateway credentials that setup
 * reads.
 */
namespace EvraVio.Setup.Core.Contracts;

public interface ISetupSession
{
    string InstanceName { get; }
    string ConfigFilePath { get; }
    string ApiTenantSubdomain { get; }
    string ApiGatewayName { get; }
    string ApiUsername { get; }
    string ApiPassword { get; }
}
