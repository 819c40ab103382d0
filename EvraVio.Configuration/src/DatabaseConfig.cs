namespace EvraVio.Configuration;

/// <summary>
/// Settings are init-only, so they are fixed once the object is built. A non-blank
/// Connection_String overrides every other field.
/// </summary>
public sealed class DatabaseConfig
{
    public string Provider { get; init; } = "sqlserver";
    public string Host { get; init; } = string.Empty;
    public int? Port { get; init; }
    public string Database { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;

    /// <summary>
    /// Optional full connection string. When set, this takes priority over host/port/user/pass.
    /// Use it when your target database needs extra options the simple fields can't express
    /// (e.g. "Encrypt=Mandatory;TrustServerCertificate=True" for Azure SQL on SQL Server,
    /// or "authenticationPlugin=mysql_native_password" for legacy MySQL 5.x auth).
    ///
    /// SECURITY WARNING: this field often contains credentials (Password=..., UID=...,
    /// PWD=...). It is stored in PLAINTEXT in appsettings.json. If you store it here:
    ///   - restrict NTFS ACLs on appsettings.json to Administrators + SYSTEM only
    ///   - prefer giving the gateway account READ-ONLY database permissions so a leaked
    ///     password can't be used to damage the database
    /// </summary>
    public string? Connection_String { get; init; }

    /// <summary>
    /// Driver name, ODBC only. Default "{SQL Server}" (Windows built-in driver).
    /// Other common values:
    ///   - MySQL:                "{MySQL ODBC 8.0 Unicode Driver}"
    ///   - PostgreSQL:           "{PostgreSQL Unicode}"
    ///   - Microsoft Access:     "{Microsoft Access Driver (*.mdb, *.accdb)}"
    ///   - Firebird:             "{Firebird/InterBase(r) driver}"
    ///   - Oracle:               "{Oracle in OraClient11g_Home1}"
    ///   - IBM DB2:              "{IBM DB2 ODBC DRIVER}"
    /// Use the bitness that matches the gateway service (x64 or x86). For 32-bit
    /// MySQL Connector/NET, install the x86 variant and run EvraVio as x86.
    /// </summary>
    public string Driver { get; init; } = "{SQL Server}";

    /// <summary>
    /// Optional extra ODBC connection-string tokens appended verbatim. ODBC only.
    /// Examples:
    ///   - Trust self-signed SQL Server certs:    "Encrypt=yes;TrustServerCertificate=yes"
    ///   - MySQL legacy auth on MySQL 5.x server: "authenticationPlugin=mysql_native_password"
    ///   - Force UTF-8:                            "Charset=UTF-8"
    /// </summary>
    public string? Odbc_Attributes { get; init; }

    public string BuildConnectionString(int connectionTimeoutSeconds)
    {
        // A whitespace-only Connection_String counts as unset. Any other value is returned
        // unchanged, so connectionTimeoutSeconds and every other field are ignored.
        if (!string.IsNullOrWhiteSpace(Connection_String))
        {
            return Connection_String;
        }

        // Provider matching ignores case and surrounding spaces, so " PostgreSQL " selects the
        // postgres branch. An unmatched value throws InvalidOperationException quoting the
        // untrimmed Provider.
        var provider = Provider.Trim().ToLowerInvariant();
        // Only SQL Server folds the port into Server, and only when it is set: Host "db" with Port
        // 1444 gives "Server=db,1444;". A null port falls back to 5432 for Postgres and 3306 for
        // MySQL.
        return provider switch
        {
            "sqlserver" =>
                $"Server={Host}{(Port.HasValue ? $",{Port.Value}" : string.Empty)};" +
                $"Database={Database};" +
                $"User ID={Username};" +
                $"Password={Password};" +
                $"Connect Timeout={connectionTimeoutSeconds};" +
                "Encrypt=True;TrustServerCertificate=False;Application Name=EvraVio",
            "postgres" or "postgresql" =>
                $"Host={Host};" +
                $"Port={Port ?? 5432};" +
                $"Database={Database};" +
                $"Username={Username};" +
                $"Password={Password};" +
                $"Timeout={connectionTimeoutSeconds};" +
                "Ssl Mode=Prefer",
            "mysql" =>
                $"Server={Host};" +
                $"Port={Port ?? 3306};" +
                $"Database={Database};" +
                $"User ID={Username};" +
                $"Password={Password};" +
                $"Connection Timeout={connectionTimeoutSeconds};",
            // ODBC: bridges this gateway to any database with an ODBC driver — MySQL,
            // PostgreSQL, Microsoft Access, Firebird, Oracle, IBM DB2, Sybase, etc.
            // Install the matching driver (32-bit or 64-bit must match the gateway
            // process bitness), then set Driver to its name (e.g. "{MySQL ODBC 8.0
            // Unicode Driver}") and Odbc_Attributes for any extra driver-specific
            // tokens (e.g. "TrustServerCertificate=yes;authenticationPlugin=mysql_native_password").
            "odbc" => BuildOdbcConnectionString(connectionTimeoutSeconds),
            _ => throw new InvalidOperationException($"Unsupported database provider: {Provider}")
        };
    }

    /// <summary>
    /// No Port token is written when Port is null. Unlike the other providers, ODBC has no built-in
    /// default port.
    /// </summary>
    private string BuildOdbcConnectionString(int connectionTimeoutSeconds)
    {
        // Connection_Timeout is in seconds for ODBC. Not every driver honours it
        // (Access's .mdb connector is one notable exception) but most do.
        var core =
            $"Driver={Driver};" +
            $"Server={Host};" +
            (Port.HasValue ? $"Port={Port.Value};" : string.Empty) +
            $"Database={Database};" +
            $"UID={Username};" +
            $"PWD={Password};" +
            $"Connection Timeout={connectionTimeoutSeconds};";
        // Trims the attributes, strips any trailing semicolons and adds exactly one, so "
        // Charset=UTF-8;; " becomes "Charset=UTF-8;". Because core already ends with ';', the
        // appended tokens always follow a separator.
        return string.IsNullOrWhiteSpace(Odbc_Attributes)
            ? core
            : core + Odbc_Attributes.Trim().TrimEnd(';') + ";";
    }
}
