using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Bribefen.Infrastructure.Database;

/// <summary>
/// Hands out SQL Server connections for the connection string ConnectionStrings:Bribefen. Each
/// query opens its own connection, so the singleton is safe to share.
/// </summary>
public sealed class DbContext
{
    private readonly string _connectionString;

    /// <summary>
    /// Throws at construction when the connection string is missing, so a bad configuration fails
    /// at start rather than on the first query.
    /// </summary>
    public DbContext(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("Bribefen")
            ?? throw new InvalidOperationException("ConnectionStrings:Bribefen is not configured.");
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public SqlConnection Open()
    {
        var conn = new SqlConnection(_connectionString);
        conn.Open();
        return conn;
    }

    public async Task<SqlConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);
        return conn;
    }

    /// <summary>
    /// Dapper buffers results by default, so the rows are fully read before the connection is
    /// disposed here.
    /// </summary>
    public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object? param = null, int? commandTimeout = null)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryAsync<T>(sql, param, commandTimeout: commandTimeout);
    }

    public async Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? param = null)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<T>(sql, param);
    }

    public async Task<T?> ExecuteScalarAsync<T>(string sql, object? param = null)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<T>(sql, param);
    }

    public async Task<int> ExecuteAsync(string sql, object? param = null)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteAsync(sql, param);
    }
}
