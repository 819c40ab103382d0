/*
 * Replaces plain credential values in a config file's api section with references of the form
 * secret:<key>, naming entries that the secret store writes. Rewrite parses the file and swaps
 * each non-blank value that is not already a reference. It writes the file back indented only if
 * something changed and returns whether it did. A missing file, a non-object root or a missing api
 * object throw instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvraVio.Setup.Core.Infrastructure;

public static class JsonSecretRewriter
{
    /// <summary>
    /// Pairs each key in the api section with its secret store key; the right-hand names match the
    /// keys SecretStoreAdapter writes.
    /// </summary>
    private static readonly (string ConfigName, string SecretKey)[] Fields =
    {
        ("tenant_subdomain", "api_tenant_subdomain"),
        ("gateway_name", "api_gateway_name"),
        ("username", "api_username"),
        ("password", "api_password")
    };

    public static bool Rewrite(string configFilePath)
    {
        if (!File.Exists(configFilePath))
        {
            throw new FileNotFoundException("Arquivo de configuração não encontrado para reescrita.", configFilePath);
        }

        var json = JsonNode.Parse(File.ReadAllText(configFilePath))?.AsObject();
        if (json is null)
        {
            throw new InvalidOperationException("Config JSON inválido: raiz não pôde ser interpretada como objeto.");
        }

        var api = json["api"] as JsonObject;
        if (api is null)
        {
            throw new InvalidOperationException("Config JSON inválido: seção 'api' ausente ou inválida.");
        }

        var changed = false;
        foreach (var (name, secretKey) in Fields)
        {
            // A value that is present but not a JSON string makes GetValue throw, which Apply
            // reports as a rewrite failure.
            var current = api[name]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(current))
            {
                continue;
            }

            // The prefix check ignores case, so a value starting with "Secret:" is left alone, and
            // a second run of Rewrite finds nothing to change. Example: "password": "abc" becomes
            // "password": "secret:api_password".
            if (current.StartsWith("secret:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            api[name] = $"secret:{secretKey}";
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(configFilePath, json.ToJsonString(options));
        return true;
    }
}
