// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the Encrypt setting; the local server needs none, so it is
// only carried in the connection string.
namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionEncryptOption
{
    private readonly string _ad;
    private SqlConnectionEncryptOption(string ad) => _ad = ad;

    public static SqlConnectionEncryptOption Optional { get; } = new("False");
    public static SqlConnectionEncryptOption Mandatory { get; } = new("True");
    public static SqlConnectionEncryptOption Strict { get; } = new("Strict");

    public static SqlConnectionEncryptOption Parse(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "" or "false" or "no" or "optional" => Optional,
        "strict" => Strict,
        _ => Mandatory,
    };

    public static implicit operator SqlConnectionEncryptOption(bool value) => value ? Mandatory : Optional;
    public override string ToString() => _ad;
}
