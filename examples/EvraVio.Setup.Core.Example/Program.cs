// Validates the gateway login and then applies the setup, as the wizard's review page does:
//   dotnet run --project examples/EvraVio.Setup.Core.Example -- <instance> <config> <tenant> <gateway> <user> <password>
// As in the wizard's default answer, a failed login validation stops before anything is saved.
using EvraVio.Setup.Core.Application;
using EvraVio.Setup.Core.Infrastructure;

if (args.Length != 6)
{
    Console.Error.WriteLine("Uso: <instância> <config.json> <tenant> <gateway> <usuário> <senha>");
    return 2;
}

var session = new SetupSession
{
    InstanceName = args[0],
    ConfigFilePath = Path.GetFullPath(args[1]),
    ApiTenantSubdomain = args[2],
    ApiGatewayName = args[3],
    ApiUsername = args[4],
    ApiPassword = args[5]
};
var secretStore = new SecretStoreAdapter();
var orchestrator = new SetupOrchestrator(secretStore);

Console.WriteLine($"Base URL: {SetupOrchestrator.GetBaseUrlForSession(session) ?? "(não resolvida)"}");
var login = await orchestrator.ValidateGatewayLoginAsync(session, CancellationToken.None);
Console.WriteLine($"Login: {login.Category} (HTTP {login.StatusCode?.ToString() ?? "-"}) {login.UserMessage}");
if (!login.Success)
{
    if (!string.IsNullOrWhiteSpace(login.TechnicalMessage))
    {
        Console.WriteLine($"  {login.TechnicalMessage}");
    }

    Console.WriteLine("Apply não executado: a validação de login falhou.");
    return 1;
}

var result = orchestrator.Apply(session);
Console.WriteLine($"Apply: {(result.Success ? "sucesso" : "falha")}");
foreach (var line in result.Errors.Concat(result.Warnings))
{
    Console.WriteLine($"  {line}");
}

Console.WriteLine($"Config: {session.ConfigFilePath}");
Console.WriteLine($"Segredos: {secretStore.GetSecretsFilePath(session.InstanceName)}");
return result.Success ? 0 : 1;
