/*
 * Checks that the JSON and YAML rewriters swap the credentials in the api section for secret:
 * references, leave every other value as it was, and change nothing on a second run. Each test
 * writes into its own temp folder, which Dispose deletes.
 */
using System.Text.Json.Nodes;
using EvraVio.Setup.Core.Infrastructure;

namespace EvraVio.Tests;

public sealed class SecretRewriterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evravio-rewriter-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void JsonRewrite_ReplacesApiCredentialsOnce()
    {
        var path = Path.Combine(_dir, "config.json");
        File.WriteAllText(path, """
            {"instance_name":"x","api":{"base_url":"b","tenant_subdomain":"acme","gateway_name":"gw1","username":"ana","password":"p"}}
            """);

        // The first run reports a change. The second run, on the already rewritten file, reports
        // none and leaves the text unchanged.
        Assert.True(JsonSecretRewriter.Rewrite(path));
        var api = JsonNode.Parse(File.ReadAllText(path))!["api"]!;
        Assert.Equal("secret:api_tenant_subdomain", (string?)api["tenant_subdomain"]);
        Assert.Equal("secret:api_gateway_name", (string?)api["gateway_name"]);
        Assert.Equal("secret:api_username", (string?)api["username"]);
        Assert.Equal("secret:api_password", (string?)api["password"]);
        Assert.Equal("b", (string?)api["base_url"]);

        var rewritten = File.ReadAllText(path);
        Assert.False(JsonSecretRewriter.Rewrite(path));
        Assert.Equal(rewritten, File.ReadAllText(path));
    }

    [Fact]
    public void JsonRewrite_ConfigWithoutApiSectionThrows()
    {
        var path = Path.Combine(_dir, "config.json");
        File.WriteAllText(path, """{"instance_name":"x"}""");

        // A config without an api object is an error, not a silent no-op.
        Assert.Throws<InvalidOperationException>(() => JsonSecretRewriter.Rewrite(path));
    }

    [Fact]
    public void YamlRewrite_KeepsIndentAndSkipsEmptyReferencedAndOtherSectionValues()
    {
        var path = Path.Combine(_dir, "config.yaml");
        File.WriteAllLines(path,
        [
            "api:",
            "  tenant_subdomain: acme",
            "    gateway_name :  gw 1",
            "  username:   ",
            "  password: secret:vault_password",
            "base_url: example",
            "database:",
            "  username: sa",
            "  password: dbpass"
        ]);

        // The expected lines show the rules. The indentation and the key text before the colon are
        // kept, even when the key is indented deeper ("    gateway_name "), and each replaced
        // value is quoted. A blank value, a value already starting with secret:, and keys after
        // api ends (base_url and the database credentials) are left as they were.
        YamlSecretRewriter.Rewrite(path);
        string[] expected =
        [
            "api:",
            "  tenant_subdomain: \"secret:api_tenant_subdomain\"",
            "    gateway_name : \"secret:api_gateway_name\"",
            "  username:   ",
            "  password: secret:vault_password",
            "base_url: example",
            "database:",
            "  username: sa",
            "  password: dbpass"
        ];
        Assert.Equal(expected, File.ReadAllLines(path));

        // A second run must not touch the file at all: both the content and the last write time
        // stay the same.
        var stamp = File.GetLastWriteTimeUtc(path);
        YamlSecretRewriter.Rewrite(path);
        Assert.Equal(expected, File.ReadAllLines(path));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(path));
    }
}
