using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Serilog;

namespace Bribefen.Infrastructure.Database;

/// <summary>
/// Runs the embedded Schema.sql at start, which creates the tables the repositories use that are
/// missing and seeds empty ones. Existing tables and data are left alone (no column is added to a
/// table that already exists), so it can run on every start.
/// </summary>
public sealed class SqlMigrator
{
    private readonly DbContext _db;
    public SqlMigrator(DbContext db) => _db = db;

    /// <summary>The text of the embedded Schema.sql.</summary>
    public static string Script { get; } = ReadScript();

    public void EnsureSchema()
    {
        var batches = SplitBatches(Script);
        using var conn = _db.Open();
        foreach (var batch in batches)
        {
            using var cmd = new SqlCommand(batch, conn);
            cmd.ExecuteNonQuery();
        }
        Log.Information("SqlMigrator: ran {Count} schema batches on database {Database}.", batches.Count, conn.Database);
    }

    /// <summary>
    /// Splits the script on lines that hold only GO, as sqlcmd does, dropping empty batches.
    /// </summary>
    public static List<string> SplitBatches(string script) =>
        Regex.Split(script, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
             .Where(b => !string.IsNullOrWhiteSpace(b))
             .ToList();

    private static string ReadScript()
    {
        var assembly = typeof(SqlMigrator).Assembly;
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("Schema.sql", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
