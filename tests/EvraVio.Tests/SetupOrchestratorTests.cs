using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EvraVio.PlatformApi.StandIn;
using EvraVio.Setup.Core.Application;
using EvraVio.Setup.Core.Contracts;
using EvraVio.Setup.Core.Infrastructure;

namespace EvraVio.Tests;

/// <summary>
/// Starts the platform API stand-in once for the class, on a free loopback port.
/// </summary>
public sealed class PlatformApiFixture : IAsyncLifetime
{
    public int Port { get; } = FreeLoopbackPort();
    private PlatformApiStandIn? _standIn;

    public async Task InitializeAsync()
        => _standIn = await PlatformApiStandIn.StartAsync(Port, [new PlatformAccount("acme", "gw1", "ana", "s3cret")]);

    public async Task DisposeAsync() => await _standIn!.DisposeAsync();

    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public sealed class SetupOrchestratorTests : IClassFixture<PlatformApiFixture>, IDisposable
{
    private readonly PlatformApiFixture _api;
    private readonly string _dir = Directory.CreateTempSubdirectory("evravio-setup-").FullName;
    private readonly SecretStoreAdapter _secretStore = new();
    private readonly List<string> _instances = [];

    public SetupOrchestratorTests(PlatformApiFixture api) => _api = api;

    public void Dispose()
    {
        Directory.Delete(_dir, recursive: true);
        foreach (var instance in _instances)
        {
            // Secrets live outside _dir, in a per-instance folder that the store names. Each
            // instance used is therefore deleted separately, if Apply ever created its folder.
            var instanceDir = Path.GetDirectoryName(_secretStore.GetSecretsFilePath(instance))!;
            if (Directory.Exists(instanceDir))
            {
                Directory.Delete(instanceDir, recursive: true);
            }
        }
    }

    private SetupSession Session(string instance, string tenant = "acme", string password = "s3cret")
    {
        // The instance is recorded before the session is used, so Dispose cleans up even when the
        // test fails.
        _instances.Add(instance);
        return new SetupSession
        {
            InstanceName = instance,
            ConfigFilePath = Path.Combine(_dir, "config", "config.json"),
            ApiTenantSubdomain = tenant,
            ApiGatewayName = "gw1",
            ApiUsername = "ana",
            ApiPassword = password
        };
    }

    private void WriteConfigWithBaseUrl(SetupSession session, int port)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(session.ConfigFilePath)!);
        File.WriteAllText(session.ConfigFilePath, new JsonObject { ["api"] = new JsonObject { ["base_url"] = $"localhost:{port}" } }.ToJsonString());
    }

    [Fact]
    public void Apply_KnownInstanceWithoutConfig_StoresEncryptedSecretsAndCreatesConfig()
    {
        // gtiiot-test is a known instance, so Apply creates the config itself and fills in
        // instance_name and base_url (test.platform.example here).
        var session = Session("gtiiot-test");

        var result = new SetupOrchestrator(_secretStore).Apply(session);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        var config = JsonNode.Parse(File.ReadAllText(session.ConfigFilePath))!;
        Assert.Equal("gtiiot-test", (string?)config["instance_name"]);
        Assert.Equal("test.platform.example", (string?)config["api"]!["base_url"]);
        Assert.Equal("secret:api_password", (string?)config["api"]!["password"]);
        Assert.Equal("secret:api_tenant_subdomain", (string?)config["api"]!["tenant_subdomain"]);

        var secretsText = File.ReadAllText(_secretStore.GetSecretsFilePath(session.InstanceName));
        var secrets = JsonNode.Parse(secretsText)!.AsObject();
        // The secrets file holds exactly these four keys in this order, and none of the plain
        // values appears anywhere in its text.
        Assert.Equal(["api_tenant_subdomain", "api_gateway_name", "api_username", "api_password"], secrets.Select(p => p.Key));
        foreach (var plain in new[] { "acme", "gw1", "ana", "s3cret" })
        {
            Assert.DoesNotContain(plain, secretsText);
        }
    }

    [Fact]
    public void Apply_CustomInstanceWithoutBaseUrl_FailsAndRemovesSecrets()
    {
        // This instance has no built-in base_url and no config to read one from. Apply returns a
        // single rewrite error and leaves neither the secrets file nor the config behind.
        var session = Session("evravio-tests-custom");

        var result = new SetupOrchestrator(_secretStore).Apply(session);

        Assert.False(result.Success);
        Assert.StartsWith("Falha ao reescrever config.json", Assert.Single(result.Errors));
        Assert.False(File.Exists(_secretStore.GetSecretsFilePath(session.InstanceName)));
        Assert.False(File.Exists(session.ConfigFilePath));
    }

    [Fact]
    public void Apply_BlankInstanceThrowsBeforeWriting()
    {
        // A blank instance throws instead of returning a failed result, and the missing config
        // folder shows that nothing was written first.
        var session = new SetupSession { InstanceName = " ", ConfigFilePath = Path.Combine(_dir, "config", "config.json") };

        Assert.Throws<InvalidOperationException>(() => new SetupOrchestrator(_secretStore).Apply(session));
        Assert.False(Directory.Exists(Path.GetDirectoryName(session.ConfigFilePath)));
    }

    [Fact]
    public async Task ValidateGatewayLogin_AcceptsTheStandInAccount()
    {
        var session = Session("evravio-tests-login");
        WriteConfigWithBaseUrl(session, _api.Port);

        var result = await new SetupOrchestrator(_secretStore).ValidateGatewayLoginAsync(session, CancellationToken.None);

        Assert.True(result.Success, result.TechnicalMessage);
        Assert.Equal(200, result.StatusCode);
    }

    [Theory]
    [InlineData("acme", "", false, LoginValidationErrorCategory.UnexpectedResponse, null)]
    [InlineData("acme", "wrong", false, LoginValidationErrorCategory.Unauthorized, 401)]
    [InlineData("other", "s3cret", false, LoginValidationErrorCategory.TlsOrCertificate, null)]
    [InlineData("acme", "s3cret", true, LoginValidationErrorCategory.Network, null)]
    public async Task ValidateGatewayLogin_SortsEachFailure(
        string tenant, string password, bool nothingListening, LoginValidationErrorCategory category, int? statusCode)
    {
        var session = Session("evravio-tests-login", tenant, password);
        WriteConfigWithBaseUrl(session, nothingListening ? PlatformApiFixture.FreeLoopbackPort() : _api.Port);

        var result = await new SetupOrchestrator(_secretStore).ValidateGatewayLoginAsync(session, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(category, result.Category);
        Assert.Equal(statusCode, result.StatusCode);
    }
}
