// Prints the connection string that DatabaseConfig builds from a provider and Name=value fields:
//   dotnet run --project examples/EvraVio.Configuration.Example -- postgres Host=db1 Database=erp Username=gw Password=x
using EvraVio.Configuration;

if (args.Length == 0)
{
    Console.Error.WriteLine("Uso: <provider> [Host=..] [Port=..] [Database=..] [Username=..] [Password=..] [Driver=..] [Odbc_Attributes=..] [Connection_String=..]");
    return 2;
}

var fields = args.Skip(1)
    .Select(arg => arg.Split('=', 2))
    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty, StringComparer.OrdinalIgnoreCase);
string Field(string name, string fallback = "") => fields.TryGetValue(name, out var value) ? value : fallback;

var config = new DatabaseConfig
{
    Provider = args[0],
    Host = Field("Host"),
    Port = int.TryParse(Field("Port"), out var port) ? port : null,
    Database = Field("Database"),
    Username = Field("Username"),
    Password = Field("Password"),
    Driver = Field("Driver", "{SQL Server}"),
    Odbc_Attributes = fields.GetValueOrDefault("Odbc_Attributes"),
    Connection_String = fields.GetValueOrDefault("Connection_String")
};

try
{
    // 5 seconds, the sql_connection_timeout_seconds that a new config gets.
    Console.WriteLine(config.BuildConnectionString(5));
    return 0;
}
catch (InvalidOperationException ex)
{
    Console.Error.WriteLine("Erro: " + ex.Message);
    return 1;
}
