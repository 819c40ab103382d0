// Runs the platform API stand-in until Ctrl+C or SIGTERM:
//   dotnet run --project stubs/PlatformApi -- --port 5443 <tenant>:<gateway>:<user>:<password> [...]
using EvraVio.PlatformApi.StandIn;

// Parses --port and accounts in any order, returns 2 on a malformed or absent account, then prints
// each login URL and waits.
var port = 5443;
var accounts = new List<PlatformAccount>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length)
    {
        port = int.Parse(args[++i]);
        continue;
    }

    var parts = args[i].Split(':', 4);
    if (parts.Length != 4)
    {
        Console.Error.WriteLine($"Conta inválida '{args[i]}': use <tenant>:<gateway>:<user>:<password>.");
        return 2;
    }

    accounts.Add(new PlatformAccount(parts[0], parts[1], parts[2], parts[3]));
}

if (accounts.Count == 0)
{
    Console.Error.WriteLine("Uso: [--port N] <tenant>:<gateway>:<user>:<password> [...]");
    return 2;
}

await using var standIn = await PlatformApiStandIn.StartAsync(port, accounts);
foreach (var account in accounts)
{
    Console.WriteLine($"POST https://{account.Tenant}.localhost:{port}/api/v1/gateway/login (gateway {account.Gateway}, user {account.User})");
}

Console.WriteLine("Ctrl+C para parar.");
await standIn.WaitForShutdownAsync();
return 0;
