/*
 * Pins the connection string that BuildConnectionString writes for each provider, with the timeout
 * argument placed in each one. It also checks that a nonblank Connection_String is returned as
 * given, while an unknown provider without one throws.
 */
using EvraVio.Configuration;

namespace EvraVio.Tests;

public class DatabaseConfigTests
{
    /// <summary>
    /// The provider is trimmed and matched without case. Postgres and mysql get a default port when
    /// Port is null, but sqlserver and odbc get none. Odbc attributes are trimmed and their empty
    /// parts dropped, so " Charset=UTF-8;; " becomes "Charset=UTF-8;".
    /// </summary>
    [Theory]
    [InlineData("sqlserver", null, null,
        "Server=db;Database=erp;User ID=gw;Password=pw;Connect Timeout=7;Encrypt=True;TrustServerCertificate=False;Application Name=EvraVio")]
    [InlineData(" PostgreSQL ", null, null,
        "Host=db;Port=5432;Database=erp;Username=gw;Password=pw;Timeout=7;Ssl Mode=Prefer")]
    [InlineData("postgres", 6543, null,
        "Host=db;Port=6543;Database=erp;Username=gw;Password=pw;Timeout=7;Ssl Mode=Prefer")]
    [InlineData("mysql", null, null,
        "Server=db;Port=3306;Database=erp;User ID=gw;Password=pw;Connection Timeout=7;")]
    [InlineData("odbc", null, null,
        "Driver={SQL Server};Server=db;Database=erp;UID=gw;PWD=pw;Connection Timeout=7;")]
    [InlineData("odbc", 3306, " Charset=UTF-8;; ",
        "Driver={SQL Server};Server=db;Port=3306;Database=erp;UID=gw;PWD=pw;Connection Timeout=7;Charset=UTF-8;")]
    public void BuildConnectionString_FormatsEachProvider(string provider, int? port, string? odbcAttributes, string expected)
    {
        var config = new DatabaseConfig
        {
            Provider = provider, Host = "db", Port = port, Database = "erp",
            Username = "gw", Password = "pw", Odbc_Attributes = odbcAttributes
        };

        Assert.Equal(expected, config.BuildConnectionString(7));
    }

    [Fact]
    public void BuildConnectionString_FullStringWinsAndUnknownProviderThrows()
    {
        var full = new DatabaseConfig { Provider = "oracle", Host = "db", Connection_String = "Data Source=x;" };
        Assert.Equal("Data Source=x;", full.BuildConnectionString(7));

        // A whitespace-only Connection_String counts as absent, so the provider decides, and
        // "oracle" is rejected with its name in the message.
        var unsupported = new DatabaseConfig { Provider = "oracle", Host = "db", Connection_String = " " };
        var ex = Assert.Throws<InvalidOperationException>(() => unsupported.BuildConnectionString(7));
        Assert.Contains("oracle", ex.Message);
    }
}
