using System.Diagnostics;
using System.IO;
using EvraVio.Setup.Windows.Infrastructure;

namespace EvraVio.Setup.Windows.Services;

/// <summary>
/// Success means the gateway exited with code 0.
/// </summary>
internal sealed record GatewayRunResult(int ExitCode, TimeSpan Duration)
{
    public bool Success => ExitCode == 0;
}

/// <summary>
/// Reads the state of an environment's Windows service and recent log, and runs the gateway once by
/// hand, with the same executable and config that the service's binPath names.
/// </summary>
internal sealed class GatewayOperationsService
{
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GALVONIX", "EvraVio");

    /// <summary>
    /// The instance and config names match WindowsServiceRegistration and WizardDefaultsStore.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string instance, string configPath, string label)> EnvMap =
        new Dictionary<string, (string instance, string configPath, string label)>(StringComparer.OrdinalIgnoreCase)
        {
            ["dev"] = ("gtiiot-dev", Path.Combine(DataPath, "config", "config.dev.json"), "Desenvolvimento"),
            ["test"] = ("gtiiot-test", Path.Combine(DataPath, "config", "config.test.json"), "Homologação"),
            ["prod"] = ("gtiiot", Path.Combine(DataPath, "config", "config.prod.json"), "Produção")
        };

    /// <summary>
    /// sc.exe exits with this code when the service does not exist.
    /// </summary>
    private const int ServiceDoesNotExist = 1060;
    private const string SuccessMarker = "[SUCCESS]";
    private const string ErrorMarker = "[ERROR]";
    private const int StatusLogLines = 200;

    public IReadOnlyList<string> GetInstalledEnvironments() => WizardDefaultsStore.LoadInstalledEnvironments();

    public async Task<GatewayStatusSnapshot> GetStatusAsync(string env)
    {
        var (instance, configPath, _) = Resolve(env);
        var (exitCode, output) = await Task.Run(() => WindowsServiceRegistration.RunSc("query", $"EvraVio-{instance}"));

        // The STATE line reads e.g. "STATE : 4  RUNNING"; its number does not depend on the language.
        var stateLine = output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("STATE", StringComparison.OrdinalIgnoreCase));
        var stateCode = stateLine?.Split(':', 2).ElementAtOrDefault(1)?.Trim().Split(' ')[0];
        var statusText = exitCode == ServiceDoesNotExist
            ? "Não instalado"
            : stateCode switch
            {
                "1" => "Parado",
                "2" => "Iniciando",
                "3" => "Parando",
                "4" => "Em execução",
                "5" => "Retomando",
                "6" => "Pausando",
                "7" => "Pausado",
                _ => "Desconhecido"
            };

        // Log lines are oldest first, so a higher index is newer.
        var lines = (await ReadRecentLogLinesAsync(instance, StatusLogLines)).ToList();
        var lastSuccess = lines.FindLastIndex(l => l.Contains(SuccessMarker, StringComparison.OrdinalIgnoreCase));
        var lastError = lines.FindLastIndex(l => l.Contains(ErrorMarker, StringComparison.OrdinalIgnoreCase));

        return new GatewayStatusSnapshot(
            instance,
            configPath,
            IsServiceRunning: stateCode == "4",
            LastRunHadError: lastError > lastSuccess,
            ServiceStatusText: statusText,
            LastSuccessText: lastSuccess >= 0 ? lines[lastSuccess] : "Nenhum registro recente",
            LastErrorText: lastError >= 0 ? lines[lastError] : "Nenhum registro recente",
            RawOutput: output);
    }

    public Task<GatewayRunResult> RunManualAsync(string env) => RunManualStreamingAsync(env, null);

    /// <summary>
    /// Runs one gateway cycle, handing each line of standard output and error to onLine as it
    /// arrives.
    /// </summary>
    public async Task<GatewayRunResult> RunManualStreamingAsync(string env, Func<string, Task>? onLine)
    {
        var (_, configPath, _) = Resolve(env);
        if (!WindowsServiceRegistration.TryResolveGatewayExePath(out var gatewayExePath))
            throw new FileNotFoundException($"Executável do gateway não encontrado: {gatewayExePath}", gatewayExePath);

        var psi = new ProcessStartInfo
        {
            FileName = gatewayExePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add(configPath);
        psi.ArgumentList.Add("--once");

        var stopwatch = Stopwatch.StartNew();
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Falha ao iniciar o gateway.");
        await Task.WhenAll(ForwardLinesAsync(process.StandardOutput, onLine), ForwardLinesAsync(process.StandardError, onLine));
        await process.WaitForExitAsync();
        return new GatewayRunResult(process.ExitCode, stopwatch.Elapsed);
    }

    /// <summary>
    /// The last max lines of the newest *.log in the instance's logs folder, none when there is none.
    /// The file is opened shared, since the service may be writing to it.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadRecentLogLinesAsync(string instance, int max)
    {
        var logDirectory = new DirectoryInfo(Path.Combine(DataPath, instance, "logs"));
        var newest = logDirectory.Exists
            ? logDirectory.EnumerateFiles("*.log").MaxBy(f => f.LastWriteTimeUtc)
            : null;
        if (newest is null)
            return Array.Empty<string>();

        using var reader = new StreamReader(new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var lines = new Queue<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            lines.Enqueue(line);
            if (lines.Count > max)
                lines.Dequeue();
        }

        return lines.ToArray();
    }

    private static (string instance, string configPath, string label) Resolve(string env)
        => EnvMap.TryGetValue(env, out var info) ? info : throw new InvalidOperationException($"Ambiente desconhecido: {env}");

    private static async Task ForwardLinesAsync(StreamReader reader, Func<string, Task>? onLine)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            if (onLine is not null)
                await onLine(line);
        }
    }
}
