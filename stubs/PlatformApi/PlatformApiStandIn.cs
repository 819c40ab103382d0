// Stand-in for the EvraVio platform API: only POST /api/v1/gateway/login, the one endpoint that the
// setup calls, served over HTTPS on loopback as https://<tenant>.localhost:<port>. Its self-signed
// certificate names each <tenant>.localhost and sits in the current user's Root store while it runs,
// so a plain HttpClient trusts it.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EvraVio.PlatformApi.StandIn;

/// <summary>
/// One account that the login endpoint accepts: the tenant picks the host, the rest must match the
/// request body.
/// </summary>
public sealed record PlatformAccount(string Tenant, string Gateway, string User, string Password);

public sealed class PlatformApiStandIn : IAsyncDisposable
{
    private const string HostSuffix = ".localhost";
    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;

    private PlatformApiStandIn(WebApplication app, X509Certificate2 certificate)
    {
        _app = app;
        _certificate = certificate;
    }

    public static async Task<PlatformApiStandIn> StartAsync(int port, IReadOnlyList<PlatformAccount> accounts)
    {
        var certificate = CreateCertificate(accounts.Select(a => a.Tenant + HostSuffix).Distinct());
        AddToRootStore(certificate);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));

        var app = builder.Build();
        app.MapPost("/api/v1/gateway/login", async (HttpContext context) =>
        {
            LoginRequest? login = null;
            try
            {
                login = await context.Request.ReadFromJsonAsync<LoginRequest>();
            }
            catch (JsonException)
            {
            }

            var host = context.Request.Host.Host;
            var accepted = login is not null && accounts.Any(a =>
                string.Equals(a.Tenant + HostSuffix, host, StringComparison.OrdinalIgnoreCase) &&
                a.User == login.User && a.Password == login.Password && a.Gateway == login.Gateway);
            return accepted ? Results.Ok(new { ok = true }) : Results.Unauthorized();
        });

        var standIn = new PlatformApiStandIn(app, certificate);
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await standIn.DisposeAsync();
            throw;
        }

        return standIn;
    }

    /// <summary>
    /// Completes on Ctrl+C or SIGTERM.
    /// </summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }

        _certificate.Dispose();
    }

    private static X509Certificate2 CreateCertificate(IEnumerable<string> hostNames)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=EvraVio platform API stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var hostName in hostNames)
        {
            names.AddDnsName(hostName);
        }

        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // Reloaded from PFX so that the private key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private static void AddToRootStore(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
        store.Add(publicOnly);
    }

    private sealed record LoginRequest(string? User, string? Password, string? Gateway);
}
