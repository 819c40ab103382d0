/*
 * Registers the gateway executable as a Windows service for one instance through sc.exe, pointing
 * it at a resolved config file, with automatic start and restart-on-failure actions, then starts
 * it and waits for Running. EnsureInstalledAndRunning, used by the wizard, returns a message, and
 * RunHeadless returns exit code 0 or 1; both go through RegisterOrUpdateService, but only the
 * wizard path checks that the config file exists and that the process has administrator rights.
 * EnsureWatchdogInstalled runs a PowerShell script with the environment mapped from the instance
 * name. External processes are read through ReadOutputAndWait.
 */
using EvraVio.Setup.Core.Application;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;

namespace EvraVio.Setup.Windows.Infrastructure;

internal static class WindowsServiceRegistration
{
    /// <summary>
    /// Case-insensitive map from the three known instance names to an environment. Other instances
    /// get "custom" in the service description and are refused by EnsureWatchdogInstalled.
    /// </summary>
    private static readonly Dictionary<string, string> EnvByInstance = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gtiiot-dev"] = "dev",
        ["gtiiot-test"] = "test",
        ["gtiiot"] = "prod"
    };

    /// <summary>
    /// Used only as the stop wait in StopServiceBestEffort.
    /// </summary>
    private const int ScTimeoutMs = 30_000;

    public static (bool Success, string Message) EnsureInstalledAndRunning(SetupSession session)
    {
        // The trimmed name becomes the suffix of the service name; the checks below run in order,
        // and the first failure returns its message.
        var serviceName = session.InstanceName?.Trim();
        if (string.IsNullOrWhiteSpace(serviceName))
            return (false, "Instância inválida para registro de serviço.");

        var resolvedConfigPath = ResolveConfigPath(serviceName, session.ConfigFilePath);
        if (!File.Exists(resolvedConfigPath))
            return (false, $"Arquivo de config não encontrado: {resolvedConfigPath}");

        if (!TryResolveGatewayExePath(out var gatewayExePath))
            return (false, "Executável do gateway não encontrado em %ProgramFiles%\\GALVONIX\\EvraVio\\EvraVio.exe.");

        // Check administrator rights
        if (!IsRunningAsAdministrator())
            return (false, "O Setup Wizard deve ser executado como Administrador. Clique com o botão direito e selecione 'Executar como administrador'.");

        return RegisterOrUpdateService(serviceName, resolvedConfigPath, gatewayExePath);
    }

    public static int RunHeadless(string instanceName, string configPath)
    {
        // Any failure, including a failed registration, gives 1; the message is discarded.
        if (string.IsNullOrWhiteSpace(instanceName) || string.IsNullOrWhiteSpace(configPath))
            return 1;

        if (!TryResolveGatewayExePath(out var gatewayExePath))
            return 1;

        var trimmed = instanceName.Trim();
        var resolvedConfigPath = ResolveConfigPath(trimmed, configPath);
        return RegisterOrUpdateService(trimmed, resolvedConfigPath, gatewayExePath).Success ? 0 : 1;
    }

    public static (bool Success, string Message) EnsureWatchdogInstalled(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            return (false, "Instância inválida para registro da tarefa watchdog.");

        // The trimmed name is looked up case-insensitively, so "GTIIOT-Test" maps to "test".
        if (!EnvByInstance.TryGetValue(instanceName.Trim(), out var env))
            return (false, $"Instância '{instanceName}' não mapeada para ambiente (dev/test/prod).");

        var scriptPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "GALVONIX", "EvraVio",
            "watchdog-task.ps1");

        if (!File.Exists(scriptPath))
            return (false, $"Script de watchdog não encontrado: {scriptPath}");

        // ArgumentList quotes each element as needed, so a script path containing spaces reaches
        // PowerShell as one argument.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-File");
        psi.ArgumentList.Add(scriptPath);
        psi.ArgumentList.Add("-Env");
        psi.ArgumentList.Add(env);
        psi.ArgumentList.Add("-Action");
        psi.ArgumentList.Add("Install");

        using var process = Process.Start(psi);
        if (process is null)
            return (false, "Falha ao iniciar PowerShell para registrar watchdog.");

        var output = ReadOutputAndWait(process);
        // On a nonzero exit, the message includes the joined stdout and stderr of the script.
        if (process.ExitCode != 0)
            return (false, $"Falha ao registrar watchdog (exit={process.ExitCode}): {output}");

        return (true, $"Watchdog da instância {instanceName} instalado/atualizado.");
    }

    private static (bool Success, string Message) RegisterOrUpdateService(string instanceName, string configPath, string gatewayExePath)
    {
        try
        {
            // For instance "gtiiot-dev", the service suffix is that name and env is "dev".
            var serviceName = $"EvraVio-{instanceName}";
            var env = EnvByInstance.TryGetValue(instanceName, out var mapped) ? mapped : "custom";
            var displayName = $"GALVONIX IoT Gateway ({instanceName})";
            var description = $"Servico de integracao GALVONIX IoT <-> ERP -- ambiente {env} ({instanceName})";
            // Both paths are quoted so the service command line splits into the executable and a
            // single config argument even with spaces; the whole string is one sc argument.
            var binPath = $"{Quote(gatewayExePath)} {Quote(configPath)}";

            // Null also when enumerating services failed, which sends the flow down the create
            // path.
            using var existing = GetServiceOrNull(serviceName);
            if (existing is null)
            {
                try
                {
                    // sc expects each option name with its trailing "=" as one token and its value
                    // as the next token.
                    RunScChecked("create", serviceName, "binPath=", binPath, "start=", "auto", "DisplayName=", displayName);
                }
                catch
                {
                    // If `sc create` fails, `sc config` is tried on a service that may already exist.
                    RunScChecked("config", serviceName, "binPath=", binPath, "start=", "auto", "DisplayName=", displayName);
                }
            }
            else if (existing.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
            {
                // A running or starting service is stopped before reconfiguration; a stop failure
                // is swallowed and sc config still runs.
                StopServiceBestEffort(existing);
                RunScChecked("config", serviceName, "binPath=", binPath, "start=", "auto", "DisplayName=", displayName);
            }
            else
            {
                RunScChecked("config", serviceName, "binPath=", binPath, "start=", "auto", "DisplayName=", displayName);
            }

            // RunScChecked throws on a nonzero exit; the outer catch turns that into a failure
            // result carrying sc's output.
            RunScChecked("description", serviceName, description);
            // Restarts after 5, 10 and then 30 seconds on successive failures; the failure count
            // resets after 86400 seconds (one day).
            RunScChecked("failure", serviceName, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/30000");

            // Looked up again because the status held by `existing` predates the changes above.
            using var service = GetServiceOrNull(serviceName);
            if (service is null)
                return (false, $"Serviço {serviceName} não encontrado após registro/configuração.");

            if (service.Status != ServiceControllerStatus.Running)
            {
                RunScChecked("start", serviceName);
                service.Refresh();
            }

            // Polls every 500 ms for up to 20 seconds, about 40 checks, blocking the calling
            // thread.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Running)
                    return (true, $"Serviço {serviceName} atualizado e iniciado.");
                Thread.Sleep(500);
            }

            return (false, $"Serviço {serviceName} não atingiu estado Running após atualização.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    internal static bool TryResolveGatewayExePath(out string gatewayExePath)
    {
        // Program Files is the canonical location of the gateway executable.
        var programFilesPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "GALVONIX", "EvraVio", "EvraVio.exe");

        if (File.Exists(programFilesPath))
        {
            gatewayExePath = programFilesPath;
            return true;
        }

        // The out value is the Program Files path even on failure, so callers can name the
        // expected location.
        gatewayExePath = programFilesPath;
        return false;
    }

    /// <summary>
    /// Example: "gtiiot-test" with a relative or missing configPath resolves to config.test.json
    /// under ProgramData if it exists, then under Program Files, and otherwise to the ProgramData
    /// path. An unknown instance keeps the file name part of configPath.
    /// </summary>
    private static string ResolveConfigPath(string instanceName, string configPath)
    {
        // Priority 1: an explicit absolute path that exists is used as given.
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            var trimmed = configPath.Trim();
            if (Path.IsPathRooted(trimmed) && File.Exists(trimmed))
                return Path.GetFullPath(trimmed);
        }

        // Priority 2: the instance's canonical file name under ProgramData.
        var fileName = instanceName.Trim().ToLowerInvariant() switch
        {
            "gtiiot-dev" => "config.dev.json",
            "gtiiot-test" => "config.test.json",
            "gtiiot" => "config.prod.json",
            _ => Path.GetFileName(configPath ?? string.Empty)
        };

        // Reached only for an instance outside the three known names whose configPath has no
        // file-name part; that path is made absolute as given.
        if (string.IsNullOrWhiteSpace(fileName))
            return Path.GetFullPath(configPath ?? string.Empty);

        var programDataPath = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GALVONIX", "EvraVio", "config", fileName));

        if (File.Exists(programDataPath))
            return programDataPath;

        // Priority 3: the legacy fallback under Program Files.
        var programFilesPath = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "GALVONIX", "EvraVio", "config", fileName));

        if (File.Exists(programFilesPath))
            return programFilesPath;

        // No other fallback: the canonical path under ProgramData is returned.
        return programDataPath;
    }

    /// <summary>
    /// Checks whether the current process runs with administrator rights.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        // Checks the token of the current process; under UAC, an administrator running without
        // elevation fails this check.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static ServiceController? GetServiceOrNull(string serviceName)
    {
        try
        {
            var services = ServiceController.GetServices();
            // Service names are compared case-insensitively against every installed service.
            var match = services.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            // The other handles are closed here; the caller disposes the one it gets.
            foreach (var other in services.Where(s => s != match))
                other.Dispose();
            return match;
        }
        catch
        {
            // Any enumeration error counts as not installed.
            return null;
        }
    }

    private static void StopServiceBestEffort(ServiceController service)
    {
        try
        {
            // Stop can throw, and WaitForStatus throws after ScTimeoutMs (30 seconds); both are
            // swallowed, so the caller reconfigures anyway.
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(ScTimeoutMs));
        }
        catch
        {
            // Best effort; the service may already be stopped.
        }
    }

    private static void RunScChecked(params string[] args)
    {
        // Turns a nonzero exit into an InvalidOperationException that carries sc's joined output.
        var (exitCode, output) = RunSc(args);
        if (exitCode != 0)
            throw new InvalidOperationException($"sc.exe falhou (exit={exitCode}): {output}");
    }

    /// <summary>
    /// Returns -1 when sc.exe could not be started; unlike RunScChecked it never throws on a
    /// nonzero exit.
    /// </summary>
    internal static (int ExitCode, string Output) RunSc(params string[] args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "sc.exe",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi);
        if (process is null)
            return (-1, "Falha ao iniciar sc.exe");

        var output = ReadOutputAndWait(process);
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Returns standard output and error joined, once the process has exited. stderr is drained in
    /// the background while stdout is read, so a child that fills either redirected pipe cannot
    /// block while this process waits on the other.
    /// </summary>
    private static string ReadOutputAndWait(Process process)
    {
        var stderrTask = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = stderrTask.GetAwaiter().GetResult();
        process.WaitForExit();
        // Joined with a newline and trimmed, so an empty stderr leaves only stdout.
        return (stdout + "\n" + stderr).Trim();
    }

    /// <summary>
    /// Wraps the value in double quotes for the pieces of the service command line.
    /// </summary>
    private static string Quote(string value) => $"\"{value}\"";
}
