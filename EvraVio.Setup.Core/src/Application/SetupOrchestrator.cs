/*
 * Drives the setup of one instance. Apply encrypts the session's credentials into the secret
 * store, makes sure the config file exists, and swaps its plain credentials for secret references.
 * If a step fails after the secrets were written, it restores both files from snapshots taken
 * before the first write. ValidateGatewayLoginAsync checks the credentials against the tenant's
 * gateway login endpoint and maps each outcome to a LoginValidationResult category. Both paths use
 * ResolveBaseUrl, which prefers a fixed mapping from known instance names and falls back to
 * api.base_url in the existing config file; SetupSession is the mutable ISetupSession these
 * methods read.
 */
using EvraVio.Setup.Core.Contracts;
using EvraVio.Setup.Core.Infrastructure;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvraVio.Setup.Core.Application;

public sealed class SetupOrchestrator
{
    private readonly SecretStoreAdapter _secretStore;

    /// <summary>
    /// Exposes the private ResolveBaseUrl so callers can see the domain that the login request and
    /// the config template will use; returns null when neither the instance name nor the config
    /// file yields one.
    /// </summary>
    public static string? GetBaseUrlForSession(ISetupSession session)
    {
        return ResolveBaseUrl(session);
    }

    public SetupOrchestrator(SecretStoreAdapter secretStore)
    {
        _secretStore = secretStore;
    }

    /// <summary>
    /// Snapshots of both files are taken before any write, so RollbackApply can put them back
    /// exactly as they were.
    /// </summary>
    public SetupResult Apply(ISetupSession session)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        // GetSecretsFilePath throws on a blank instance name; this call is outside any try, so
        // that exception propagates out of Apply rather than being reported in the result.
        var secretsFilePath = _secretStore.GetSecretsFilePath(session.InstanceName);
        var hadSecretsFile = File.Exists(secretsFilePath);
        byte[]? previousSecretsBytes = null;
        if (hadSecretsFile)
        {
            // Kept as raw bytes so the rollback rewrites the file exactly, without re-serializing
            // the base64 JSON.
            previousSecretsBytes = File.ReadAllBytes(secretsFilePath);
        }

        var hadConfigFile = File.Exists(session.ConfigFilePath);
        // previousConfigText is non-null exactly when hadConfigFile is true, which RollbackApply
        // relies on to choose between restoring and deleting.
        var previousConfigText = hadConfigFile ? File.ReadAllText(session.ConfigFilePath) : null;
        var storedSecretsSuccessfully = false;
        var configUpdated = false;

        try
        {
            _secretStore.StoreSecrets(session);
            // If StoreSecrets throws, this stays false and no rollback runs, so the config file is
            // never touched in that case.
            storedSecretsSuccessfully = true;
        }
        catch (Exception ex)
        {
            errors.Add("Falha ao persistir segredos: " + ex.Message);
        }

        // The config is only rewritten once the secrets exist, because the rewritten config holds
        // references to keys in the secrets file instead of the values.
        if (errors.Count == 0)
        {
            try
            {
                // EnsureConfigFileExists must run first: Rewrite throws FileNotFoundException on a
                // missing file, and a freshly created template carries the plain credentials that
                // Rewrite then replaces.
                EnsureConfigFileExists(session);
                // configUpdated stays false if Rewrite throws, and is also false when every field
                // was blank or already a secret reference.
                configUpdated = JsonSecretRewriter.Rewrite(session.ConfigFilePath);
            }
            catch (Exception ex)
            {
                errors.Add("Falha ao reescrever config.json: " + ex.Message);
            }
        }

        // Errors with storedSecretsSuccessfully true can only come from the config step, so
        // rollback runs only for that failure.
        if (errors.Count > 0 && storedSecretsSuccessfully)
        {
            RollbackApply(
                session,
                secretsFilePath,
                hadSecretsFile,
                previousSecretsBytes,
                hadConfigFile,
                previousConfigText,
                configUpdated,
                warnings,
                errors);
        }

        if (errors.Count > 0)
        {
            return new SetupResult(false, errors.ToArray(), warnings.ToArray());
        }

        // warnings only receives entries from RollbackApply, which only runs when errors is
        // non-empty, so a successful result carries an empty warnings list.
        return SetupResult.Ok(warnings.ToArray());
    }

    /// <summary>
    /// Restores the secrets file from its snapshot, or deletes it if it did not exist before.
    /// Config text is restored when Rewrite reported a change and a previous file existed; a config
    /// that Apply created is deleted. Rollback failures are added to errors.
    /// </summary>
    private static void RollbackApply(
        ISetupSession session,
        string secretsFilePath,
        bool hadSecretsFile,
        byte[]? previousSecretsBytes,
        bool hadConfigFile,
        string? previousConfigText,
        bool configUpdated,
        List<string> warnings,
        List<string> errors)
    {
        try
        {
            // The directory is recreated in case it was removed, so restoring the snapshot does
            // not fail on a missing folder.
            var secretsDirectory = Path.GetDirectoryName(secretsFilePath);
            if (!string.IsNullOrWhiteSpace(secretsDirectory))
            {
                Directory.CreateDirectory(secretsDirectory);
            }

            // Prior bytes are written back if the file existed before; otherwise the file
            // StoreSecrets created is removed, leaving no secrets for this failed setup.
            if (hadSecretsFile && previousSecretsBytes is not null)
            {
                File.WriteAllBytes(secretsFilePath, previousSecretsBytes);
            }
            else if (!hadSecretsFile && File.Exists(secretsFilePath))
            {
                File.Delete(secretsFilePath);
            }
        }
        catch (Exception ex)
        {
            errors.Add("Falha no rollback de segredos: " + ex.Message);
        }

        // configUpdated is false when Rewrite threw or found nothing to replace; in both cases
        // Rewrite did not write the file, so there is nothing to undo unless this Apply created it.
        if (!configUpdated && (hadConfigFile || !File.Exists(session.ConfigFilePath)))
        {
            return;
        }

        try
        {
            // With a pre-existing config the original text is written back; when hadConfigFile is
            // false the file came from EnsureConfigFileExists and is removed.
            if (hadConfigFile && previousConfigText is not null)
            {
                File.WriteAllText(session.ConfigFilePath, previousConfigText);
            }
            else if (!hadConfigFile)
            {
                // Created by this Apply, possibly still with the plain credentials.
                File.Delete(session.ConfigFilePath);
            }
        }
        catch (Exception ex)
        {
            errors.Add("Falha no rollback de config.json: " + ex.Message);
        }

        // This warning is only added when the config branch was reached; the early return above
        // leaves the secrets rolled back without it.
        warnings.Add("Alterações revertidas automaticamente para preservar o estado anterior após falha no apply.");
    }

    /// <summary>
    /// Every outcome comes back as a result rather than an exception, including cancellation by the
    /// caller, which reaches the final handler and is reported as Unknown.
    /// </summary>
    public async Task<LoginValidationResult> ValidateGatewayLoginAsync(ISetupSession session, CancellationToken cancellationToken)
    {
        // All four fields are required before any network call; a blank one is reported under
        // UnexpectedResponse.
        if (string.IsNullOrWhiteSpace(session.ApiTenantSubdomain) ||
            string.IsNullOrWhiteSpace(session.ApiGatewayName) ||
            string.IsNullOrWhiteSpace(session.ApiUsername) ||
            string.IsNullOrWhiteSpace(session.ApiPassword))
        {
            return LoginValidationResult.Fail(
                "Preencha tenant, gateway, usuário e senha antes de validar.",
                LoginValidationErrorCategory.UnexpectedResponse);
        }

        var baseUrl = ResolveBaseUrl(session);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return LoginValidationResult.Fail(
                "Não foi possível resolver o domínio base do ambiente.",
                LoginValidationErrorCategory.UnexpectedResponse);
        }

        var requestUrl = $"https://{session.ApiTenantSubdomain}.{baseUrl}/api/v1/gateway/login";
        // When the 15-second timeout expires, SendAsync throws TaskCanceledException while the
        // caller's token is not cancelled, which the first catch filter turns into a Timeout
        // result.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, requestUrl)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    user = session.ApiUsername,
                    password = session.ApiPassword,
                    gateway = session.ApiGatewayName
                }),
                Encoding.UTF8,
                "application/json")
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var response = await http.SendAsync(request, cancellationToken);
            // The body is read for every status so each failure can carry up to 500 characters of
            // it as the technical message.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            // 401 and 403 are tested before the generic success check so they map to Unauthorized
            // instead of Network.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return LoginValidationResult.Fail(
                    "Login inválido (usuário, senha ou gateway incorreto).",
                    LoginValidationErrorCategory.Unauthorized,
                    technicalMessage: TrimForLog(responseBody, 500),
                    statusCode: (int)response.StatusCode);
            }

            // Any other non-2xx status, including 5xx, is classed as Network.
            if (!response.IsSuccessStatusCode)
            {
                return LoginValidationResult.Fail(
                    $"A API retornou erro HTTP {(int)response.StatusCode} durante a validação.",
                    LoginValidationErrorCategory.Network,
                    technicalMessage: TrimForLog(responseBody, 500),
                    statusCode: (int)response.StatusCode);
            }

            try
            {
                // A 2xx alone is not enough: the body must be a JSON object whose ok property is
                // the boolean true. Invalid JSON, or an ok that is not a bool, throws and lands in
                // the catch below; a missing or false ok fails here.
                var payload = JsonNode.Parse(responseBody);
                var ok = payload?["ok"]?.GetValue<bool>() == true;
                if (!ok)
                {
                    return LoginValidationResult.Fail(
                        "A API respondeu sem confirmar login válido.",
                        LoginValidationErrorCategory.UnexpectedResponse,
                        technicalMessage: TrimForLog(responseBody, 500),
                        statusCode: (int)response.StatusCode);
                }
            }
            catch
            {
                return LoginValidationResult.Fail(
                    "Resposta de login inválida ao validar credenciais.",
                    LoginValidationErrorCategory.UnexpectedResponse,
                    technicalMessage: TrimForLog(responseBody, 500),
                    statusCode: (int)response.StatusCode);
            }

            // Ok reports status 200 whatever 2xx code the API actually returned.
            return LoginValidationResult.Ok();
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            return LoginValidationResult.Fail(
                "Timeout ao validar login. Verifique conectividade com a API.",
                LoginValidationErrorCategory.Timeout,
                technicalMessage: ex.Message);
        }
        catch (HttpRequestException ex) when (LooksLikeTlsOrCertificateError(ex))
        {
            return LoginValidationResult.Fail(
                "Falha TLS/certificado ao validar login. Verifique TLS 1.2 e cadeia de certificados no servidor.",
                LoginValidationErrorCategory.TlsOrCertificate,
                technicalMessage: ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return LoginValidationResult.Fail(
                "Falha de rede ao validar login.",
                LoginValidationErrorCategory.Network,
                technicalMessage: ex.Message);
        }
        catch (Exception ex)
        {
            return LoginValidationResult.Fail(
                "Erro inesperado durante a validação de login.",
                LoginValidationErrorCategory.Unknown,
                technicalMessage: ex.Message);
        }
    }

    /// <summary>
    /// Known instance names win over the config file, and matching ignores surrounding spaces and
    /// case, so " GTIIOT-Test " maps to test.platform.example. For any other name the existing
    /// config's api.base_url is used; a missing file, unreadable JSON or a non-string value all
    /// give null.
    /// </summary>
    private static string? ResolveBaseUrl(ISetupSession session)
    {
        var normalizedInstance = (session.InstanceName ?? string.Empty).Trim().ToLowerInvariant();
        var fromInstance = normalizedInstance switch
        {
            "gtiiot-dev" => "dev.platform.example",
            "gtiiot-test" => "test.platform.example",
            "gtiiot" => "platform.example",
            _ => null
        };

        if (!string.IsNullOrWhiteSpace(fromInstance))
        {
            return fromInstance;
        }

        try
        {
            if (!File.Exists(session.ConfigFilePath))
            {
                return null;
            }

            var json = JsonNode.Parse(File.ReadAllText(session.ConfigFilePath));
            var baseUrl = json?["api"]?["base_url"]?.GetValue<string>()?.Trim();
            return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a full default config only when none exists, with the session's credentials in plain
    /// text under api for the following Rewrite to replace. An existing file is left as it is, even
    /// if it lacks an api section.
    /// </summary>
    private static void EnsureConfigFileExists(ISetupSession session)
    {
        if (File.Exists(session.ConfigFilePath))
        {
            return;
        }

        var configDirectory = Path.GetDirectoryName(session.ConfigFilePath);
        if (!string.IsNullOrWhiteSpace(configDirectory))
        {
            Directory.CreateDirectory(configDirectory);
        }

        // The file is absent at this point, so ResolveBaseUrl cannot fall back to it; only a known
        // instance name lets this succeed.
        var baseUrl = ResolveBaseUrl(session) ?? throw new InvalidOperationException("Não foi possível determinar o base_url para recriar o config.json.");
        var configTemplate = new JsonObject
        {
            ["instance_name"] = session.InstanceName,
            ["api"] = new JsonObject
            {
                ["base_url"] = baseUrl,
                ["tenant_subdomain"] = session.ApiTenantSubdomain,
                ["username"] = session.ApiUsername,
                ["password"] = session.ApiPassword,
                ["gateway_name"] = session.ApiGatewayName
            },
            ["runtime"] = new JsonObject
            {
                ["batch_size"] = 5000,
                ["http_timeout_seconds"] = 30,
                ["sql_connection_timeout_seconds"] = 5,
                ["write_payload_snapshots"] = false,
                ["payload_snapshot_directory"] = "output/payload_snapshots"
            },
            ["service_options"] = new JsonObject
            {
                ["polling_interval_seconds"] = 60,
                ["cycle_timeout_seconds"] = 600
            }
        };

        File.WriteAllText(
            session.ConfigFilePath,
            configTemplate.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
    }

    /// <summary>
    /// ex.ToString() includes inner exceptions and the stack trace, so a match on any of these
    /// words anywhere in that text counts as a TLS failure.
    /// </summary>
    private static bool LooksLikeTlsOrCertificateError(HttpRequestException ex)
    {
        if (ex.InnerException is AuthenticationException)
        {
            return true;
        }

        var message = ex.ToString();
        return message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
               || message.Contains("TLS", StringComparison.OrdinalIgnoreCase)
               || message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
               || message.Contains("handshake", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cuts to the first maxLen characters, so a 1,200-character body becomes 500; null, empty or
    /// whitespace values come back unchanged.
    /// </summary>
    private static string? TrimForLog(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLen)
        {
            return value;
        }

        return value[..maxLen];
    }
}

/// <summary>
/// Every property starts as an empty string, so an untouched session fails the login precheck and
/// makes GetSecretsFilePath throw.
/// </summary>
public sealed class SetupSession : ISetupSession
{
    public string InstanceName { get; set; } = string.Empty;
    public string ConfigFilePath { get; set; } = string.Empty;
    public string ApiTenantSubdomain { get; set; } = string.Empty;
    public string ApiGatewayName { get; set; } = string.Empty;
    public string ApiUsername { get; set; } = string.Empty;
    public string ApiPassword { get; set; } = string.Empty;
}
