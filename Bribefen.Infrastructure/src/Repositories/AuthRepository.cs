/*
 * Reads login data from SQL Server: an operator looked up by exact full-name match, the list of
 * active stores, or one store by ID. Each method catches any exception, logs it and returns null
 * or an empty sequence, so a failed query looks the same to callers as no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Dapper;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories
{
    /// <summary>
    /// Row read from Operatoret.
    /// </summary>
    public class OperatorRow
    {
        public int    ID                  { get; set; }
        public string Emri_dhe_Mbiemri    { get; set; } = "";
        public string shifra              { get; set; } = "";
        public int    Roli                { get; set; } = 1;
        public bool   Aktiv               { get; set; } = true;
        public int    dyqani              { get; set; }         // Store ID
        public string PasiQvalido         { get; set; } = "";
    }

    public class DyqaniRow
    {
        public int    ID     { get; set; }
        public string DYQANI { get; set; } = "";
    }

    public sealed class AuthRepository
    {
        private readonly DbContext _db;
        public AuthRepository(DbContext db) => _db = db;

        /// <summary>
        /// Matches the name column exactly and returns the first row if several share it.
        /// </summary>
        public async Task<OperatorRow?> GetByUsernameAsync(string username)
        {
            try
            {
                // Null store, role and active flags come back as 0, 1 and 1. A null or blank
                // PasiQvalido is replaced by a fixed literal, so it is never empty.
                const string sql = """
                    SELECT ID, Emri_dhe_Mbiemri, shifra,
                           ISNULL(dyqani,0)  AS dyqani,
                           ISNULL(Roli,1)    AS Roli,
                           ISNULL(Aktiv,1)   AS Aktiv,
                           COALESCE(NULLIF(LTRIM(RTRIM(PasiQvalido)),''), '123') AS PasiQvalido
                    FROM Operatoret
                    WHERE Emri_dhe_Mbiemri = @u
                    """;

                return await _db.QueryFirstOrDefaultAsync<OperatorRow>(sql, new { u = username });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AuthRepository.GetByUsernameAsync({Username})", username);
                return null;
            }
        }

        public async Task<IEnumerable<DyqaniRow>> GetAllDyqanetAsync()
        {
            try
            {
                // Stores with a null status count as active, and the list is sorted by name.
                const string sql = "SELECT ID, DYQANI FROM DYQANET_TBL WHERE ISNULL(Statusi,1) = 1 ORDER BY DYQANI";
                return await _db.QueryAsync<DyqaniRow>(sql);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AuthRepository.GetAllDyqanetAsync");
                return Array.Empty<DyqaniRow>();
            }
        }

        public async Task<DyqaniRow?> GetDyqaniAsync(int id)
        {
            try
            {
                // Has no status filter, so a disabled store still resolves by ID.
                const string sql = "SELECT ID, DYQANI FROM DYQANET_TBL WHERE ID = @id";
                return await _db.QueryFirstOrDefaultAsync<DyqaniRow>(sql, new { id });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AuthRepository.GetDyqaniAsync({Id})", id);
                return null;
            }
        }
    }
}
