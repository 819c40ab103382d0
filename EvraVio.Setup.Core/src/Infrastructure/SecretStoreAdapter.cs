/*
 * Encrypts an instance's four gateway credentials with Windows DPAPI and stores them as base64
 * strings in a JSON file under the common application data folder, one folder per trimmed instance
 * name. StoreSecrets builds the payload and clears leftovers from earlier runs. It then writes a
 * temporary file and moves it over secrets.json, retrying on IO errors. SetupOrchestrator calls
 * GetSecretsFilePath to snapshot and roll back the same file.
 */
using EvraVio.Setup.Core.Contracts;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvraVio.Setup.Core.Infrastructure;

[SupportedOSPlatform("windows")]
public sealed class SecretStoreAdapter
{
    private static readonly string BasePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GALVONIX",
        "EvraVio");

    public void StoreSecrets(ISetupSession session)
    {
        var secretsPath = GetSecretsFilePath(session.InstanceName);
        Directory.CreateDirectory(Path.GetDirectoryName(secretsPath)!);

        var payload = new Dictionary<string, string>
        {
            ["api_tenant_subdomain"] = EncryptToBase64(session.ApiTenantSubdomain),
            ["api_gateway_name"] = EncryptToBase64(session.ApiGatewayName),
            ["api_username"] = EncryptToBase64(session.ApiUsername),
            ["api_password"] = EncryptToBase64(session.ApiPassword)
        };

        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // secrets.json is replaced by moving a sibling .tmp file over it rather than being written
        // in place.
        var tempPath = secretsPath + ".tmp";

        const int maxAttempts = 3;
        CleanupStaleFiles(secretsPath);

        // Up to three attempts are made: an IOException on the first or second sleeps 500 ms, then
        // 1000 ms, before retrying. An IOException on the third attempt, or any other exception at
        // once, is wrapped in InvalidOperationException.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                File.WriteAllText(tempPath, json, Encoding.UTF8);
                File.Move(tempPath, secretsPath, overwrite: true);
                break;
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                Thread.Sleep(500 * (attempt + 1));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Falha ao persistir segredos em {secretsPath} após {maxAttempts} tentativas. " +
                    $"Verifique permissões em C:\\ProgramData\\GALVONIX\\EvraVio\\{session.InstanceName}. " +
                    $"Detalhe: {ex.Message}", ex);
            }
        }
    }

    public string GetSecretsFilePath(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            throw new InvalidOperationException("InstanceName inválido para resolver caminho do secret store.");
        }

        return Path.Combine(BasePath, instanceName.Trim(), "secrets.json");
    }

    /// <summary>
    /// Deletes a leftover .tmp and any secrets.json.corrupt.* files next to the target; every error
    /// is swallowed, so cleanup never stops the write.
    /// </summary>
    private static void CleanupStaleFiles(string secretsPath)
    {
        try
        {
            var tempPath = secretsPath + ".tmp";
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            var parentDir = Path.GetDirectoryName(secretsPath) ?? string.Empty;
            var corruptPattern = Path.GetFileName(secretsPath) + ".corrupt.*";
            foreach (var corruptFile in Directory.EnumerateFiles(parentDir, corruptPattern))
            {
                File.Delete(corruptFile);
            }
        }
        catch
        {
        }
    }

    private static string EncryptToBase64(string value)
    {
        var data = Encoding.UTF8.GetBytes(value);
        // LocalMachine scope ties decryption to this machine rather than to one user account, and
        // no extra entropy is supplied.
        var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(encrypted);
    }
}
