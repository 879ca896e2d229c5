/*
 * Reads and writes partner ledger cards for customers and suppliers, using LedgerKind to pick the
 * table and partner column. The balance and the statement both take KREDI minus DEBI. The
 * statement opens with a balance of everything dated before the period, then carries a running
 * total through each entry. A payment is posted to exactly one side. The invoice view gathers the
 * goods-out or goods-in lines for a number, year and shop. Error handling differs by method:
 * lookups and the statement return empty on failure, the balance rethrows, the invoice returns a
 * partly filled view, and add and delete propagate unlogged.
 */
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories;

/// <summary>Kartelat e blerësve (KARTELA_E_BLERESIT) dhe furnitorëve (KARTELA_E_FURNITORIT);
/// fatura origjinale kthehet sipas rekordit.</summary>
public sealed class LedgerRepository
{
    private readonly DbContext _db;

    public LedgerRepository(DbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Any kind other than Customer maps to the supplier table. These fixed strings are the only
    /// values interpolated into the SQL.
    /// </summary>
    private static string Table(LedgerKind kind) =>
        kind == LedgerKind.Customer ? "KARTELA_E_BLERESIT" : "KARTELA_E_FURNITORIT";

    private static string PartnerColumn(LedgerKind kind) =>
        kind == LedgerKind.Customer ? "IDBLERESI" : "IDFURNITOR";

    /// <summary>
    /// Lists partners whose Aktiv is 1 or NULL. Any failure returns an empty list.
    /// </summary>
    public async Task<List<LookupItem>> GetPartnersAsync(LedgerKind kind)
    {
        var sql = kind == LedgerKind.Customer
            ? "SELECT ID, EMRI_I_KOMPANIS AS Emri FROM tbleBLERESIT WHERE ISNULL(Aktiv,1)=1 ORDER BY EMRI_I_KOMPANIS"
            : "SELECT ID, EMRI_I_KOMPANIS AS Emri FROM FURNITORET WHERE ISNULL(Aktiv,1)=1 ORDER BY EMRI_I_KOMPANIS";
        try { return (await _db.QueryAsync<LookupItem>(sql)).ToList(); }
        catch (Exception ex) { Log.Error(ex, "LedgerRepository.GetPartnersAsync {Kind}", kind); return []; }
    }

    public async Task<List<LookupItem>> GetPaymentMethodsAsync()
    {
        try { return (await _db.QueryAsync<LookupItem>("SELECT ID, Emri FROM MenyraPageses_tbl ORDER BY ID")).ToList(); }
        catch (Exception ex) { Log.Error(ex, "LedgerRepository.GetPaymentMethodsAsync"); return []; }
    }

    /// <summary>Saldo = sum(KREDI) - sum(DEBI).</summary>
    public async Task<decimal> GetBalanceAsync(LedgerKind kind, int partnerId)
    {
        try
        {
            // A partner with no rows yields 0 instead of NULL because of the outer ISNULL; a
            // failed query reaches the caller rather than reading as a settled 0.
            return await _db.ExecuteScalarAsync<decimal>(
                $"SELECT ISNULL(SUM(ISNULL(KREDI,0)-ISNULL(DEBI,0)),0) FROM {Table(kind)} " +
                $"WHERE {PartnerColumn(kind)}=@partnerId",
                new { partnerId });
        }
        catch (Exception ex) { Log.Error(ex, "LedgerRepository.GetBalanceAsync {Kind}", kind); throw; }
    }

    public async Task<List<LedgerEntry>> GetStatementAsync(LedgerKind kind, int partnerId, DateTime from, DateTime to)
    {
        try
        {
            var table = Table(kind);
            var partnerColumn = PartnerColumn(kind);
            // The supplier card is never given a Komenti on insert, so supplier rows read an empty
            // comment.
            var komenti = kind == LedgerKind.Customer ? "ISNULL(k.Komenti,'')" : "''";
            // The opening balance uses DATA<@from while the period uses >=, so each entry is
            // counted exactly once.
            var opening = await _db.ExecuteScalarAsync<decimal>(
                $"SELECT ISNULL(SUM(ISNULL(KREDI,0)-ISNULL(DEBI,0)),0) FROM {table} " +
                $"WHERE {partnerColumn}=@partnerId AND DATA<@from",
                new { partnerId, from });
            // Pershkrimi is the invoice number as text, and 0 when it is NULL. The LEFT JOIN keeps
            // entries that have no payment method.
            var lines = (await _db.QueryAsync<LedgerEntry>(
                $"SELECT k.ID AS Id, k.DATA AS Data, " +
                $"CONVERT(NVARCHAR(20), ISNULL(k.NR_FATURES,0)) AS Pershkrimi, " +
                $"ISNULL(k.KREDI,0) AS Kredi, ISNULL(k.DEBI,0) AS Debi, " +
                $"ISNULL(mp.Emri,'') AS MenyraPageses, {komenti} AS Komenti, " +
                $"ISNULL(k.NR_FATURES,0) AS NrFatures, ISNULL(k.VITI,0) AS Viti, " +
                $"ISNULL(k.DYQANI,0) AS Dyqani, ISNULL(k.LlojiDokumentit,0) AS LlojiDokumentit " +
                $"FROM {table} k LEFT JOIN MenyraPageses_tbl mp ON mp.ID=k.Cash " +
                $"WHERE k.{partnerColumn}=@partnerId AND k.DATA>=@from AND k.DATA<=@to " +
                $"ORDER BY k.DATA, k.ID",
                new { partnerId, from, to })).ToList();

            // The opening row takes Nr 0 and is dated at from, which is why the capacity is the
            // line count plus one.
            var result = new List<LedgerEntry>(lines.Count + 1)
            {
                new() { Nr = 0, Data = from, Pershkrimi = "Gjendja fillestare", Saldo = opening }
            };
            var running = opening;
            int n = 1;
            foreach (var l in lines)
            {
                running += l.Kredi - l.Debi;
                l.Nr = n++;
                l.Saldo = running;
                result.Add(l);
            }
            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LedgerRepository.GetStatementAsync {Kind}", kind);
            // On failure not even the opening row is returned.
            return [];
        }
    }

    /// <summary>
    /// A charge goes to KREDI and a payment to DEBI, never both, as the documents post what is due
    /// and what is paid, so a payment lowers the balance; the amount is stored as given, so its
    /// sign is preserved.
    /// </summary>
    public async Task AddPaymentAsync(LedgerKind kind, LedgerPayment p)
    {
        // A charge of 40 posts KREDI 40 and raises the balance by 40. A payment of 40 posts DEBI
        // 40 and lowers it.
        var debit = p.IsCharge ? 0 : p.Amount;
        var credit = p.IsCharge ? p.Amount : 0;
        // The date is stored without its time, and VITI is taken from that date's year.
        var args = new
        {
            partnerId = p.PartnerId,
            data = p.Date.Date,
            nrf = p.NrFatures,
            viti = p.Date.Year,
            kredi = credit,
            debi = debit,
            dyqani = p.Dyqani,
            cash = p.PaymentMethodId,
            komenti = p.Komenti ?? ""
        };
        // The supplier insert has no Komenti column, so p.Komenti is not stored for suppliers.
        var sql = kind == LedgerKind.Customer
            ? "INSERT INTO KARTELA_E_BLERESIT (IDBLERESI, DATA, NR_FATURES, VITI, KREDI, DEBI, DYQANI, Cash, Komenti) " +
              "VALUES (@partnerId, @data, @nrf, @viti, @kredi, @debi, @dyqani, @cash, @komenti)"
            : "INSERT INTO KARTELA_E_FURNITORIT (IDFURNITOR, DATA, NR_FATURES, VITI, KREDI, DEBI, DYQANI, cash) " +
              "VALUES (@partnerId, @data, @nrf, @viti, @kredi, @debi, @dyqani, @cash)";
        await _db.ExecuteAsync(sql, args);
    }

    public async Task DeleteEntryAsync(LedgerKind kind, int id)
    {
        // Deletes by ID alone; kind only chooses the table. Errors propagate.
        await _db.ExecuteAsync($"DELETE FROM {Table(kind)} WHERE ID=@id", new { id });
    }

    /// <summary>
    /// Always returns a view. When a query fails, the title, partner and number are still set,
    /// while the lines, date or shop may stay unset.
    /// </summary>
    public async Task<InvoiceView> GetInvoiceAsync(LedgerKind kind, int nrFatures, int viti, int dyqani, string subjekti)
    {
        var view = new InvoiceView
        {
            Title = kind == LedgerKind.Customer ? "Fatura e Shitjes" : "Fatura e Blerjes",
            Subjekti = subjekti,
            NrFatures = nrFatures,
            Viti = viti
        };
        try
        {
            string sql, dateSql;
            if (kind == LedgerKind.Customer)
            {
                // The barcode is the line's own Bar when non-empty. Otherwise it is the article's
                // barcode with Primar first and then the lowest ID, or an empty string. The name
                // falls back to the article description, and the unit falls back to the article's
                // unit. Vlera is SASIA times ÇMIMI, with TVSH left separate.
                sql = "SELECT ISNULL(NULLIF(d.Bar,''), ISNULL((SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=d.IDN ORDER BY ISNULL(Primar,0) DESC, ID),'')) AS Barkodi, " +
                      "ISNULL(NULLIF(d.EMERTIMI,''), ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'')) AS Emertimi, ISNULL(n.Njesia,'') AS Njesia, " +
                      "ISNULL(d.SASIA,0) AS Sasia, ISNULL(d.[ÇMIMI],0) AS Cmimi, ISNULL(d.TVSH,0) AS Tvsh, ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0) AS Vlera " +
                      "FROM DALJA_E_MALLIT d LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN LEFT JOIN NjesitMatese n ON n.ID=ISNULL(d.Njesia,a.NJESIA) " +
                      "WHERE d.NR_I_FATURES=@nr AND d.VITI=@viti AND d.Dyqani=@dyqani ORDER BY d.ID";
                // The invoice date is the earliest DATA among the lines, or NULL when there are
                // none.
                dateSql = "SELECT MIN(DATA) FROM DALJA_E_MALLIT WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani";
            }
            else
            {
                // Purchase lines use Kostoja as the price and are matched on NR_I_HYRJES.
                sql = "SELECT ISNULL(NULLIF(h.Bar,''), ISNULL((SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=h.IDN ORDER BY ISNULL(Primar,0) DESC, ID),'')) AS Barkodi, " +
                      "ISNULL(NULLIF(h.Emertimi,''), ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'')) AS Emertimi, ISNULL(n.Njesia,'') AS Njesia, " +
                      "ISNULL(h.SASIA,0) AS Sasia, ISNULL(h.Kostoja,0) AS Cmimi, ISNULL(h.TVSH,0) AS Tvsh, ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0) AS Vlera " +
                      "FROM HYRJA_E_MALLIT h LEFT JOIN ARTIKUJT a ON a.IDN=h.IDN LEFT JOIN NjesitMatese n ON n.ID=ISNULL(h.Njesia,a.NJESIA) " +
                      "WHERE h.NR_I_HYRJES=@nr AND h.VITI=@viti AND h.Dyqani=@dyqani ORDER BY h.ID";
                dateSql = "SELECT MIN(DATA) FROM HYRJA_E_MALLIT WHERE NR_I_HYRJES=@nr AND VITI=@viti AND Dyqani=@dyqani";
            }

            var args = new { nr = nrFatures, viti, dyqani };
            var lines = (await _db.QueryAsync<InvoiceLine>(sql, args)).ToList();
            int n = 1;
            // Lines are numbered from 1 in the ID order the query returns.
            foreach (var l in lines) l.Nr = n++;
            view.Lines = lines;
            view.Data = await _db.ExecuteScalarAsync<DateTime?>(dateSql, args);
            // Shows the shop's name in place of its id, or an empty string when no row exists.
            view.Dyqani = await _db.ExecuteScalarAsync<string>(
                "SELECT ISNULL(DYQANI,'') FROM DYQANET_TBL WHERE ID=@dyqani", new { dyqani }) ?? "";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LedgerRepository.GetInvoiceAsync {Kind}", kind);
        }
        return view;
    }
}
