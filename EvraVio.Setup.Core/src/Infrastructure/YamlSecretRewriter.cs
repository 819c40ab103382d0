using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvraVio.Setup.Core.Infrastructure;

public static class YamlSecretRewriter
{
    private static readonly (string Field, string SecretKey)[] Fields = new[]
    {
        ("tenant_subdomain", "api_tenant_subdomain"),
        ("gateway_name", "api_gateway_name"),
        ("username", "api_username"),
        ("password", "api_password"),
    };

    /// <summary>
    /// Rewrites a YAML config file so that the secret fields under <c>api:</c> contain a reference
    /// (<c>secret:&lt;key&gt;</c>) instead of the user-entered values.
    /// Idempotent — safe to call repeatedly.
    /// </summary>
    public static void Rewrite(string configFilePath)
    {
        if (!File.Exists(configFilePath))
        {
            return;
        }
        var lines = File.ReadAllLines(configFilePath).ToList();
        var rewritten = false;
        var inApiSection = false;
        for (var i = 0; i < lines.Count; i++)
        {
            // An unindented key opens a top-level section; only the fields under api: are the API
            // credentials, so a username or password in another section is left alone.
            if (Regex.IsMatch(lines[i], @"^[^\s#]"))
            {
                inApiSection = Regex.IsMatch(lines[i], @"^api\s*:\s*(#.*)?$");
                continue;
            }
            if (!inApiSection)
            {
                continue;
            }
            foreach (var (field, secretKey) in Fields)
            {
                // The lookahead skips values already of the form secret: or "secret:, so a second
                // run matches nothing and leaves the file untouched; its \s stops \s* from giving
                // back a space to get past it. (.+) needs at least one character, so an empty value
                // is never rewritten.
                var pattern = @"^(\s*" + Regex.Escape(field) + @"\s*:\s*)(?!\s|""?secret:)(.+)$";
                var match = Regex.Match(lines[i], pattern);
                if (match.Success)
                {
                    // TrimEnd keeps the indent and colon, then exactly one space is put back:
                    // "  password :  x" becomes "  password : \"secret:api_password\"".
                    var lead = match.Groups[1].Value.TrimEnd();
                    lines[i] = $"{lead} \"secret:{secretKey}\"";
                    rewritten = true;
                    // A line matches at most one field name, so later patterns are skipped.
                    break;
                }
            }
        }
        // When nothing changed, the file is left unwritten.
        if (!rewritten)
        {
            return;
        }
        // The lines go to a sibling file first and then replace the original in one move, so a
        // failed write leaves the config as it was.
        var tempPath = configFilePath + ".tmp";
        File.WriteAllLines(tempPath, lines, Encoding.UTF8);
        File.Move(tempPath, configFilePath, overwrite: true);
    }
}
