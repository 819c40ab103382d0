/*
 * Persists the wizard's tenant subdomain, gateway name and installed environment list as indented
 * JSON in a file under the machine-wide common application data folder. Each public method reads
 * the whole record through LoadDefaults and changes only its own part. It then writes the whole
 * record back through SaveDefaults, so the other fields are kept. A missing or unreadable file
 * yields empty values, and a failed write is silently ignored. Environment lists stay limited to
 * dev, test and prod, with case-insensitive duplicates removed, and sorted.
 */
using System.IO;
using System.Text.Json;

namespace EvraVio.Setup.Windows.Infrastructure;

internal static class WizardDefaultsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GALVONIX", "EvraVio", "wizard-defaults.json");
    /// <summary>
    /// Only these names survive loading or merging, and any other entry in the file is dropped.
    /// </summary>
    private static readonly string[] KnownEnvironments = ["dev", "test", "prod"];

    private sealed record Defaults(string TenantSubdomain, string GatewayName, string[] InstalledEnvironments);

    public static (string Tenant, string Gateway) Load()
    {
        var defaults = LoadDefaults();
        return (defaults.TenantSubdomain, defaults.GatewayName);
    }

    public static IReadOnlyList<string> LoadInstalledEnvironments()
        => LoadDefaults().InstalledEnvironments;

    public static void MarkEnvironmentInstalledByInstance(string instanceName)
    {
        // Instance names outside the three recognised ones leave the file untouched.
        if (!TryResolveEnvironmentFromInstance(instanceName, out var env))
            return;

        var current = LoadDefaults();
        // Example: a stored ["test"] merged with "dev" gives ["dev","test"], while adding "TEST"
        // again adds no duplicate.
        var merged = current.InstalledEnvironments
            .Concat([env])
            .Where(x => KnownEnvironments.Contains(x, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToArray();

        SaveDefaults(current with { InstalledEnvironments = merged });
    }

    public static void RemoveInstalledEnvironment(string env)
    {
        if (string.IsNullOrWhiteSpace(env))
            return;
        var current = LoadDefaults();
        // Matching ignores case and uses the trimmed argument, so " DEV " removes "dev".
        var remaining = current.InstalledEnvironments
            .Where(x => !string.Equals(x, env.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        SaveDefaults(current with { InstalledEnvironments = remaining });
    }

    private static Defaults LoadDefaults()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new Defaults(string.Empty, string.Empty, Array.Empty<string>());
            var json = File.ReadAllText(FilePath);
            // A JSON literal null deserializes to null, which the null checks below turn into
            // empty values.
            var value = JsonSerializer.Deserialize<Defaults>(json);
            return new Defaults(
                value?.TenantSubdomain ?? string.Empty,
                value?.GatewayName ?? string.Empty,
                (value?.InstalledEnvironments ?? Array.Empty<string>())
                    .Where(x => KnownEnvironments.Contains(x, StringComparer.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToArray());
        }
        catch
        {
            // Malformed JSON or an I/O error falls back to the same empty defaults as a missing
            // file.
            return new Defaults(string.Empty, string.Empty, Array.Empty<string>());
        }
    }

    public static void Save(string tenantSubdomain, string gatewayName)
    {
        // Reading first keeps the installed environment list while the tenant and gateway are
        // replaced.
        var current = LoadDefaults();
        SaveDefaults(new Defaults(tenantSubdomain, gatewayName, current.InstalledEnvironments));
    }

    private static void SaveDefaults(Defaults defaults)
    {
        try
        {
            // Creates the folder tree on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(defaults, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Defaults are a convenience only.
        }
    }

    private static bool TryResolveEnvironmentFromInstance(string instanceName, out string env)
    {
        env = string.Empty;
        // A null instance name is treated as empty, and surrounding whitespace is ignored before
        // matching.
        var inst = (instanceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(inst))
            return false;

        if (inst.Equals("gtiiot-dev", StringComparison.OrdinalIgnoreCase))
        {
            env = "dev";
            return true;
        }
        if (inst.Equals("gtiiot-test", StringComparison.OrdinalIgnoreCase))
        {
            env = "test";
            return true;
        }
        if (inst.Equals("gtiiot", StringComparison.OrdinalIgnoreCase))
        {
            env = "prod";
            return true;
        }
        return false;
    }
}
