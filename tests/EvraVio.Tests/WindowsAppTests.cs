/*
 * Tests WizardDefaultsStore, the argument checks in WindowsServiceRegistration, and how
 * GatewayOperationsService reads logs, all against the real common application data folder.
 * Dispose writes back the saved bytes of wizard-defaults.json, or deletes the file if it did not
 * exist, then removes the temp folder and the test instance's folder.
 */
using EvraVio.Setup.Core.Application;
using EvraVio.Setup.Windows.Infrastructure;
using EvraVio.Setup.Windows.Services;

namespace EvraVio.Tests;

/// <summary>
/// The Windows app's rules that run without WPF. They write under the common application data
/// folder, as the app does, and put back what was there.
/// </summary>
public sealed class WindowsAppTests : IDisposable
{
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALVONIX", "EvraVio");
    private static readonly string DefaultsPath = Path.Combine(DataPath, "wizard-defaults.json");
    private const string Instance = "evravio-tests-logs";

    /// <summary>
    /// This field initializer runs before any test body, so it captures the file as it was before
    /// the test overwrites it.
    /// </summary>
    private readonly byte[]? _previousDefaults = File.Exists(DefaultsPath) ? File.ReadAllBytes(DefaultsPath) : null;
    private readonly string _dir = Directory.CreateTempSubdirectory("evravio-app-").FullName;
    private readonly GatewayOperationsService _operations = new();

    public void Dispose()
    {
        if (_previousDefaults is null)
            File.Delete(DefaultsPath);
        else
            File.WriteAllBytes(DefaultsPath, _previousDefaults);
        Directory.Delete(_dir, recursive: true);
        if (Directory.Exists(Path.Combine(DataPath, Instance)))
            Directory.Delete(Path.Combine(DataPath, Instance), recursive: true);
    }

    [Fact]
    public void InstalledEnvironments_KeepOnlyKnownOnesOnceAndSurviveSave()
    {
        Directory.CreateDirectory(DataPath);
        File.WriteAllText(DefaultsPath, """{"TenantSubdomain":"acme","GatewayName":"gw1","InstalledEnvironments":["prod","qa","PROD"]}""");
        // Unknown names are dropped and duplicates are merged without regard to case, so prod, qa,
        // PROD reads back as prod alone.
        Assert.Equal(["prod"], _operations.GetInstalledEnvironments());

        // A custom instance marks nothing. The gtiiot-dev instance, matched after trimming and
        // without regard to case, adds dev once, even though it is marked twice.
        WizardDefaultsStore.MarkEnvironmentInstalledByInstance("acme-custom");
        WizardDefaultsStore.MarkEnvironmentInstalledByInstance(" GTIIOT-DEV ");
        WizardDefaultsStore.MarkEnvironmentInstalledByInstance("gtiiot-dev");
        Assert.Equal(["dev", "prod"], _operations.GetInstalledEnvironments());

        // Save replaces the tenant and the gateway but keeps InstalledEnvironments.
        WizardDefaultsStore.Save("beta", "gw2");
        Assert.Equal(("beta", "gw2"), WizardDefaultsStore.Load());
        Assert.Equal(["dev", "prod"], _operations.GetInstalledEnvironments());
    }

    [Fact]
    public void ServiceRegistration_ChecksInstanceThenConfigThenGatewayExecutable()
    {
        var config = Path.Combine(_dir, "config.json");
        SetupSession Session(string instance) => new() { InstanceName = instance, ConfigFilePath = config };

        // The checks run in this order: a blank instance, then a missing config file, then the
        // gateway executable. Each one stops with its own message.
        Assert.Equal((false, "Instância inválida para registro de serviço."),
            WindowsServiceRegistration.EnsureInstalledAndRunning(Session(" ")));
        Assert.StartsWith("Arquivo de config não encontrado: ",
            WindowsServiceRegistration.EnsureInstalledAndRunning(Session("acme-custom")).Message);

        File.WriteAllText(config, "{}");
        var (success, message) = WindowsServiceRegistration.EnsureInstalledAndRunning(Session("acme-custom"));
        Assert.False(success);
        Assert.StartsWith("Executável do gateway não encontrado", message);
    }

    [Fact]
    public void RunHeadless_MissingArgumentsGiveExitCode1()
    {
        // A blank instance or a whitespace-only config path gives exit code 1.
        Assert.Equal(1, WindowsServiceRegistration.RunHeadless("", "config.json"));
        Assert.Equal(1, WindowsServiceRegistration.RunHeadless("gtiiot", " "));
    }

    [Fact]
    public async Task RecentLogLines_ComeFromTheNewestLogFile()
    {
        // When the logs folder does not exist yet, the result is an empty list, not an error.
        Assert.Empty(await _operations.ReadRecentLogLinesAsync(Instance, 15));

        var logs = Directory.CreateDirectory(Path.Combine(DataPath, Instance, "logs")).FullName;
        File.WriteAllLines(Path.Combine(logs, "gateway-new.log"), ["one", "two", "three", "four"]);
        File.WriteAllLines(Path.Combine(logs, "gateway-old.log"), ["old"]);
        // Backdating this file leaves gateway-new.log as the newest, and notes.txt is ignored
        // because only *.log files count.
        File.SetLastWriteTimeUtc(Path.Combine(logs, "gateway-old.log"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllText(Path.Combine(logs, "notes.txt"), "not a log");

        // With max set to 2, only the last two lines of the newest file remain, oldest first.
        Assert.Equal(["three", "four"], await _operations.ReadRecentLogLinesAsync(Instance, 2));
    }
}
