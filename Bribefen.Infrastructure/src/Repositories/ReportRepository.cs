/*
 * Builds and runs SQL reports over sales, purchase, stock, cash and obligation tables, and returns
 * every report as a list of the same ReportRow shape. GetRowsAsync normalizes a ReportFilter,
 * turns it into one shared set of Dapper parameters, picks a SQL builder by ReportKind, runs the
 * query on a freshly opened connection and numbers the rows. The builders are static string
 * functions that join shared fragments (select lists, joins, WHERE builders) and append a
 * condition for each filter field that is set, so the parameter set stays fixed while the SQL text
 * varies. Daily sales also has a paged path that counts matching lines, fetches one page of line
 * IDs, then loads full rows for those IDs. Company info and lookup lists are read separately and
 * return empty results on failure instead of throwing.
 */
using Dapper;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Serilog;
using System.Text;

namespace Bribefen.Infrastructure.Repositories;

/// <summary>
/// Public calls fall into three groups: company and lookup reads that log and swallow errors,
/// GetRowsAsync for every ReportKind, and the paged daily-sales read. The private builders only
/// return SQL text and never touch the database.
/// </summary>
public sealed class ReportRepository
{
    /// <summary>
    /// Source of connections and of the simple query helpers used by the company and lookup reads;
    /// report queries instead open their own connection through OpenAsync and dispose it when done.
    /// </summary>
    private readonly DbContext _db;
    public ReportRepository(DbContext db){ _db=db; }

    /// <summary>
    /// Selects which stock condition StockWhere appends. Negative is routed to its own query and
    /// the dated kinds never reach StockWhere, so the mode only shapes the live-stock list.
    /// </summary>
    private enum StockMode { All, NonZero, Positive, Negative, Minimum, Missing }
    /// <summary>
    /// Selects the shape of SalesByProductSql: one row per sale line, per invoice and product, or
    /// per customer place and product.
    /// </summary>
    private enum ProductSalesMode { Detail, Invoices, Places }

    /// <summary>
    /// Reads the first company row by ID and turns NULL columns into empty strings. When the table
    /// is empty or the query fails, a new CompanyInfo is returned, so callers never get null but
    /// also cannot tell a failure from missing data.
    /// </summary>
    public async Task<CompanyInfo> GetCompanyInfoAsync()
    {
        try
        {
            return await _db.QueryFirstOrDefaultAsync<CompanyInfo>(
                """
SELECT TOP 1 ISNULL(KOMPANIA,'') AS KOMPANIA, ISNULL(NR_BIZNESIT,'') AS NR_BIZNESIT, ISNULL(NRTVSH,'') AS NRTVSH,
 ISNULL(Adresa,'') AS Adresa, ISNULL(Tel,'') AS Tel, ISNULL(Email,'') AS Email, ISNULL(Banka,'') AS Banka,
 ISNULL(XheroLlogaria,'') AS XheroLlogaria FROM Kompania_tbl ORDER BY ID
""", null) ?? new CompanyInfo();
        }
        catch(Exception ex) { Log.Error(ex,"ReportRepository.GetCompanyInfoAsync"); return new CompanyInfo(); }
    }

    /// <summary>
    /// Each lookup returns ID and Emri pairs for a picker; partners and operators are limited to
    /// rows whose status flag is 1 or NULL, so records without a status still appear.
    /// </summary>
    public Task<List<LookupItem>> GetExpenseTypesAsync() => LookupAsync("SELECT ID, Emri FROM Shpenzimet_Llojet ORDER BY Emri","ReportRepository.GetExpenseTypesAsync");
    public Task<List<LookupItem>> GetPartnersAsync() => LookupAsync("SELECT ID, Emri FROM Parneret_Tbl WHERE ISNULL(Statusi,1)=1 ORDER BY Emri","ReportRepository.GetPartnersAsync");
    public Task<List<LookupItem>> GetPaymentMethodsAsync() => LookupAsync("SELECT ID, Emri FROM MenyraPageses_tbl ORDER BY ID","ReportRepository.GetPaymentMethodsAsync");
    /// <summary>
    /// The full-name column is aliased to Emri so operators map onto the same LookupItem shape as
    /// the other lists.
    /// </summary>
    public Task<List<LookupItem>> GetOperatorsAsync() => LookupAsync("SELECT ID, Emri_dhe_Mbiemri AS Emri FROM Operatoret WHERE ISNULL(Aktiv,1)=1 ORDER BY Emri_dhe_Mbiemri","ReportRepository.GetOperatorsAsync");

    /// <summary>
    /// Shared runner for the lookups: any exception is logged under the caller's operation name and
    /// turned into an empty list, so an outage looks the same to the caller as an empty table.
    /// </summary>
    private async Task<List<LookupItem>> LookupAsync(string sql, string operation)
    {
        try { return (await _db.QueryAsync<LookupItem>(sql)).ToList(); }
        catch(Exception ex) { Log.Error(ex,operation); return new(); }
    }

    /// <summary>
    /// Convenience overload for callers holding loose values: it builds a ReportFilter with only
    /// the dates, shop and operator fields set, leaves supplier, customer, group and the other
    /// filters at their ReportFilter defaults, and passes no cancellation token.
    /// </summary>
    public Task<List<ReportRow>> GetRowsAsync(ReportKind kind, DateTime from, DateTime to, int dyqani,
        int operatorId, string operatorName, bool onlyCurrentOperator)
        => GetRowsAsync(kind, new ReportFilter { From=from, To=to, Dyqani=dyqani, OperatorId=operatorId, OperatorName=operatorName, OnlyCurrentOperator=onlyCurrentOperator });

    /// <summary>
    /// Main report entry point. Unlike the lookup reads, it rethrows errors after logging them with
    /// the report kind; cancellation exceptions pass through without being logged.
    /// </summary>
    public async Task<List<ReportRow>> GetRowsAsync(ReportKind kind, ReportFilter filter, CancellationToken cancellationToken=default)
    {
        try
        {
            // Checked before any work, so an already cancelled request does not open a connection.
            cancellationToken.ThrowIfCancellationRequested();
            // Normalize has to run before Args, because Args reads the defaulted dates and
            // thresholds that Normalize sets.
            Normalize(filter);
            var args=Args(filter);
            // Maps each kind to a builder, and several kinds share one builder with different
            // flags. StockNonZero, StockDated and StockValue all produce the same dated stock list
            // valued at cost, DatedStockValue gives that list valued at selling price, and
            // StockSelected runs the same SQL as StockAll. Kinds not listed fall back to the sales
            // journal instead of failing.
            string sql=kind switch
            {
                ReportKind.DailySales => DailySalesSql(filter),
                ReportKind.SalesByPayment => SalesByPaymentSql(filter),
                ReportKind.SalesJournal => SalesJournalSql(filter),
                ReportKind.PurchaseJournal => PurchaseJournalSql(filter),
                ReportKind.ExpenseJournal => ExpenseJournalSql(filter,false),
                ReportKind.InvestmentsJournal => ExpenseJournalSql(filter,true),
                ReportKind.TransfersBook => TransfersBookSql(filter),
                ReportKind.ExecutionsBook => ExecutionsBookSql(filter),
                ReportKind.StockOrderList => StockOrderListSql(filter),
                ReportKind.ProductsSoldList => StockOrderListSql(filter,true),
                ReportKind.ProfitSummary => ProfitSummarySql(filter),
                ReportKind.TopList => TopListSql(filter),
                ReportKind.CustomerObligations => CustomerObligationsSql(filter),
                ReportKind.SupplierObligations => SupplierObligationsSql(filter),
                ReportKind.ReceiptSales => ReceiptSalesSql(filter),
                ReportKind.Cash => CashSql(filter,false),
                ReportKind.CashSummary => CashSql(filter,true),
                ReportKind.StockAll => StockListSql(filter,StockMode.All),
                ReportKind.StockPositive => StockListSql(filter,StockMode.Positive),
                ReportKind.StockNonZero => StockListSql(filter,StockMode.NonZero,true),
                ReportKind.StockDated => StockListSql(filter,StockMode.NonZero,true),
                ReportKind.DatedStockValue => StockListSql(filter,StockMode.NonZero,true,true),
                ReportKind.StockValue => StockListSql(filter,StockMode.NonZero,true),
                ReportKind.StockByGroup => StockGroupSql(filter,false),
                ReportKind.StockByGeneric => StockGroupSql(filter,true),
                ReportKind.StockNegative => StockListSql(filter,StockMode.Negative),
                ReportKind.StockSelected => StockListSql(filter,StockMode.All),
                ReportKind.StockMissing => StockListSql(filter,StockMode.Missing),
                ReportKind.StockExecutions => StockExecutionsSql(filter),
                ReportKind.ExpiryDates => ExpiryDatesSql(filter),
                ReportKind.ProductionClosed => ProductionSql(filter,true),
                ReportKind.ProductionInProgress => ProductionSql(filter,false),
                ReportKind.RawMaterials => RawMaterialsSql(filter),
                ReportKind.SalesByProduct => SalesByProductSql(filter,ProductSalesMode.Detail),
                ReportKind.SalesByProductInvoices => SalesByProductSql(filter,ProductSalesMode.Invoices),
                ReportKind.SalesByProductPlaces => SalesByProductSql(filter,ProductSalesMode.Places),
                ReportKind.SalesBySupplier => SalesBySupplierSql(filter),
                ReportKind.SalesByProducer => SalesByProducerSql(filter),
                ReportKind.StornoList => StornoListSql(filter),
                ReportKind.DeletedItems => DeletedItemsSql(filter),
                ReportKind.SalesByCustomer => SalesByCustomerSql(filter),
                ReportKind.ProductProfit => ProductProfitSql(filter),
                ReportKind.PaymentDue => PaymentDueSql(filter),
                ReportKind.PurchaseEntries => PurchaseEntriesByDateSql(filter),
                ReportKind.SupplierObligationsDetail => SupplierObligationsDetailSql(filter),
                ReportKind.LowSalesPercent => LowSalesPercentSql(filter),
                ReportKind.VatSummary => VatSummarySql(filter),
                _ => SalesJournalSql(filter)
            };
            // Command timeouts are in seconds: the payment-method summary gets 60, every other
            // report 300.
            int timeout = kind==ReportKind.SalesByPayment ? 60 : 300;
            // Each call gets its own connection, which is disposed asynchronously when the method
            // returns or throws.
            await using var conn=await _db.OpenAsync(cancellationToken);
            var rows=(await conn.QueryAsync<ReportRow>(new CommandDefinition(
                sql,args,commandTimeout:timeout,cancellationToken:cancellationToken))).ToList();
            // Every query selects 0 AS Nr, so the running number is assigned here after fetching:
            // 1 for the first row in the SQL ORDER BY, 2 for the next, and so on.
            for(int i=0;i<rows.Count;i++) rows[i].Nr=i+1;
            return rows;
        }
        catch(OperationCanceledException){ throw; }
        catch(Exception ex){ Log.Error(ex,"ReportRepository.GetRowsAsync {Kind}",kind); throw; }
    }

    /// <summary>
    /// Paged variant of the daily sales report. It runs three queries on one connection: a COUNT
    /// with the full filter, a narrow query that pages over line IDs only, and a wide query that
    /// loads the display columns, joins and barcode lookup just for the IDs of that page. Nr
    /// continues across pages. Unlike GetRowsAsync, it does not log errors itself.
    /// </summary>
    public async Task<(List<ReportRow> Rows,int TotalCount)> GetDailySalesPageAsync(
        ReportFilter filter,
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Normalize(filter);
        // Negative page indexes become 0, and the page size is forced into 1 to 2000, so a request
        // for 0 returns pages of 1 row and a request for 5000 returns pages of 2000.
        pageIndex=Math.Max(0,pageIndex);
        pageSize=Math.Clamp(pageSize,1,2_000);

        // The count and key queries share these parameters, extended with offset and pageSize; for
        // example, pageIndex 2 with pageSize 50 gives offset 100.
        var rowArgs=Args(filter);
        rowArgs.Add("offset",pageIndex*pageSize);
        rowArgs.Add("pageSize",pageSize);

        await using var conn=await _db.OpenAsync(cancellationToken);
        int totalCount=(await conn.QueryAsync<int>(new CommandDefinition(
            DailySalesCountSql(filter),rowArgs,commandTimeout:300,cancellationToken:cancellationToken))).FirstOrDefault();
        // When no lines match, the page and row queries are skipped entirely.
        if(totalCount==0) return (new List<ReportRow>(),0);

        var ids=(await conn.QueryAsync<int>(new CommandDefinition(
            DailySalesPageKeysSql(filter),rowArgs,commandTimeout:300,cancellationToken:cancellationToken))).ToList();
        // A page past the end, such as offset 100 when only 80 lines match, yields no IDs; an
        // empty page is returned with the real total so the caller can still show the count.
        if(ids.Count==0) return (new List<ReportRow>(),totalCount);

        // Dapper expands the ids list into an IN list of separate parameters. The rows query
        // repeats the key query's ORDER BY so rows come back in page order, and it needs no other
        // filters because the IDs were already filtered.
        var rows=(await conn.QueryAsync<ReportRow>(new CommandDefinition(
            DailySalesRowsByIdsSql(),new{ids},commandTimeout:300,cancellationToken:cancellationToken))).ToList();

        // Numbers continue from the start of the page: pageIndex 2 with pageSize 50 numbers the
        // rows 101 to 150.
        var firstNr=pageIndex*pageSize;
        for(int i=0;i<rows.Count;i++) rows[i].Nr=firstNr+i+1;
        return (rows,totalCount);
    }

    /// <summary>
    /// Fills in defaults on the filter. Missing dates become today and times are dropped. An
    /// inverted range collapses to the From day. The three single-date fields fall back to To, and
    /// non-positive thresholds become 20.
    /// </summary>
    private static void Normalize(ReportFilter f)
    {
        f.From=f.From==default?DateTime.Today:f.From.Date;
        // If To lies before From, To is moved to From, so From on day 10 with To on day 5 becomes
        // the single day 10 instead of an empty range.
        f.To=f.To==default?DateTime.Today:f.To.Date; if(f.To<f.From) f.To=f.From;
        f.StockDate=f.StockDate??f.To; f.DueDate=f.DueDate??f.To; f.EntryListDate=f.EntryListDate??f.To;
        if(f.StockThreshold<=0) f.StockThreshold=20; if(f.SalesPercentThreshold<=0) f.SalesPercentThreshold=20;
    }

    /// <summary>
    /// Builds one parameter set with every name any builder may reference, so builders only add SQL
    /// text. Filters that are unset are still passed and simply go unreferenced.
    /// </summary>
    private static DynamicParameters Args(ReportFilter f)
    {
        var p=new DynamicParameters();
        // The to parameter is midnight of the day after To, and every range filter uses
        // DATA>=@from AND DATA<@to. A one-day report for day D therefore covers all times on D and
        // none on D+1.
        p.Add("from",f.From.Date); p.Add("to",f.To.Date.AddDays(1)); p.Add("dyqani",f.Dyqani);
        p.Add("supplierId",f.SupplierId); p.Add("customerId",f.CustomerId); p.Add("expenseTypeId",f.ExpenseTypeId);
        p.Add("partnerId",f.PartnerId); p.Add("cashAccountId",f.CashAccountId);
        // The operator id goes in as text under two names, operatorId and operatorKey, because
        // different builders compare it with the LogedBy column under different names.
        // operatorName is never null.
        p.Add("operatorId",f.OperatorId.ToString()); p.Add("operatorKey",f.OperatorId.ToString()); p.Add("operatorName",f.OperatorName??"");
        p.Add("groupId",f.GroupId); p.Add("genericId",f.GenericId); p.Add("placeId",f.PlaceId); p.Add("agentId",f.AgentId);
        p.Add("productTypeId",f.ProductTypeId); p.Add("productId",f.ProductId); p.Add("shifra",f.Shifra); p.Add("hyrjaNr",f.HyrjaNr);
        p.Add("stockThreshold",f.StockThreshold); p.Add("salesPercentThreshold",f.SalesPercentThreshold);
        // The nullable dates fall back to To, matching Normalize, and are reduced to their date
        // part.
        p.Add("stockDate",f.StockDate?.Date??f.To.Date); p.Add("dueDate",f.DueDate?.Date??f.To.Date);
        p.Add("entryListDate",f.EntryListDate?.Date??f.To.Date); p.Add("styleNo",f.StyleNo);
        return p;
    }

    /// <summary>
    /// Base WHERE for line-level sales: document types 7 and 8 in the date range, validated lines
    /// only by default, plus the optional filters. The alias applies only to the sales table; the
    /// optional filters also refer to the fixed aliases a and b.
    /// </summary>
    private static string SalesWhere(ReportFilter f, string alias="d", bool validatedOnly=true)
    {
        var sb=new StringBuilder($"WHERE {alias}.LlojiDokumentit IN (7,8) AND {alias}.DATA>=@from AND {alias}.DATA<@to ");
        if(validatedOnly) sb.Append($"AND ISNULL({alias}.VALIDIMI,0)=1 ");
        AppendSaleFilters(sb,f,alias);
        return sb.ToString();
    }

    /// <summary>
    /// Appends one AND clause for each filter that is set. The supplier, group, generic, type and
    /// style clauses reference alias a, and the place and agent clauses reference alias b. Any
    /// query using this must join ARTIKUJT as a, and must join tbleBLERESIT as b whenever PlaceId
    /// or AgentId is set.
    /// </summary>
    private static void AppendSaleFilters(StringBuilder sb, ReportFilter f, string alias)
    {
        if(f.Dyqani>0) sb.Append($"AND {alias}.Dyqani=@dyqani ");
        // The supplier here is the product's supplier, a.FURNIZUESI, not a field of the sale line.
        if(f.SupplierId>0) sb.Append("AND a.FURNIZUESI=@supplierId ");
        if(f.CustomerId>0) sb.Append($"AND {alias}.BLERESI=@customerId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.PlaceId>0) sb.Append("AND b.Vendi=@placeId ");
        // The agent matches if either the sale line or the customer record carries it; NULL agents
        // count as 0 and so never match a positive id.
        if(f.AgentId>0) sb.Append($"AND (ISNULL({alias}.AgjentiID,0)=@agentId OR ISNULL(b.AgjentiID,0)=@agentId) ");
        if(f.ProductTypeId>0) sb.Append("AND a.LlojiArtikullit=@productTypeId ");
        // ProductId and Shifra both constrain IDN, so when both are set with different values no
        // line can match.
        if(f.ProductId>0) sb.Append($"AND {alias}.IDN=@productId ");
        if(f.Shifra>0) sb.Append($"AND {alias}.IDN=@shifra ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        // Restricts to lines logged by the current operator, matched on either the id text or the
        // operator name.
        if(f.OnlyCurrentOperator) sb.Append($"AND ({alias}.LogedBy=@operatorKey OR {alias}.LogedBy=@operatorName) ");
    }

    /// <summary>
    /// Purchase counterpart of SalesWhere. The document-type condition is passed in as raw SQL and
    /// defaults to type 1, with NULL treated as 1. No validation condition is added, so callers
    /// append it when needed, as VatSummarySql does.
    /// </summary>
    private static string PurchaseWhere(ReportFilter f, string alias="h", string lloji="ISNULL(h.LlojiDokumentit,1)=1")
    {
        var sb=new StringBuilder($"WHERE {lloji} AND {alias}.DATA>=@from AND {alias}.DATA<@to ");
        if(f.Dyqani>0) sb.Append($"AND {alias}.Dyqani=@dyqani ");
        if(f.SupplierId>0) sb.Append($"AND {alias}.FURNITORI=@supplierId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.ProductTypeId>0) sb.Append("AND a.LlojiArtikullit=@productTypeId ");
        if(f.ProductId>0) sb.Append($"AND {alias}.IDN=@productId ");
        if(f.Shifra>0) sb.Append($"AND {alias}.IDN=@shifra ");
        if(f.HyrjaNr>0) sb.Append($"AND {alias}.NR_I_HYRJES=@hyrjaNr ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        return sb.ToString();
    }

    /// <summary>
    /// Produces an OUTER APPLY named st that exposes Stoku for the row's product a.IDN. In the
    /// plain form it sums Stoku_tbl for the selected shop, or for rows with Dyqani 1 when no shop
    /// is chosen. It yields NULL when the product has no stock row, which the Positive and Missing
    /// conditions use to drop such products.
    /// </summary>
    private static string StockApply(ReportFilter f, bool asOfDate=false)
    {
        if(!asOfDate) return $"OUTER APPLY (SELECT SUM(ISNULL(stoku,0)) AS Stoku FROM Stoku_tbl s WHERE s.IDN=a.IDN AND s.Dyqani={(f.Dyqani>0?"@dyqani":"1")}) st ";
        string H=f.Dyqani>0?"AND h.Dyqani=@dyqani ":"", D=f.Dyqani>0?"AND d.Dyqani=@dyqani ":"", DI=f.Dyqani>0?"AND di.Dyqani=@dyqani ":"", E=f.Dyqani>0?"AND e.Dyqani=@dyqani ":"", P=f.Dyqani>0?"AND p.DYQANI=@dyqani ":"";
        return "OUTER APPLY (SELECT "+
"ISNULL((SELECT SUM(ISNULL(h.SASIA,0)) FROM HYRJA_E_MALLIT h WHERE h.IDN=a.IDN AND h.DATA<=@stockDate "+
"AND ISNULL(h.VALIDIMI,0)=1 AND ISNULL(h.HyrjePerjashtuar,0)=0 AND ISNULL(h.LlojiDokumentit,1) IN (1,2,3,4,5) "+H+"),0) - "+
"ISNULL((SELECT SUM(ISNULL(d.SASIA,0)) FROM DALJA_E_MALLIT d WHERE d.IDN=a.IDN AND d.DATA<=@stockDate "+
"AND ISNULL(d.VALIDIMI,0)=1 AND ISNULL(d.LlojiDokumentit,8) IN (6,7,8) "+D+"),0) - "+
"ISNULL((SELECT SUM(ISNULL(di.SASIA,0)) FROM DaljeInterne di WHERE di.IDN=a.IDN AND di.DATA<=@stockDate AND ISNULL(di.VALIDIMI,0)=1 "+DI+"),0) - "+
"ISNULL((SELECT SUM(ISNULL(e.SASIA,0)) FROM Eksporti e WHERE e.IDN=a.IDN AND e.DATA<=@stockDate AND ISNULL(e.VALIDIMI,0)=1 "+E+"),0) - "+
"ISNULL((SELECT SUM(CASE WHEN ISNULL(pl.SasiaAktuale,0)>0 THEN ISNULL(pl.SasiaAktuale,0) ELSE ISNULL(pl.SasiaPlani,0) END) "+
"FROM ProdhimiLendaPar_tbl pl INNER JOIN Prodhimi_tbl p ON p.ID=pl.ProdhimiID WHERE pl.IDN=a.IDN AND p.DATA<=@stockDate AND ISNULL(p.Statusi,0)=1 "+P+"),0) AS Stoku) st ";
    }

    /// <summary>
    /// Product filters for the live stock list plus one stock condition chosen by mode; only
    /// products whose STATUSI is 1 or NULL are listed.
    /// </summary>
    private static string StockWhere(ReportFilter f,StockMode mode)
    {
        var sb=new StringBuilder("WHERE ISNULL(a.STATUSI,1)=1 "); if(f.SupplierId>0) sb.Append("AND a.FURNIZUESI=@supplierId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.ProductTypeId>0) sb.Append("AND a.LlojiArtikullit=@productTypeId ");
        if(f.ProductId>0) sb.Append("AND a.IDN=@productId ");
        if(f.Shifra>0) sb.Append("AND a.IDN=@shifra ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        // The stock conditions read st.Stoku from StockApply. Missing keeps products at or below
        // @stockThreshold, which is 20 unless set. With the default, stock of 5 or 20 is listed
        // and 21 is not. A product with no stock row is left out because of the IS NOT NULL check.
        sb.Append(mode switch
        {
            StockMode.Positive=>"AND st.Stoku IS NOT NULL AND ISNULL(st.Stoku,0)>0 ",
            StockMode.NonZero=>"AND ISNULL(st.Stoku,0)<>0 ",
            StockMode.Negative=>"AND st.Stoku IS NOT NULL AND ISNULL(st.Stoku,0)<0 ",
            StockMode.Minimum=>"AND ISNULL(st.Stoku,0)<=ISNULL(a.STOKU_MINIMAL,0) ",
            StockMode.Missing=>"AND st.Stoku IS NOT NULL AND ISNULL(st.Stoku,0)<=@stockThreshold ",
            _=>""
        });
        return sb.ToString();
    }

    /// <summary>
    /// Shared 21-column select with one row per sale line; callers may swap in other name and date
    /// expressions. Prices include VAT, so the net is Cmimi*100/(100+TVSH): 2 units at 118 with
    /// TVSH 18 give VleraPaTvsh 200, TvshVlera 36 and VleraMeTvsh 236. Every report selects these
    /// same aliases, so Dapper can map all of them onto ReportRow by name.
    /// </summary>
    private static string SalesLineSelect(string emertimiExpression= "ISNULL(NULLIF(d.EMERTIMI,''), ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,''))",string dataExpression="d.DATA") => @"
SELECT 0 AS Nr, "+dataExpression+@" AS Data, ISNULL(d.EntryDate,d.DATA) AS DataRegjistrimit,
 CONVERT(VARCHAR(20), d.NR_I_FATURES) + '/' + CONVERT(VARCHAR(4), d.VITI) AS Dokumenti,
 ISNULL(b.EMRI_I_KOMPANIS,'') AS Subjekti, ISNULL(d.IDN,0) AS Shifra,
 ISNULL(NULLIF(d.Bar,''), ISNULL(bk.BARKODI,'')) AS Barkodi,
 "+emertimiExpression+@" AS Emertimi,
 ISNULL(n.Njesia,'') AS Njesia, ISNULL(d.SASIA,0) AS Sasia, ISNULL(d.[ÇMIMI],0) AS Cmimi,
 ISNULL(d.Qmimiparabat,0) AS CmimiPaRabat, ISNULL(d.Rabati,0) AS Rabati, ISNULL(d.ExtraRabati,0) AS ExtraRabati, ISNULL(d.TVSH,0) AS Tvsh,
 ISNULL(d.SASIA,0) * CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0) * 100 / (100 + ISNULL(d.TVSH,0)) END AS VleraPaTvsh,
 ISNULL(d.SASIA,0) * ISNULL(d.[ÇMIMI],0) - ISNULL(d.SASIA,0) * CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0) * 100 / (100 + ISNULL(d.TVSH,0)) END AS TvshVlera,
 ISNULL(d.SASIA,0) * ISNULL(d.[ÇMIMI],0) AS VleraMeTvsh,
 ISNULL(dy.DYQANI,'') AS Dyqani,
 CASE WHEN ISNULL(d.VALIDIMI,0)=1 THEN 'Po' ELSE 'Jo' END AS Validimi,
 CASE WHEN ISNULL(d.LlojiDokumentit,8)=8 THEN 'KASA' ELSE 'Shitje' END AS Lloji
";
    /// <summary>
    /// Joins for line-level sales. ARTIKUJT is a LEFT JOIN, so lines whose product row is missing
    /// still appear. bk picks one trimmed barcode per product, preferring Primar and then the
    /// lowest ID.
    /// </summary>
    private static string SalesJoins() => @"
FROM DALJA_E_MALLIT d
LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN
LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI
LEFT JOIN DYQANET_TBL dy ON dy.ID=d.Dyqani
LEFT JOIN NjesitMatese n ON n.ID=ISNULL(d.Njesia, a.NJESIA)
OUTER APPLY (SELECT TOP 1 LTRIM(RTRIM(BARKODI)) AS BARKODI FROM BARKODAT WHERE IDN=d.IDN ORDER BY ISNULL(Primar,0) DESC, ID) bk
";
    /// <summary>
    /// Same joins as SalesJoins except that ARTIKUJT is an INNER JOIN, so daily sales drops lines
    /// without a product row. The count and key queries use the same INNER JOIN, so the totals
    /// match the rows.
    /// </summary>
    private static string DailySalesJoins()=>@"
FROM DALJA_E_MALLIT d
INNER JOIN ARTIKUJT a ON a.IDN=d.IDN
LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI
LEFT JOIN DYQANET_TBL dy ON dy.ID=d.Dyqani
LEFT JOIN NjesitMatese n ON n.ID=ISNULL(d.Njesia, a.NJESIA)
OUTER APPLY (SELECT TOP 1 LTRIM(RTRIM(BARKODI)) AS BARKODI FROM BARKODAT WHERE IDN=d.IDN ORDER BY ISNULL(Primar,0) DESC, ID) bk
";
    /// <summary>
    /// When an entry number is set, keeps only products that appear in that entry in
    /// Hyrja_Mallit_LOCAL for the current calendar year of the database server clock.
    /// </summary>
    private static string DailySalesHyrjaFilter(ReportFilter f)=>f.HyrjaNr>0
        ? "AND d.IDN IN (SELECT IDN FROM Hyrja_Mallit_LOCAL WHERE NR_I_HYRJES=@hyrjaNr AND VITI=YEAR(GETDATE())) "
        : "";

    // Daily sales uses EntryDate as the primary timestamp and invoice/line IDs as deterministic ties.
    private static string DailySalesSql(ReportFilter f)=>
        SalesLineSelect("ISNULL(NULLIF(d.EMERTIMI,''), ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,''))",
            "ISNULL(d.EntryDate,d.DATA)")+DailySalesJoins()+SalesWhere(f)+DailySalesHyrjaFilter(f)+
        "ORDER BY d.EntryDate, d.NR_I_FATURES, d.ID";

    /// <summary>
    /// Pages over line IDs only, joining a and b so the optional filters in SalesWhere resolve.
    /// OFFSET/FETCH uses the same ORDER BY as the full query, with d.ID as the last key so page
    /// boundaries stay stable. RECOMPILE builds the plan for the actual parameter values.
    /// </summary>
    private static string DailySalesPageKeysSql(ReportFilter f)=>
        "SELECT d.ID FROM DALJA_E_MALLIT d "+
        "INNER JOIN ARTIKUJT a ON a.IDN=d.IDN LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI "+
        SalesWhere(f)+DailySalesHyrjaFilter(f)+
        "ORDER BY d.EntryDate, d.NR_I_FATURES, d.ID OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY OPTION (RECOMPILE, MAXDOP 1)";

    /// <summary>
    /// Loads display rows for one page of IDs only; no date or filter conditions are needed here
    /// because the IDs were already filtered.
    /// </summary>
    private static string DailySalesRowsByIdsSql()=>SalesLineSelect(
        "ISNULL(NULLIF(d.EMERTIMI,''), ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,''))",
        "ISNULL(d.EntryDate,d.DATA)")+DailySalesJoins()+
        "WHERE d.ID IN @ids ORDER BY d.EntryDate, d.NR_I_FATURES, d.ID OPTION (MAXDOP 1)";

    /// <summary>
    /// Counts with the same FROM and WHERE as the key query, so TotalCount equals the number of IDs
    /// reachable across all pages.
    /// </summary>
    private static string DailySalesCountSql(ReportFilter f)=>
        "SELECT COUNT(*) FROM DALJA_E_MALLIT d "+
        "INNER JOIN ARTIKUJT a ON a.IDN=d.IDN LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI "+
        SalesWhere(f)+DailySalesHyrjaFilter(f)+
        "OPTION (RECOMPILE, MAXDOP 1)";
    /// <summary>
    /// Sale lines with a negative quantity in the range, using the full sales filter.
    /// </summary>
    private static string StornoListSql(ReportFilter f)=>SalesLineSelect()+SalesJoins()+SalesWhere(f)+"AND ISNULL(d.SASIA,0)<0 ORDER BY d.NR_I_FATURES,d.ID OPTION (MAXDOP 1)";
    /// <summary>
    /// One row per date, invoice number and payment method, with the line count in Sasia and the
    /// gross total in VleraMeTvsh. ARTIKUJT is joined only when a group filter needs a.GrupiMallit.
    /// The INNER JOIN to MenyraPageses_tbl drops lines whose method has no matching row.
    /// </summary>
    private static string SalesByPaymentSql(ReportFilter f)=>"SELECT 0 AS Nr,d.DATA AS Data,NULL AS DataRegjistrimit,CONVERT(VARCHAR(20), d.NR_I_FATURES) AS Dokumenti, ISNULL(mp.Emri,'') AS Subjekti, ISNULL(d.MENYRA_E_PAGESES,0) AS Shifra, '' AS Barkodi, ISNULL(mp.Emri,'') AS Emertimi, '' AS Njesia, COUNT(*) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, 0 AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0) * ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, 'Po' AS Validimi, 'Menyra e pageses' AS Lloji FROM DALJA_E_MALLIT d "+(f.GroupId>0?"INNER JOIN ARTIKUJT a ON a.IDN=d.IDN ":"")+"INNER JOIN MenyraPageses_tbl mp ON mp.ID=d.MENYRA_E_PAGESES "+SalesByPaymentWhere(f)+"GROUP BY d.DATA, d.NR_I_FATURES, d.MENYRA_E_PAGESES, mp.Emri ORDER BY mp.Emri, d.DATA, d.NR_I_FATURES";
    /// <summary>
    /// WHERE for the payment summary; validation is tested with d.VALIDIMI=1, so NULL counts as not
    /// validated.
    /// </summary>
    private static string SalesByPaymentWhere(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE d.LlojiDokumentit IN (7,8) AND d.DATA>=@from AND d.DATA<@to AND d.VALIDIMI=1 ");
        // LogedBy is converted to text and trimmed before the comparison, so padded values still
        // match the id or the name.
        if(f.OnlyCurrentOperator)
            sb.Append("AND LTRIM(RTRIM(CONVERT(NVARCHAR(50), ISNULL(d.LogedBy,'')))) IN (@operatorId, @operatorName) ");
        if(f.Dyqani>0) sb.Append("AND d.Dyqani=@dyqani ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        return sb.ToString();
    }

    /// <summary>
    /// Sales book. SaleGroups groups validated sales by date, document type, customer and VAT rate;
    /// ExportGroups adds validated exports per invoice; the outer query folds both into one row per
    /// date, label and customer. Columns are reused per rate: Cmimi and CmimiPaRabat hold net and
    /// VAT at 8, ExtraRabati and Tvsh hold them at 18, VleraPaTvsh holds net at 0, and Rabati holds
    /// exports. One invoice with 118 gross at 18 and 108 at 8 gives 100/18, 100/8, TvshVlera 26,
    /// VleraMeTvsh 226 and Sasia 2. Type 8 gets an empty label; other types show one number or a
    /// range such as 12-15.
    /// </summary>
    private static string SalesJournalSql(ReportFilter f)=> new StringBuilder("")
        .Append("WITH SaleGroups AS (\n    SELECT d.DATA,\n           CASE WHEN d.LlojiDokumentit=8 THEN ''\n                WHEN MIN(d.NR_I_FATURES)=MAX(d.NR_I_FATURES)\n                THEN CONVERT(VARCHAR(20),MAX(d.NR_I_FATURES))\n                ELSE CONVERT(VARCHAR(20),MIN(d.NR_I_FATURES)) + '-' + CONVERT(VARCHAR(20),MAX(d.NR_I_FATURES)) END AS Dokumenti,\n           ISNULL(NULLIF(b.EMRI_I_KOMPANIS,''),'Person Fizik') AS Subjekti,\n           ISNULL(b.nr_i_biznesit,'') AS NRF,\n           ROUND(ISNULL(d.TVSH,0),2) AS TaxRate,\n           SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS GrossValue,\n           SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)*100/(100+ISNULL(d.TVSH,0))) AS NetValue,\n           SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0))\n             - SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)*100/(100+ISNULL(d.TVSH,0))) AS TaxValue,\n           CAST(0 AS DECIMAL(38,4)) AS ExportValue\n    FROM DALJA_E_MALLIT d\n    LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN\n    LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI\n")
        .Append(SalesBookWhere(f)).Append("\n    GROUP BY d.DATA,d.LlojiDokumentit,d.BLERESI,b.EMRI_I_KOMPANIS,b.nr_i_biznesit,d.TVSH\n),\nExportGroups AS (\n    SELECT e.DATA,\n           CONVERT(VARCHAR(20),e.NR_I_FATURES) AS Dokumenti,\n           ISNULL(NULLIF(b.EMRI_I_KOMPANIS,''),'Person Fizik') AS Subjekti,\n           ISNULL(b.nr_i_biznesit,'') AS NRF,\n           CAST(0 AS DECIMAL(5,2)) AS TaxRate,\n           CAST(0 AS DECIMAL(38,4)) AS GrossValue,\n           CAST(0 AS DECIMAL(38,4)) AS NetValue,\n           CAST(0 AS DECIMAL(38,4)) AS TaxValue,\n           SUM(ISNULL(e.SASIA,0)*ISNULL(e.[ÇMIMI],0)) AS ExportValue\n    FROM Eksporti e\n    LEFT JOIN ARTIKUJT a ON a.IDN=e.IDN\n    LEFT JOIN tbleBLERESIT b ON b.ID=e.BLERESI\n")
        .Append(ExportBookWhere(f)).Append("\n    GROUP BY e.DATA,e.NR_I_FATURES,e.BLERESI,b.EMRI_I_KOMPANIS,b.nr_i_biznesit\n),\nJournalRows AS (\n    SELECT * FROM SaleGroups\n    UNION ALL\n    SELECT * FROM ExportGroups\n)\nSELECT 0 AS Nr, DATA AS Data, NULL AS DataRegjistrimit, Dokumenti,\n       Subjekti, 0 AS Shifra, NRF AS Barkodi, '' AS Emertimi, '' AS Njesia,\n       COUNT(*) AS Sasia,\n       SUM(CASE WHEN TaxRate=8 THEN NetValue ELSE 0 END) AS Cmimi,\n       SUM(CASE WHEN TaxRate=8 THEN TaxValue ELSE 0 END) AS CmimiPaRabat,\n       SUM(ExportValue) AS Rabati,\n       SUM(CASE WHEN TaxRate=18 THEN NetValue ELSE 0 END) AS ExtraRabati,\n       SUM(CASE WHEN TaxRate=18 THEN TaxValue ELSE 0 END) AS Tvsh,\n       SUM(CASE WHEN TaxRate=0 THEN NetValue ELSE 0 END) AS VleraPaTvsh,\n       SUM(TaxValue) AS TvshVlera,\n       SUM(GrossValue+ExportValue) AS VleraMeTvsh,\n       '' AS Dyqani, 'Po' AS Validimi, 'Shitje' AS Lloji\nFROM JournalRows\nGROUP BY DATA,Dokumenti,Subjekti,NRF\nORDER BY DATA,Dokumenti\nOPTION (RECOMPILE, MAXDOP 1)")
        .ToString();

    /// <summary>
    /// Filters for the sales-book CTE; the generic, agent and style conditions rely on the a and b
    /// joins declared inside SaleGroups.
    /// </summary>
    private static string SalesBookWhere(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE d.LlojiDokumentit IN (7,8) AND d.DATA>=@from AND d.DATA<@to AND ISNULL(d.VALIDIMI,0)=1 ");
        if(f.Dyqani>0) sb.Append("AND d.Dyqani=@dyqani ");
        if(f.CustomerId>0) sb.Append("AND d.BLERESI=@customerId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.AgentId>0) sb.Append("AND (ISNULL(d.AgjentiID,0)=@agentId OR ISNULL(b.AgjentiID,0)=@agentId) ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        return sb.ToString();
    }
    /// <summary>
    /// Filters for exported lines; no document-type condition applies to Eksporti.
    /// </summary>
    private static string ExportBookWhere(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE e.DATA>=@from AND e.DATA<@to AND ISNULL(e.VALIDIMI,0)=1 ");
        if(f.Dyqani>0) sb.Append("AND e.Dyqani=@dyqani ");
        if(f.CustomerId>0) sb.Append("AND e.BLERESI=@customerId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        return sb.ToString();
    }

    /// <summary>
    /// Purchase book with one row per entry number, year, supplier and shop, where the Import flag
    /// splits the sums. Cmimi and CmimiPaRabat hold imported net cost and VAT, while Rabati and
    /// ExtraRabati hold the domestic ones. Cost excludes VAT, so 2 units at cost 100 with TVSH 18
    /// add 200 net and 36 VAT. Barkodi and Emertimi carry the largest invoice and NR_Dudit values
    /// of the entry, and Njesia the supplier's VAT number.
    /// </summary>
    private static string PurchaseJournalSql(ReportFilter f)=>"SELECT 0 AS Nr,MIN(h.DATA) AS Data,NULL AS DataRegjistrimit,CONVERT(VARCHAR(20), h.NR_I_HYRJES) AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, 0 AS Shifra, ISNULL(MAX(h.NR_I_FATURES),'') AS Barkodi, ISNULL(MAX(h.NR_Dudit),'') AS Emertimi, ISNULL(fr.NRTVSH,'') AS Njesia, COUNT(*) AS Sasia, SUM(CASE WHEN ISNULL(CAST(h.Import AS INT),0)=1 THEN ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0) ELSE 0 END) AS Cmimi, SUM(CASE WHEN ISNULL(CAST(h.Import AS INT),0)=1 THEN ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)*ISNULL(h.TVSH,0)/100 ELSE 0 END) AS CmimiPaRabat, SUM(CASE WHEN ISNULL(CAST(h.Import AS INT),0)=0 THEN ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0) ELSE 0 END) AS Rabati, SUM(CASE WHEN ISNULL(CAST(h.Import AS INT),0)=0 THEN ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)*ISNULL(h.TVSH,0)/100 ELSE 0 END) AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)) AS VleraPaTvsh, SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)*ISNULL(h.TVSH,0)/100) AS TvshVlera, SUM(ISNULL(h.SASIA,0)*(ISNULL(h.Kostoja,0)*(1+ISNULL(h.TVSH,0)/100))) AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, ISNULL(fr.NRF,'') AS Validimi, 'Blerje' AS Lloji FROM HYRJA_E_MALLIT h LEFT JOIN ARTIKUJT a ON a.IDN=h.IDN LEFT JOIN FURNITORET fr ON fr.ID=h.FURNITORI LEFT JOIN DYQANET_TBL dy ON dy.ID=h.Dyqani "+PurchaseBookWhere(f)+"GROUP BY h.NR_I_HYRJES, h.VITI, h.FURNITORI, fr.EMRI_I_KOMPANIS, fr.NRF, fr.NRTVSH, h.Dyqani, dy.DYQANI ORDER BY MIN(h.DATA), h.NR_I_HYRJES";
    /// <summary>
    /// Purchase-book filters: document type 1, with NULL counted as 1, and validated entries only.
    /// </summary>
    private static string PurchaseBookWhere(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE ISNULL(h.LlojiDokumentit,1)=1 AND h.DATA>=@from AND h.DATA<@to AND ISNULL(h.VALIDIMI,0)=1 ");
        if(f.Dyqani>0) sb.Append("AND h.Dyqani=@dyqani ");
        if(f.SupplierId>0) sb.Append("AND h.FURNITORI=@supplierId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.ProductTypeId>0) sb.Append("AND a.LlojiArtikullit=@productTypeId ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        return sb.ToString();
    }

    /// <summary>
    /// Expense or investment journal, selected by the Investim flag. Vlera is treated as including
    /// VAT, so Vlera 118 with TVSH 18 splits into 100 net and 18 VAT. Each expense is one row with
    /// Sasia 1, and PartnerId filters on s.FURNITORI.
    /// </summary>
    private static string ExpenseJournalSql(ReportFilter f,bool investments)
    {
        var sb=new StringBuilder($"WHERE s.DATA>=@from AND s.DATA<@to AND ISNULL(s.Investim,0)={(investments?1:0)} ");
        if(f.Dyqani>0) sb.Append("AND s.DYQANI=@dyqani ");
        if(f.PartnerId>0) sb.Append("AND s.FURNITORI=@partnerId ");
        if(f.ExpenseTypeId>0) sb.Append("AND s.LlojiID=@expenseTypeId ");
        return "SELECT 0 AS Nr,s.DATA AS Data,NULL AS DataRegjistrimit,CONVERT(VARCHAR(20), s.ID) AS Dokumenti, ISNULL(p.Emri,'') AS Subjekti, ISNULL(s.LlojiID,0) AS Shifra, " +
            "ISNULL(s.Pershkrimi,'') AS Barkodi, ISNULL(sl.Emri, ISNULL(s.Pershkrimi,'')) AS Emertimi, '' AS Njesia, 1 AS Sasia, ISNULL(s.Vlera,0) AS Cmimi, " +
            "0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, ISNULL(s.TVSH,0) AS Tvsh, CASE WHEN ISNULL(s.TVSH,0)=0 THEN ISNULL(s.Vlera,0) ELSE ISNULL(s.Vlera,0)*100/(100+ISNULL(s.TVSH,0)) END AS VleraPaTvsh, " +
            "ISNULL(s.Vlera,0)-CASE WHEN ISNULL(s.TVSH,0)=0 THEN ISNULL(s.Vlera,0) ELSE ISNULL(s.Vlera,0)*100/(100+ISNULL(s.TVSH,0)) END AS TvshVlera, ISNULL(s.Vlera,0) AS VleraMeTvsh, " +
            "ISNULL(dy.DYQANI,'') AS Dyqani, ISNULL(p.NRF,'') AS Validimi, "+(investments ? "'Investim'" : "'Shpenzim'")+" AS Lloji " +
            "FROM Shpenzimettbl s LEFT JOIN Shpenzimet_Llojet sl ON sl.ID=s.LlojiID LEFT JOIN Parneret_Tbl p ON p.ID=s.FURNITORI LEFT JOIN DYQANET_TBL dy ON dy.ID=s.DYQANI "+sb+"ORDER BY s.DATA, s.ID";
    }

    /// <summary>
    /// Transfers book over type 4 entries, with one row per document, shop pair and selling price,
    /// so a transfer with two different selling prices appears twice. Values use cost, and Subjekti
    /// and Barkodi show the destination and source shops.
    /// </summary>
    private static string TransfersBookSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE h.LlojiDokumentit=4 AND h.DATA>=@from AND h.DATA<@to ");
        // The shop filter applies to the receiving shop unless TransferFromBranch is set, in which
        // case it applies to the sending shop.
        if(f.Dyqani>0) sb.Append(f.TransferFromBranch ? "AND h.PrejDyqanit=@dyqani " : "AND h.Dyqani=@dyqani ");
        return "SELECT 0 AS Nr, h.DATA AS Data, NULL AS DataRegjistrimit, CONVERT(VARCHAR(20),h.NR_I_HYRJES)+'/'+CONVERT(VARCHAR(4),h.VITI) AS Dokumenti, ISNULL(destination.DYQANI,'') AS Subjekti, 0 AS Shifra, ISNULL(source.DYQANI,'') AS Barkodi, 'Transfer' AS Emertimi, '' AS Njesia, SUM(ISNULL(h.SASIA,0)) AS Sasia, ISNULL(h.[ÇMIMI_I_SHITJES],0) AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)) AS VleraMeTvsh, ISNULL(destination.DYQANI,'') AS Dyqani, '' AS Validimi, 'Transfer' AS Lloji FROM HYRJA_E_MALLIT h LEFT JOIN DYQANET_TBL destination ON destination.ID=h.Dyqani LEFT JOIN DYQANET_TBL source ON source.ID=h.PrejDyqanit "+sb+"GROUP BY h.DATA,h.NR_I_HYRJES,h.VITI,h.Dyqani,h.PrejDyqanit,destination.DYQANI,source.DYQANI,h.[ÇMIMI_I_SHITJES] ORDER BY h.DATA,h.NR_I_HYRJES OPTION (RECOMPILE, MAXDOP 1)";
    }

    /// <summary>
    /// Type 6 outputs per document, valued at BAZA. The comment text comes from
    /// DALJA_E_MALLIT_Komenti, matched on shop, number, year and type 6.
    /// </summary>
    private static string ExecutionsBookSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE d.LlojiDokumentit=6 AND d.DATA>=@from AND d.DATA<@to AND ISNULL(d.VALIDIMI,0)=1 ");
        if(f.Dyqani>0) sb.Append("AND d.Dyqani=@dyqani ");
        if(f.CustomerId>0) sb.Append("AND d.BLERESI=@customerId ");
        return "SELECT 0 AS Nr,d.DATA AS Data,NULL AS DataRegjistrimit, CONVERT(VARCHAR(20),d.NR_I_FATURES)+'/'+CONVERT(VARCHAR(4),d.VITI) AS Dokumenti, ISNULL(dy.DYQANI,'') AS Subjekti,0 AS Shifra,'' AS Barkodi,ISNULL(k.Komenti,'') AS Emertimi,'' AS Njesia, 0 AS Sasia,0 AS Cmimi,0 AS CmimiPaRabat,0 AS Rabati,0 AS ExtraRabati,0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh,0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraMeTvsh,ISNULL(dy.DYQANI,'') AS Dyqani, 'Po' AS Validimi,'Ekzekutim' AS Lloji "+
            "FROM DALJA_E_MALLIT d LEFT JOIN DYQANET_TBL dy ON dy.ID=d.Dyqani LEFT JOIN DALJA_E_MALLIT_Komenti k ON k.Dyqani=d.Dyqani AND k.NR_I_FATURES=d.NR_I_FATURES AND k.Viti=d.VITI AND k.LlojiDokumentit=6 "+sb+"GROUP BY d.DATA,d.Dyqani,d.NR_I_FATURES,d.VITI,dy.DYQANI,k.Komenti ORDER BY d.DATA,d.NR_I_FATURES OPTION (RECOMPILE, MAXDOP 1)";
    }

    /// <summary>
    /// Line listing of type 6 outputs, built by rewriting the SalesWhere text. The Replace depends
    /// on the exact fragment d.LlojiDokumentit IN (7,8), so changing that text or the default alias
    /// in SalesWhere would silently leave the sales types in place.
    /// </summary>
    private static string StockExecutionsSql(ReportFilter f)=>SalesLineSelect()+SalesJoins()+SalesWhere(f).Replace("d.LlojiDokumentit IN (7,8)","d.LlojiDokumentit=6")+"ORDER BY d.DATA, d.NR_I_FATURES, d.ID OPTION (MAXDOP 1)";

    /// <summary>
    /// Per-product order list. The sold CTE sums all output lines in the range, with no type or
    /// validation condition, and the stock CTE sums Stoku_tbl; both cover the chosen shop or all
    /// shops. Sasia holds stock, Cmimi the sold quantity, CmimiPaRabat cost and Rabati selling
    /// price. Active products without sales or stock still appear with zeros.
    /// </summary>
    private static string StockOrderListSql(ReportFilter f,bool soldOnly=false)
    {
        if(soldOnly) return SoldStockOrderListSql(f);
        // When no shop is chosen both fragments are empty, so sales and stock are summed over
        // every shop, and the shop column shows Të gjitha because @dyqani is 0.
        string D=f.Dyqani>0?"AND d.Dyqani=@dyqani ":"", S=f.Dyqani>0?"WHERE s.Dyqani=@dyqani ":"";
        var sb=new StringBuilder("WHERE ISNULL(a.STATUSI,1)=1 ");
        if(f.SupplierId>0) sb.Append("AND a.FURNIZUESI=@supplierId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.Shifra>0) sb.Append("AND a.IDN=@shifra ");
        return "WITH sold AS (SELECT d.IDN,SUM(ISNULL(d.SASIA,0)) AS Sasia FROM DALJA_E_MALLIT d WHERE d.DATA>=@from AND d.DATA<@to "+D+"GROUP BY d.IDN), stock AS (SELECT s.IDN,SUM(ISNULL(s.STOKU,0)) AS Stoku FROM Stoku_tbl s "+S+"GROUP BY s.IDN) SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, a.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bk.BARKODI,'')) AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia, ISNULL(st.Stoku,0) AS Sasia, ISNULL(sold.Sasia,0) AS Cmimi, ISNULL(a.BAZA,0) AS CmimiPaRabat, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Rabati, 0 AS ExtraRabati, ISNULL(a.TVSH,0) AS Tvsh, ISNULL(st.Stoku,0)*ISNULL(a.BAZA,0) AS VleraPaTvsh, 0 AS TvshVlera, ISNULL(st.Stoku,0)*ISNULL(a.[ÇMIMI_I_SHITJES],0) AS VleraMeTvsh, CASE WHEN @dyqani>0 THEN ISNULL(dy.DYQANI,'') ELSE 'Të gjitha' END AS Dyqani, '' AS Validimi, 'Porosi' AS Lloji FROM ARTIKUJT a LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI LEFT JOIN DYQANET_TBL dy ON dy.ID=@dyqani LEFT JOIN sold ON sold.IDN=a.IDN LEFT JOIN stock st ON st.IDN=a.IDN OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) bk "+sb+"ORDER BY a.PERSHKRIMI_I_ARTIKULLIT OPTION (MAXDOP 1)";
    }

    /// <summary>
    /// Variant that lists only product-and-shop pairs with output lines in the range; the INNER
    /// JOIN to Stoku_tbl on the same shop drops pairs without a stock row. The barcode is the
    /// product's largest BARKODI rather than its primary one.
    /// </summary>
    private static string SoldStockOrderListSql(ReportFilter f)
    {
        var where=new StringBuilder("WHERE d.DATA>=@from AND d.DATA<@to ");
        if(f.Dyqani>0) where.Append("AND d.Dyqani=@dyqani ");
        var stockWhere=new StringBuilder("WHERE ISNULL(a.STATUSI,1)=1 ");
        if(f.SupplierId>0) stockWhere.Append("AND a.FURNIZUESI=@supplierId ");
        if(f.GroupId>0) stockWhere.Append("AND a.GrupiMallit=@groupId ");
        if(f.Shifra>0) stockWhere.Append("AND a.IDN=@shifra ");
        return "WITH sold AS (SELECT d.IDN,d.Dyqani,SUM(ISNULL(d.SASIA,0)) AS SasiaShitur FROM DALJA_E_MALLIT d "+where+"GROUP BY d.IDN,d.Dyqani) "+
            "SELECT 0 AS Nr,NULL AS Data,NULL AS DataRegjistrimit,'' AS Dokumenti,ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, a.IDN AS Shifra,ISNULL(bk.BARKODI,'') AS Barkodi,ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia,ISNULL(st.STOKU,0) AS Sasia,ISNULL(sold.SasiaShitur,0) AS Cmimi,ISNULL(a.BAZA,0) AS CmimiPaRabat, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Rabati,0 AS ExtraRabati,ISNULL(a.TVSH,0) AS Tvsh,ISNULL(st.STOKU,0)*ISNULL(a.BAZA,0) AS VleraPaTvsh, 0 AS TvshVlera,ISNULL(st.STOKU,0)*ISNULL(a.[ÇMIMI_I_SHITJES],0) AS VleraMeTvsh,ISNULL(dy.DYQANI,'') AS Dyqani, '' AS Validimi,'Porosi' AS Lloji FROM sold INNER JOIN Stoku_tbl st ON st.IDN=sold.IDN AND st.DYQANI=sold.Dyqani INNER JOIN ARTIKUJT a ON a.IDN=sold.IDN LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI LEFT JOIN DYQANET_TBL dy ON dy.ID=sold.Dyqani LEFT JOIN (SELECT IDN,MAX(BARKODI) AS BARKODI FROM BARKODAT GROUP BY IDN) bk ON bk.IDN=a.IDN "+stockWhere+"ORDER BY a.PERSHKRIMI_I_ARTIKULLIT,sold.Dyqani OPTION (RECOMPILE, MAXDOP 1)";
    }

    /// <summary>
    /// One aggregate row with no GROUP BY. Sasia is the total quantity, VleraPaTvsh the cost
    /// (SASIA*BAZA), TvshVlera the profit as net price minus BAZA, and VleraMeTvsh the gross. 2
    /// units at 118 with TVSH 18 and BAZA 70 give cost 140, profit 60 and gross 236. With no
    /// matching lines the row still comes back, with NULL sums.
    /// </summary>
    private static string ProfitSummarySql(ReportFilter f)=>"SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, 'Fitimi' AS Dokumenti, 'Qarkullimi' AS Subjekti, 0 AS Shifra, '' AS Barkodi, 'Fitimi në qarkullim' AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, SUM(ISNULL(d.SASIA,0)*(CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0)*100/(100+ISNULL(d.TVSH,0)) END-ISNULL(d.BAZA,0))) AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Fitim' AS Lloji "+SalesJoins()+SalesWhere(f);

    /// <summary>
    /// Products ranked by quantity sold, showing the largest trimmed line barcode or else the main
    /// barcode.
    /// </summary>
    private static string TopListSql(ReportFilter f)
    {
        // tbleBLERESIT is joined only when the place or agent filter will reference alias b; the
        // customer filter itself uses d.BLERESI and needs no join.
        var usesCustomerJoin=f.PlaceId>0 || f.AgentId>0;
        return "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, '' AS Subjekti, d.IDN AS Shifra, ISNULL(MAX(NULLIF(LTRIM(RTRIM(d.Bar)),'')),ISNULL(a.BARKODI_KRYESOR,'')) AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Top Lista' AS Lloji FROM DALJA_E_MALLIT d INNER JOIN ARTIKUJT a ON a.IDN=d.IDN "+(usesCustomerJoin ?"LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI ":"")+SalesWhere(f)+
            "GROUP BY d.IDN, a.BARKODI_KRYESOR, a.PERSHKRIMI_I_ARTIKULLIT ORDER BY SUM(ISNULL(d.SASIA,0)) DESC OPTION (RECOMPILE, MAXDOP 1)";
    }

    /// <summary>
    /// One row per invoice number of validated type 7 and 8 lines. Subjekti shows the latest entry
    /// time as hh:mi:ss through CONVERT style 108, and rows are ordered by the latest EntryDate.
    /// </summary>
    private static string ReceiptSalesSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE d.LlojiDokumentit IN (7,8) AND d.DATA>=@from AND d.DATA<@to AND ISNULL(d.VALIDIMI,0)=1 ");
        if(f.Dyqani>0) sb.Append("AND d.Dyqani=@dyqani ");
        string selectFrom="SELECT 0 AS Nr, MAX(d.DATA) AS Data, NULL AS DataRegjistrimit, CONVERT(VARCHAR(20), d.NR_I_FATURES) AS Dokumenti, CONVERT(VARCHAR(8), MAX(ISNULL(d.EntryDate,d.DATA)), 108) AS Subjekti, 0 AS Shifra, '' AS Barkodi, 'Paragon' AS Emertimi, '' AS Njesia, 0 AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0) * CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0)*100/(100+ISNULL(d.TVSH,0)) END) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, 'Po' AS Validimi, 'Paragon' AS Lloji FROM DALJA_E_MALLIT d ";
        return selectFrom+sb+"GROUP BY d.NR_I_FATURES ORDER BY MAX(d.EntryDate), d.NR_I_FATURES OPTION (RECOMPILE, MAXDOP 1)";
    }

    /// <summary>
    /// Customer balances, computed as KREDI minus DEBI summed over all card rows with no date
    /// condition. Customers whose balance is exactly zero are left out by HAVING, and the INNER
    /// JOIN drops card rows without a customer.
    /// </summary>
    private static string CustomerObligationsSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE 1=1 "); if(f.CustomerId>0) sb.Append("AND k.IDBLERESI=@customerId "); if(f.Dyqani>0) sb.Append("AND k.DYQANI=@dyqani ");
        if(f.PlaceId>0) sb.Append("AND b.Vendi=@placeId ");
        if(f.AgentId>0) sb.Append("AND (ISNULL(k.AgjentiID,0)=@agentId OR ISNULL(b.AgjentiID,0)=@agentId) ");
        return "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(b.EMRI_I_KOMPANIS,'') AS Subjekti, k.IDBLERESI AS Shifra, '' AS Barkodi, 'Obligim blerësi' AS Emertimi, '' AS Njesia, 0 AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Obligim' AS Lloji FROM KARTELA_E_BLERESIT k INNER JOIN tbleBLERESIT b ON b.ID=k.IDBLERESI "+sb+"GROUP BY k.IDBLERESI, b.EMRI_I_KOMPANIS HAVING SUM(ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0))<>0 ORDER BY b.EMRI_I_KOMPANIS";
    }

    /// <summary>
    /// The same balance for suppliers: KREDI minus DEBI per supplier, nonzero totals only, with no
    /// date condition.
    /// </summary>
    private static string SupplierObligationsSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE 1=1 "); if(f.SupplierId>0) sb.Append("AND k.IDFURNITOR=@supplierId "); if(f.Dyqani>0) sb.Append("AND k.DYQANI=@dyqani ");
        return "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, k.IDFURNITOR AS Shifra, '' AS Barkodi, 'Obligim furnitori' AS Emertimi, '' AS Njesia, 0 AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Obligim' AS Lloji FROM KARTELA_E_FURNITORIT k INNER JOIN FURNITORET fr ON fr.ID=k.IDFURNITOR "+sb+"GROUP BY k.IDFURNITOR, fr.EMRI_I_KOMPANIS HAVING SUM(ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0))<>0 ORDER BY fr.EMRI_I_KOMPANIS";
    }

    /// <summary>
    /// Cash movements from four card tables, combined in Movements. Supplier DEBI counts as outflow
    /// and customer DEBI as inflow. Miscellaneous cards count DEBI in and KREDI out, and expense
    /// cards count Vlera out, with the payment method standing in as the cash account. The date,
    /// shop and account filters apply to the combined set through alias m.
    /// </summary>
    private static string CashSql(ReportFilter f, bool monthly)
    {
        var sb=new StringBuilder("WHERE m.DATA>=@from AND m.DATA<@to ");
        if(f.Dyqani>0) sb.Append("AND m.Dyqani=@dyqani ");
        if(f.CashAccountId>0) sb.Append("AND m.Cash=@cashAccountId ");
        // When monthly is set, rows are summed per Subjekti and shop name with no date grouping,
        // so a customer paying 50 twice gives Sasia 2, VleraPaTvsh 100 and VleraMeTvsh 100.
        if(monthly) return "WITH Movements AS ("+
            "SELECT k.DATA, k.DYQANI AS Dyqani, k.cash AS Cash, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, CAST(0 AS DECIMAL(18,4)) AS Hyrje, CAST(ISNULL(k.DEBI,0) AS DECIMAL(18,4)) AS Dalje FROM KARTELA_E_FURNITORIT k INNER JOIN FURNITORET fr ON fr.ID=k.IDFURNITOR WHERE ISNULL(k.DEBI,0)<>0 " +
            "UNION ALL SELECT k.DATA, k.DYQANI, k.Cash, ISNULL(b.EMRI_I_KOMPANIS,''), CAST(ISNULL(k.DEBI,0) AS DECIMAL(18,4)), CAST(0 AS DECIMAL(18,4)) FROM KARTELA_E_BLERESIT k INNER JOIN tbleBLERESIT b ON b.ID=k.IDBLERESI WHERE ISNULL(k.DEBI,0)<>0 " +
            "UNION ALL SELECT k.DATA, k.DYQANI, k.Cash, ISNULL(k.Pershkrimi,''), CAST(ISNULL(k.DEBI,0) AS DECIMAL(18,4)), CAST(ISNULL(k.KREDI,0) AS DECIMAL(18,4)) FROM Kartelat_TeNdryshme k " +
            "UNION ALL SELECT k.DATA, k.DYQANI, ISNULL(s.MENYRA_E_PAGESES,0), ISNULL(NULLIF(p.EMRI_I_KOMPANIS,''), ISNULL(NULLIF(s.Pershkrimi,''),'Shpenzim')), CAST(0 AS DECIMAL(18,4)), CAST(ISNULL(k.Vlera,0) AS DECIMAL(18,4)) FROM KARTELA_E_SHPENZIMEVE k LEFT JOIN Shpenzimettbl s ON s.ID=k.ShpenzimetID LEFT JOIN Parneret_Tbl p ON p.ID=s.FURNITORI" +
            ") SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, m.Subjekti, 0 AS Shifra, '' AS Barkodi, '' AS Emertimi, '' AS Njesia, COUNT(*) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(m.Hyrje) AS VleraPaTvsh, SUM(m.Dalje) AS TvshVlera, SUM(m.Hyrje-m.Dalje) AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, '' AS Validimi, 'Arka' AS Lloji FROM Movements m LEFT JOIN DYQANET_TBL dy ON dy.ID=m.Dyqani "+sb+"GROUP BY m.Subjekti, dy.DYQANI ORDER BY m.Subjekti OPTION (MAXDOP 1)";
        // Otherwise each movement is its own row with Sasia 1, ordered by date and subject; a
        // supplier payment of 30 shows VleraMeTvsh -30.
        return "WITH Movements AS ("+
            "SELECT k.DATA, k.DYQANI AS Dyqani, k.cash AS Cash, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, CAST(0 AS DECIMAL(18,4)) AS Hyrje, CAST(ISNULL(k.DEBI,0) AS DECIMAL(18,4)) AS Dalje FROM KARTELA_E_FURNITORIT k INNER JOIN FURNITORET fr ON fr.ID=k.IDFURNITOR WHERE ISNULL(k.DEBI,0)<>0 " +
            "UNION ALL SELECT k.DATA, k.DYQANI, k.Cash, ISNULL(b.EMRI_I_KOMPANIS,''), CAST(ISNULL(k.DEBI,0) AS DECIMAL(18,4)), CAST(0 AS DECIMAL(18,4)) FROM KARTELA_E_BLERESIT k INNER JOIN tbleBLERESIT b ON b.ID=k.IDBLERESI WHERE ISNULL(k.DEBI,0)<>0 " +
            "UNION ALL SELECT k.DATA, k.DYQANI, k.Cash, ISNULL(k.Pershkrimi,''), CAST(ISNULL(k.DEBI,0) AS DECIMAL(18,4)), CAST(ISNULL(k.KREDI,0) AS DECIMAL(18,4)) FROM Kartelat_TeNdryshme k " +
            "UNION ALL SELECT k.DATA, k.DYQANI, ISNULL(s.MENYRA_E_PAGESES,0), ISNULL(NULLIF(p.EMRI_I_KOMPANIS,''), ISNULL(NULLIF(s.Pershkrimi,''),'Shpenzim')), CAST(0 AS DECIMAL(18,4)), CAST(ISNULL(k.Vlera,0) AS DECIMAL(18,4)) FROM KARTELA_E_SHPENZIMEVE k LEFT JOIN Shpenzimettbl s ON s.ID=k.ShpenzimetID LEFT JOIN Parneret_Tbl p ON p.ID=s.FURNITORI" +
            ") SELECT 0 AS Nr, m.DATA AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, m.Subjekti, 0 AS Shifra, '' AS Barkodi, '' AS Emertimi, '' AS Njesia, 1 AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, m.Hyrje AS VleraPaTvsh, m.Dalje AS TvshVlera, m.Hyrje-m.Dalje AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, '' AS Validimi, 'Arka' AS Lloji FROM Movements m LEFT JOIN DYQANET_TBL dy ON dy.ID=m.Dyqani "+sb+"ORDER BY m.DATA, m.Subjekti OPTION (MAXDOP 1)";
    }

    /// <summary>
    /// Lists products with live stock from StockApply; dated kinds go to DatedStockListSql and
    /// Negative to NegativeStockSql. TvshVlera is the VAT inside the selling value, so stock 10 at
    /// 118 with TVSH 18 gives VleraMeTvsh 1180 and TvshVlera 180. Rabati carries the minimum stock.
    /// </summary>
    private static string StockListSql(ReportFilter f,StockMode mode,bool asOfDate=false,bool saleValue=false)
    {
        if(asOfDate) return DatedStockListSql(f,saleValue);
        if(mode==StockMode.Negative) return NegativeStockSql(f);
        return "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, a.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bk.BARKODI,'')) AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, ISNULL(n.Njesia,'') AS Njesia, ISNULL(st.Stoku,0) AS Sasia, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Cmimi, ISNULL(a.BAZA,0) AS CmimiPaRabat, ISNULL(a.STOKU_MINIMAL,0) AS Rabati, 0 AS ExtraRabati, ISNULL(a.TVSH,0) AS Tvsh, ISNULL(st.Stoku,0) * ISNULL(a.BAZA,0) AS VleraPaTvsh, ISNULL(st.Stoku,0) * (ISNULL(a.[ÇMIMI_I_SHITJES],0) - CASE WHEN ISNULL(a.TVSH,0)=0 THEN ISNULL(a.[ÇMIMI_I_SHITJES],0) ELSE ISNULL(a.[ÇMIMI_I_SHITJES],0) * 100 / (100 + ISNULL(a.TVSH,0)) END) AS TvshVlera, ISNULL(st.Stoku,0) * ISNULL(a.[ÇMIMI_I_SHITJES],0) AS VleraMeTvsh, CASE WHEN @dyqani>0 THEN ISNULL(dy.DYQANI,'') ELSE 'Të gjitha' END AS Dyqani, CASE WHEN ISNULL(a.STATUSI,1)=1 THEN 'Aktiv' ELSE 'Jo aktiv' END AS Validimi, ISNULL(g.Grupi,'') AS Lloji FROM ARTIKUJT a LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI LEFT JOIN NjesitMatese n ON n.ID=a.NJESIA LEFT JOIN GrupetEMallrave g ON g.ID=a.GrupiMallit LEFT JOIN DYQANET_TBL dy ON dy.ID=@dyqani "+StockApply(f,asOfDate)+"OUTER APPLY (SELECT TOP 1 LTRIM(RTRIM(BARKODI)) AS BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) bk "+StockWhere(f,mode)+(asOfDate?"AND ISNULL(a.LlojiArtikullit,0) IN (1,2,3) ":"")+"ORDER BY a.PERSHKRIMI_I_ARTIKULLIT";
    }
    /// <summary>
    /// Negative stock read straight from Stoku_tbl for one shop, either the chosen one or Dyqani 1,
    /// instead of through StockApply, so each row is one stock record with stoku below zero.
    /// </summary>
    private static string NegativeStockSql(ReportFilter f)
    {
        string D=f.Dyqani>0?"@dyqani":"1";
        var sb=new StringBuilder("WHERE st.Dyqani="+D+" AND st.stoku<0 AND ISNULL(a.STATUSI,1)=1 ");
        if(f.SupplierId>0) sb.Append("AND a.FURNIZUESI=@supplierId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.ProductTypeId>0) sb.Append("AND a.LlojiArtikullit=@productTypeId ");
        if(f.ProductId>0) sb.Append("AND a.IDN=@productId ");
        if(f.Shifra>0) sb.Append("AND a.IDN=@shifra ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        return "SELECT 0 AS Nr,NULL AS Data,NULL AS DataRegjistrimit,'' AS Dokumenti,ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti,a.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''),ISNULL(bk.BARKODI,'')) AS Barkodi,ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi,ISNULL(n.Njesia,'') AS Njesia,"+
            "st.stoku AS Sasia,ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Cmimi,ISNULL(a.BAZA,0) AS CmimiPaRabat,ISNULL(a.STOKU_MINIMAL,0) AS Rabati,0 AS ExtraRabati,ISNULL(a.TVSH,0) AS Tvsh,"+
            "st.stoku*ISNULL(a.BAZA,0) AS VleraPaTvsh,st.stoku*(ISNULL(a.[ÇMIMI_I_SHITJES],0)-CASE WHEN ISNULL(a.TVSH,0)=0 THEN ISNULL(a.[ÇMIMI_I_SHITJES],0) ELSE ISNULL(a.[ÇMIMI_I_SHITJES],0)*100/(100+ISNULL(a.TVSH,0)) END) AS TvshVlera,"+
            "st.stoku*ISNULL(a.[ÇMIMI_I_SHITJES],0) AS VleraMeTvsh,CASE WHEN @dyqani>0 THEN ISNULL(dy.DYQANI,'') ELSE 'Të gjitha' END AS Dyqani,'Aktiv' AS Validimi,ISNULL(g.Grupi,'') AS Lloji "+
            "FROM Stoku_tbl st INNER JOIN ARTIKUJT a ON a.IDN=st.IDN LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI LEFT JOIN NjesitMatese n ON n.ID=a.NJESIA LEFT JOIN GrupetEMallrave g ON g.ID=a.GrupiMallit LEFT JOIN DYQANET_TBL dy ON dy.ID=st.Dyqani "+
            "OUTER APPLY (SELECT TOP 1 LTRIM(RTRIM(BARKODI)) AS BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC,ID) bk "+sb+"ORDER BY a.PERSHKRIMI_I_ARTIKULLIT OPTION (MAXDOP 1)";
    }
    private static string DatedStockListSql(ReportFilter f,bool saleValue)
    {
        // With a shop, inflow counts entries of types 1 to 5 into that shop and subtracts type 4
        // entries sent from it. Without a shop, type 4 is left out entirely, so transfers do not
        // add to the total.
        string hyrja=f.Dyqani>0?"SUM(CASE WHEN h.Dyqani=@dyqani AND ISNULL(h.LlojiDokumentit,1) IN (1,2,3,4,5) THEN ISNULL(h.SASIA,0) ELSE 0 END) - SUM(CASE WHEN h.PrejDyqanit=@dyqani AND ISNULL(h.LlojiDokumentit,1)=4 THEN ISNULL(h.SASIA,0) ELSE 0 END)":"SUM(CASE WHEN ISNULL(h.LlojiDokumentit,1) IN (1,2,3,5) THEN ISNULL(h.SASIA,0) ELSE 0 END)";
        string D=f.Dyqani>0?"AND d.Dyqani=@dyqani ":"", DI=f.Dyqani>0?"AND di.Dyqani=@dyqani ":"";
        // With a shop, exports are replaced by an empty set of the same shape so the later LEFT
        // JOIN still works; exports are only subtracted for the all-shops total.
        string E=f.Dyqani>0?"Eksport AS (SELECT CAST(NULL AS INT) AS IDN, CAST(0 AS DECIMAL(18,3)) AS Sasia WHERE 1=0), ":"Eksport AS (SELECT e.IDN, SUM(ISNULL(e.SASIA,0)) AS Sasia FROM Eksporti e WHERE e.DATA<=@stockDate AND ISNULL(e.VALIDIMI,0)=1 GROUP BY e.IDN), ";
        string P=f.Dyqani>0?"AND p.DYQANI=@dyqani ":"";
        string balance="ISNULL(h.Hyrje,0)-ISNULL(d.Dalje,0)-ISNULL(di.Dalje,0)-ISNULL(e.Sasia,0)-ISNULL(p.Sasia,0)";
        string value=saleValue?"ISNULL(a.[ÇMIMI_I_SHITJES],0)":"ISNULL(a.BAZA,0)";
        var sb=new StringBuilder("WHERE ISNULL(a.LlojiArtikullit,0) IN (1,2,3) ");
        if(f.SupplierId>0) sb.Append("AND a.FURNIZUESI=@supplierId ");
        if(f.GroupId>0) sb.Append("AND a.GrupiMallit=@groupId ");
        if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId ");
        if(f.ProductId>0) sb.Append("AND a.IDN=@productId ");
        if(f.Shifra>0) sb.Append("AND a.IDN=@shifra ");
        if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        // Because balance is one string reused in this WHERE, in Sasia and in both value columns,
        // editing it changes all four consistently.
        sb.Append($"AND ({balance})<>0 ");
        return "WITH Hyrje AS (SELECT h.IDN, "+hyrja+" AS Hyrje FROM HYRJA_E_MALLIT h WHERE h.DATA<=@stockDate AND ISNULL(h.VALIDIMI,0)=1 GROUP BY h.IDN), Dalje AS (SELECT d.IDN, SUM(ISNULL(d.SASIA,0)) AS Dalje FROM DALJA_E_MALLIT d WHERE d.DATA<=@stockDate AND ISNULL(d.VALIDIMI,0)=1 "+D+"GROUP BY d.IDN), DaljeBrendshme AS (SELECT di.IDN, SUM(ISNULL(di.SASIA,0)) AS Dalje FROM DaljeInterne di WHERE di.DATA<=@stockDate AND ISNULL(di.VALIDIMI,0)=1 "+DI+"GROUP BY di.IDN), "+E+"LendaPare AS (SELECT pl.IDN, SUM(CASE WHEN ISNULL(pl.SasiaAktuale,0)>0 THEN ISNULL(pl.SasiaAktuale,0) ELSE ISNULL(pl.SasiaPlani,0) END) AS Sasia FROM ProdhimiLendaPar_tbl pl INNER JOIN Prodhimi_tbl p ON p.ID=pl.ProdhimiID WHERE p.DATA<=@stockDate "+P+"GROUP BY pl.IDN) SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, a.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''),ISNULL(bk.BARKODI,'')) AS Barkodi, LEFT(ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,''),80) AS Emertimi, '' AS Njesia, "+balance+" AS Sasia, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Cmimi, ISNULL(a.BAZA,0) AS CmimiPaRabat, ISNULL(h.Hyrje,0) AS Rabati, ISNULL(d.Dalje,0)+ISNULL(di.Dalje,0)+ISNULL(e.Sasia,0)+ISNULL(p.Sasia,0) AS ExtraRabati, ISNULL(a.TVSH,0) AS Tvsh, ("+balance+")*ISNULL(a.BAZA,0) AS VleraPaTvsh, 0 AS TvshVlera, ("+balance+")*"+value+" AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, '' AS Validimi, ISNULL(g.Grupi,'') AS Lloji FROM ARTIKUJT a LEFT JOIN Hyrje h ON h.IDN=a.IDN LEFT JOIN Dalje d ON d.IDN=a.IDN LEFT JOIN DaljeBrendshme di ON di.IDN=a.IDN LEFT JOIN Eksport e ON e.IDN=a.IDN LEFT JOIN LendaPare p ON p.IDN=a.IDN LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI LEFT JOIN GrupetEMallrave g ON g.ID=a.GrupiMallit LEFT JOIN DYQANET_TBL dy ON dy.ID=@dyqani OUTER APPLY (SELECT TOP 1 LTRIM(RTRIM(BARKODI)) AS BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) bk " + sb + "ORDER BY a.PERSHKRIMI_I_ARTIKULLIT OPTION (MAXDOP 1)";
    }

    /// <summary>
    /// Stock summed from Stoku_tbl over all shops, or over one shop, per group name or per generic
    /// name. Products without a group or generic are dropped by the INNER JOIN, and only the
    /// generic view hides zero totals.
    /// </summary>
    private static string StockGroupSql(ReportFilter f,bool byGeneric)
    {
        string key=byGeneric?"eg.Emri":"g.Grupi"; var sb=new StringBuilder("WHERE 1=1 ");
        string join=byGeneric?"INNER JOIN EmratGjenerik eg ON eg.ID=a.EmriGj ":"INNER JOIN GrupetEMallrave g ON g.ID=a.GrupiMallit ";
        if(f.Dyqani>0) sb.Append("AND s.Dyqani=@dyqani "); if(f.GenericId>0) sb.Append("AND a.EmriGj=@genericId "); if(!string.IsNullOrWhiteSpace(f.StyleNo)) sb.Append("AND a.StyleNo=@styleNo ");
        return "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, '' AS Subjekti, 0 AS Shifra, '' AS Barkodi, "+key+" AS Emertimi, '' AS Njesia, SUM(ISNULL(s.Stoku,0)) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, 0 AS VleraPaTvsh, 0 AS TvshVlera, 0 AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, "+(byGeneric?"'Klasifikatori'":"'Grupi'")+" AS Lloji FROM Stoku_tbl s INNER JOIN ARTIKUJT a ON a.IDN=s.IDN "+join+sb+"GROUP BY "+key+(byGeneric?" HAVING SUM(ISNULL(s.Stoku,0))<>0 ":" ")+"ORDER BY "+key+" OPTION (MAXDOP 1)";
    }

    private static string ExpiryDatesSql(ReportFilter f)
    {
        string D=f.Dyqani>0?"@dyqani":"1";
        string product=f.Shifra>0?"AND m.IDN=@shifra ":"";
        // LaterQuantity is computed in Movements over every entry before the expiry filter, so
        // newer batches that expire after @stockDate still reduce the stock left for older ones.
        return "WITH Movements AS (SELECT h.ID,h.IDN,h.AfatiSkadences, ISNULL(SUM(ISNULL(h.SASIA,0)) OVER (PARTITION BY h.IDN ORDER BY h.ID DESC ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING),0) AS LaterQuantity FROM HYRJA_E_MALLIT h), "+
            "Numbered AS (SELECT ROW_NUMBER() OVER (PARTITION BY m.IDN ORDER BY m.ID) AS BatchNr,m.ID,m.IDN,m.AfatiSkadences,st.Dyqani, ISNULL(st.STOKU,0)-m.LaterQuantity AS Remaining,ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi,ISNULL(g.Grupi,'') AS Grupi, ISNULL(a.BAZA,0) AS Baza,ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Cmimi,ISNULL(a.TVSH,0) AS Tvsh "+
            "FROM Movements m INNER JOIN ARTIKUJT a ON a.IDN=m.IDN LEFT JOIN GrupetEMallrave g ON g.ID=a.GrupiMallit INNER JOIN Stoku_tbl st ON st.IDN=m.IDN AND st.Dyqani="+D+" WHERE m.AfatiSkadences<=@stockDate "+product+
            "), Positive AS (SELECT * FROM Numbered WHERE Remaining>0) SELECT 0 AS Nr,p.AfatiSkadences AS Data,NULL AS DataRegjistrimit,'' AS Dokumenti,'' AS Subjekti,p.IDN AS Shifra, '' AS Barkodi,p.Emertimi,'' AS Njesia,p.Remaining-ISNULL(previous.Remaining,0) AS Sasia,p.Cmimi AS Cmimi,p.Baza AS CmimiPaRabat, 0 AS Rabati,0 AS ExtraRabati,p.Tvsh AS Tvsh,(p.Remaining-ISNULL(previous.Remaining,0))*p.Baza AS VleraPaTvsh,0 AS TvshVlera, (p.Remaining-ISNULL(previous.Remaining,0))*p.Cmimi AS VleraMeTvsh,ISNULL(dy.DYQANI,'') AS Dyqani,'' AS Validimi,p.Grupi AS Lloji FROM Positive p LEFT JOIN Positive previous ON previous.IDN=p.IDN AND previous.BatchNr=p.BatchNr-1 LEFT JOIN DYQANET_TBL dy ON dy.ID=p.Dyqani ORDER BY p.AfatiSkadences,p.Emertimi OPTION (MAXDOP 1)";
    }
    /// <summary>
    /// Production orders. Closed ones (status 1) in the date range are summed per product, and open
    /// ones (status 0) are listed per order and product regardless of date. Quantity is
    /// SasiaProdhuar, or SasiaPlani when that is NULL. Rows also split by unit cost KostoPrNjesi.
    /// </summary>
    private static string ProductionSql(ReportFilter f,bool closed)
    {
        string w=closed?"WHERE ISNULL(p.Statusi,0)=1 AND p.DATA>=@from AND p.DATA<@to ":"WHERE ISNULL(p.Statusi,0)=0 ";
        string doc=closed?"''":"CONVERT(VARCHAR(20),p.NR_POROSISE)+'/'+CONVERT(VARCHAR(4),p.VITI)";
        return "SELECT 0 AS Nr,NULL AS Data,NULL AS DataRegjistrimit,"+doc+" AS Dokumenti,'' AS Subjekti,p.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''),ISNULL(MAX(bk.BARKODI),'')) AS Barkodi,"+
            "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, ISNULL(n.Njesia,'') AS Njesia,SUM(ISNULL(p.SasiaProdhuar,p.SasiaPlani)) AS Sasia,ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Cmimi, "+
            "ISNULL(p.KostoPrNjesi,0) AS CmimiPaRabat,0 AS Rabati,0 AS ExtraRabati,ISNULL(a.TVSH,0) AS Tvsh, "+
            "SUM(ISNULL(p.SasiaProdhuar,p.SasiaPlani))*ISNULL(p.KostoPrNjesi,0) AS VleraPaTvsh,0 AS TvshVlera, "+
            "SUM(ISNULL(p.SasiaProdhuar,p.SasiaPlani))*ISNULL(a.[ÇMIMI_I_SHITJES],0) AS VleraMeTvsh,'' AS Dyqani, "+
            (closed?"'Mbyllur'":"'Në proces'")+" AS Validimi,'Prodhim' AS Lloji FROM Prodhimi_tbl p INNER JOIN ARTIKUJT a ON a.IDN=p.IDN LEFT JOIN NjesitMatese n ON n.ID=a.NJESIA OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=p.IDN ORDER BY ISNULL(Primar,0) DESC,ID) bk "+w+
            "GROUP BY "+(closed?"":"p.NR_POROSISE,p.VITI,")+"p.IDN,a.BARKODI_KRYESOR,a.PERSHKRIMI_I_ARTIKULLIT,n.Njesia,p.KostoPrNjesi,a.[ÇMIMI_I_SHITJES],a.TVSH ORDER BY "+(closed?"a.PERSHKRIMI_I_ARTIKULLIT":"p.NR_POROSISE,a.PERSHKRIMI_I_ARTIKULLIT")+" OPTION (MAXDOP 1)";
    }
    /// <summary>
    /// Raw materials (product type 1) with an all-time balance: validated entries of types 1 to 3
    /// minus all production usage and all output lines, with no date or shop condition. Entries 100
    /// with usage 40 and outputs 10 give 50, valued at BAZA. Rabati shows the inflow and
    /// ExtraRabati the outflow.
    /// </summary>
    private static string RawMaterialsSql(ReportFilter f)
    {
        string sup=f.SupplierId>0?"AND a.FURNIZUESI=@supplierId ":"";
        return "WITH Hyrje AS (SELECT h.IDN,SUM(ISNULL(h.SASIA,0)) AS Sasia FROM HYRJA_E_MALLIT h WHERE ISNULL(h.VALIDIMI,0)=1 AND ISNULL(h.LlojiDokumentit,1) IN (1,2,3) GROUP BY h.IDN), "+
            "Perdorim AS (SELECT pl.IDN,SUM(CASE WHEN ISNULL(pl.SasiaAktuale,0)>0 THEN ISNULL(pl.SasiaAktuale,0) ELSE ISNULL(pl.SasiaPlani,0) END) AS Sasia FROM ProdhimiLendaPar_tbl pl GROUP BY pl.IDN), "+
            "Shitje AS (SELECT d.IDN,SUM(ISNULL(d.SASIA,0)) AS Sasia FROM DALJA_E_MALLIT d GROUP BY d.IDN) "+
            "SELECT 0 AS Nr,NULL AS Data,NULL AS DataRegjistrimit,'' AS Dokumenti,ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti,a.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''),ISNULL(bk.BARKODI,'')) AS Barkodi,ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi,'' AS Njesia, "+
            "ISNULL(h.Sasia,0)-ISNULL(p.Sasia,0)-ISNULL(s.Sasia,0) AS Sasia,ISNULL(a.BAZA,0) AS Cmimi,ISNULL(a.BAZA,0) AS CmimiPaRabat, ISNULL(h.Sasia,0) AS Rabati,ISNULL(p.Sasia,0)+ISNULL(s.Sasia,0) AS ExtraRabati,ISNULL(a.TVSH,0) AS Tvsh, "+
            "(ISNULL(h.Sasia,0)-ISNULL(p.Sasia,0)-ISNULL(s.Sasia,0))*ISNULL(a.BAZA,0) AS VleraPaTvsh,0 AS TvshVlera, (ISNULL(h.Sasia,0)-ISNULL(p.Sasia,0)-ISNULL(s.Sasia,0))*ISNULL(a.BAZA,0) AS VleraMeTvsh,'' AS Dyqani,'' AS Validimi,'Lëndë e parë' AS Lloji FROM ARTIKUJT a LEFT JOIN Hyrje h ON h.IDN=a.IDN LEFT JOIN Perdorim p ON p.IDN=a.IDN LEFT JOIN Shitje s ON s.IDN=a.IDN LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC,ID) bk "+
            "WHERE ISNULL(a.LlojiArtikullit,0)=1 "+sup+"ORDER BY a.PERSHKRIMI_I_ARTIKULLIT OPTION (MAXDOP 1)";
    }
    /// <summary>
    /// Three shapes over the full sales filter, with cost at BAZA in VleraPaTvsh. Detail lists
    /// every line with the customer's place in Lloji. Places sums per place and product. The
    /// default Invoices mode sums per invoice and product, with the customer's business number in
    /// Barkodi.
    /// </summary>
    private static string SalesByProductSql(ReportFilter f,ProductSalesMode mode)
    {
        if(mode==ProductSalesMode.Detail) return "SELECT 0 AS Nr,d.DATA AS Data,NULL AS DataRegjistrimit,'' AS Dokumenti,ISNULL(b.EMRI_I_KOMPANIS,'') AS Subjekti, d.IDN AS Shifra,ISNULL(NULLIF(d.Bar,''),ISNULL(bk.BARKODI,'')) AS Barkodi,ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia,ISNULL(d.SASIA,0) AS Sasia,ISNULL(d.[ÇMIMI],0) AS Cmimi,ISNULL(d.BAZA,0) AS CmimiPaRabat, 0 AS Rabati,0 AS ExtraRabati,ISNULL(d.TVSH,0) AS Tvsh,ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0) AS VleraPaTvsh, 0 AS TvshVlera,ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0) AS VleraMeTvsh,ISNULL(dy.DYQANI,'') AS Dyqani,'' AS Validimi, ISNULL(v.Emri,'') AS Lloji "+SalesJoins()+"LEFT JOIN VENDI v ON v.ID=b.Vendi "+SalesWhere(f)+"ORDER BY d.DATA,d.ID OPTION (MAXDOP 1)";
        if(mode==ProductSalesMode.Places) return "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(v.Emri,'') AS Subjekti, d.IDN AS Shifra, '' AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Vendi' AS Lloji "+SalesJoins()+"LEFT JOIN VENDI v ON v.ID=b.Vendi "+SalesWhere(f)+"GROUP BY v.Emri, d.IDN, a.PERSHKRIMI_I_ARTIKULLIT ORDER BY v.Emri OPTION (MAXDOP 1)";
        return "SELECT 0 AS Nr, d.DATA AS Data, NULL AS DataRegjistrimit, CONVERT(VARCHAR(20), d.NR_I_FATURES) + '/' + CONVERT(VARCHAR(4), d.VITI) AS Dokumenti, ISNULL(b.EMRI_I_KOMPANIS,'') AS Subjekti, d.IDN AS Shifra, ISNULL(b.nr_i_biznesit,'') AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, 'Po' AS Validimi, 'Artikull' AS Lloji "+SalesJoins()+SalesWhere(f)+"GROUP BY d.DATA, d.NR_I_FATURES, d.VITI, b.EMRI_I_KOMPANIS, b.nr_i_biznesit, d.IDN, a.PERSHKRIMI_I_ARTIKULLIT ORDER BY d.DATA, d.NR_I_FATURES OPTION (MAXDOP 1)";
    }

    /// <summary>
    /// Sales per product supplier, valued at BAZA in both value columns. Only the date range and
    /// the supplier filter apply, so every output document type and unvalidated lines are counted.
    /// </summary>
    private static string SalesBySupplierSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE d.DATA>=@from AND d.DATA<@to ");
        if(f.SupplierId>0) sb.Append("AND a.FURNIZUESI=@supplierId ");
        return "SELECT 0 AS Nr,NULL AS Data,NULL AS DataRegjistrimit,'' AS Dokumenti,ISNULL(fr.XHEROLLOGARIA,'') AS Subjekti, ISNULL(a.FURNIZUESI,0) AS Shifra,'' AS Barkodi,ISNULL(fr.EMRI_I_KOMPANIS,'') AS Emertimi,'' AS Njesia,SUM(ISNULL(d.SASIA,0)) AS Sasia, 0 AS Cmimi,0 AS CmimiPaRabat,0 AS Rabati,0 AS ExtraRabati,0 AS Tvsh,SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera,SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraMeTvsh,'' AS Dyqani,'' AS Validimi,'Furnitor' AS Lloji FROM DALJA_E_MALLIT d INNER JOIN ARTIKUJT a ON a.IDN=d.IDN LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI "+sb+"GROUP BY a.FURNIZUESI,fr.EMRI_I_KOMPANIS,fr.XHEROLLOGARIA ORDER BY fr.XHEROLLOGARIA OPTION (MAXDOP 1)";
    }

    /// <summary>
    /// Sales per producer, with cost in VleraPaTvsh and gross in VleraMeTvsh; lines whose product
    /// has no producer are grouped under ProdhuesID 0.
    /// </summary>
    private static string SalesByProducerSql(ReportFilter f)=>"SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, '' AS Subjekti, ISNULL(a.ProdhuesID,0) AS Shifra, '' AS Barkodi, ISNULL(p.Emri,'') AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Prodhues' AS Lloji "+SalesJoins()+"LEFT JOIN Prodhuesit_tbl p ON p.ID=a.ProdhuesID "+SalesWhere(f)+"GROUP BY a.ProdhuesID, p.Emri ORDER BY p.Emri OPTION (MAXDOP 1)";

    /// <summary>
    /// One row per invoice and customer, with Sasia as the number of lines.
    /// </summary>
    private static string SalesByCustomerSql(ReportFilter f)=>"SELECT 0 AS Nr, d.DATA AS Data, NULL AS DataRegjistrimit, CONVERT(VARCHAR(20), d.NR_I_FATURES) + '/' + CONVERT(VARCHAR(4), d.VITI) AS Dokumenti, ISNULL(b.EMRI_I_KOMPANIS,'') AS Subjekti, ISNULL(d.BLERESI,0) AS Shifra, '' AS Barkodi, 'Shitje sipas blerësit' AS Emertimi, '' AS Njesia, COUNT(*) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, 'Po' AS Validimi, 'Blerës' AS Lloji "+SalesJoins()+SalesWhere(f)+"GROUP BY d.DATA, d.NR_I_FATURES, d.VITI, d.BLERESI, b.EMRI_I_KOMPANIS ORDER BY d.DATA, d.NR_I_FATURES OPTION (MAXDOP 1)";

    /// <summary>
    /// Profit per product, using the same net-minus-BAZA formula as ProfitSummarySql, ordered by
    /// that profit with the largest first.
    /// </summary>
    private static string ProductProfitSql(ReportFilter f)=>"SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, d.IDN AS Shifra, ISNULL(MAX(NULLIF(d.Bar,'')), ISNULL(MAX(bk.BARKODI),'')) AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, SUM(ISNULL(d.SASIA,0)*(CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0)*100/(100+ISNULL(d.TVSH,0)) END-ISNULL(d.BAZA,0))) AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Fitim artikull' AS Lloji "+SalesJoins()+"LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI "+SalesWhere(f)+"GROUP BY d.IDN, a.PERSHKRIMI_I_ARTIKULLIT, fr.EMRI_I_KOMPANIS ORDER BY TvshVlera DESC OPTION (MAXDOP 1)";
    /// <summary>
    /// Deletion log entries in the DataFshirjes range; Data is its date part and DataRegjistrimit
    /// the full timestamp. With the operator filter, OperatoriID is compared with the id parameter
    /// only, and the operator name is not used.
    /// </summary>
    private static string DeletedItemsSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE f.DataFshirjes>=@from AND f.DataFshirjes<@to "); if(f.Dyqani>0) sb.Append("AND f.DYQANI=@dyqani "); if(f.OnlyCurrentOperator) sb.Append("AND f.OperatoriID=@operatorId ");
        return "SELECT 0 AS Nr, CAST(f.DataFshirjes AS DATE) AS Data, f.DataFshirjes AS DataRegjistrimit, CONVERT(VARCHAR(20), f.NR_FATURES) AS Dokumenti, ISNULL(f.FshiruarNga,'') AS Subjekti, ISNULL(f.IDN,0) AS Shifra, '' AS Barkodi, ISNULL(NULLIF(a.PERSHKRIMI_I_ARTIKULLIT,''),ISNULL(f.Arsyeja,'')) AS Emertimi, '' AS Njesia, ISNULL(f.Sasia,0) AS Sasia, ISNULL(f.Qmimi,0) AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, 0 AS VleraPaTvsh, 0 AS TvshVlera, ISNULL(f.Sasia,0)*ISNULL(f.Qmimi,0) AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, '' AS Validimi, 'Fshirje' AS Lloji FROM FSHIRJET f LEFT JOIN ARTIKUJT a ON a.IDN=f.IDN LEFT JOIN DYQANET_TBL dy ON dy.ID=f.DYQANI "+sb+"ORDER BY f.DataFshirjes OPTION (MAXDOP 1)";
    }
    private static string PaymentDueSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE ISNULL(h.LlojiDokumentit,1)=1 AND ISNULL(h.VALIDIMI,0)=1 AND DATEADD(DAY,ISNULL(fr.AP,0),h.DATA)=@dueDate "); if(f.SupplierId>0) sb.Append("AND h.FURNITORI=@supplierId ");
        return "SELECT 0 AS Nr,DATEADD(DAY,ISNULL(fr.AP,0),h.DATA) AS Data,NULL AS DataRegjistrimit, CONVERT(VARCHAR(20),h.NR_I_HYRJES)+'/'+CONVERT(VARCHAR(4),h.VITI) AS Dokumenti,ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, h.FURNITORI AS Shifra,CONVERT(VARCHAR(30),h.NR_I_FATURES) AS Barkodi,'Faturë për pagesë' AS Emertimi,'' AS Njesia,SUM(ISNULL(h.SASIA,0)) AS Sasia, 0 AS Cmimi,0 AS CmimiPaRabat,0 AS Rabati,0 AS ExtraRabati,ISNULL(h.TVSH,0) AS Tvsh, SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)) AS VleraPaTvsh,SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)*ISNULL(h.TVSH,0)/100) AS TvshVlera, SUM(ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0))*(1+ISNULL(h.TVSH,0)/100) AS VleraMeTvsh,'' AS Dyqani,'Pa paguar' AS Validimi,'Pagesë' AS Lloji FROM HYRJA_E_MALLIT h INNER JOIN FURNITORET fr ON fr.ID=h.FURNITORI "+sb+"GROUP BY h.FURNITORI,fr.EMRI_I_KOMPANIS,fr.AP,h.NR_I_HYRJES,h.NR_I_FATURES,h.VITI,h.DATA,h.TVSH ORDER BY fr.EMRI_I_KOMPANIS,h.DATA OPTION (MAXDOP 1)";
    }

    private static string PurchaseEntriesByDateSql(ReportFilter f)=>"SELECT 0 AS Nr, h.DATA AS Data, NULL AS DataRegjistrimit, CONVERT(VARCHAR(20), h.NR_I_HYRJES) + '/' + CONVERT(VARCHAR(4), h.VITI) AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, h.IDN AS Shifra, ISNULL(NULLIF(h.Bar,''), ISNULL(bk.BARKODI,'')) AS Barkodi, ISNULL(NULLIF(h.Emertimi,''), ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'')) AS Emertimi, ISNULL(n.Njesia,'') AS Njesia, ISNULL(h.SASIA,0) AS Sasia, ISNULL(h.[ÇMIMI_I_SHITJES],0) AS Cmimi, ISNULL(h.Kostoja,0) AS CmimiPaRabat, ISNULL(h.RABATI,0) AS Rabati, 0 AS ExtraRabati, ISNULL(h.TVSH,0) AS Tvsh, ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0) AS VleraPaTvsh, ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)*ISNULL(h.TVSH,0)/100 AS TvshVlera, ISNULL(h.SASIA,0)*ISNULL(h.Kostoja,0)*(1+ISNULL(h.TVSH,0)/100) AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, CASE WHEN ISNULL(h.VALIDIMI,0)=1 THEN 'Po' ELSE 'Jo' END AS Validimi, 'Hyrje' AS Lloji FROM HYRJA_E_MALLIT h LEFT JOIN ARTIKUJT a ON a.IDN=h.IDN LEFT JOIN FURNITORET fr ON fr.ID=h.FURNITORI LEFT JOIN NjesitMatese n ON n.ID=ISNULL(h.Njesia,a.NJESIA) LEFT JOIN DYQANET_TBL dy ON dy.ID=h.Dyqani OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=h.IDN ORDER BY ISNULL(Primar,0) DESC, ID) bk WHERE h.DATA=@entryListDate AND ISNULL(h.VALIDIMI,0)=1 "+(f.Dyqani>0?"AND h.Dyqani=@dyqani ":"")+(f.SupplierId>0?"AND h.FURNITORI=@supplierId ":"")+"ORDER BY h.NR_I_HYRJES, h.ID OPTION (MAXDOP 1)";

    /// <summary>
    /// Each supplier card row in the range, with KREDI, DEBI and their difference.
    /// </summary>
    private static string SupplierObligationsDetailSql(ReportFilter f)
    {
        var sb=new StringBuilder("WHERE k.DATA>=@from AND k.DATA<@to "); if(f.SupplierId>0) sb.Append("AND k.IDFURNITOR=@supplierId "); if(f.Dyqani>0) sb.Append("AND k.DYQANI=@dyqani ");
        return "SELECT 0 AS Nr, k.DATA AS Data, NULL AS DataRegjistrimit, CONVERT(VARCHAR(20), k.NR_FATURES) + '/' + CONVERT(VARCHAR(4), k.VITI) AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, k.IDFURNITOR AS Shifra, '' AS Barkodi, 'Obligim furnitori detale' AS Emertimi, '' AS Njesia, 1 AS Sasia, ISNULL(k.KREDI,0) AS Cmimi, ISNULL(k.DEBI,0) AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, ISNULL(k.KREDI,0) AS VleraPaTvsh, ISNULL(k.DEBI,0) AS TvshVlera, ISNULL(k.KREDI,0)-ISNULL(k.DEBI,0) AS VleraMeTvsh, ISNULL(dy.DYQANI,'') AS Dyqani, '' AS Validimi, 'Obligim' AS Lloji FROM KARTELA_E_FURNITORIT k LEFT JOIN FURNITORET fr ON fr.ID=k.IDFURNITOR LEFT JOIN DYQANET_TBL dy ON dy.ID=k.DYQANI "+sb+"ORDER BY fr.EMRI_I_KOMPANIS, k.DATA";
    }

    private static string LowSalesPercentSql(ReportFilter f)=>"SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, '' AS Dokumenti, ISNULL(fr.EMRI_I_KOMPANIS,'') AS Subjekti, d.IDN AS Shifra, ISNULL(MAX(NULLIF(d.Bar,'')), ISNULL(MAX(bk.BARKODI),'')) AS Barkodi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, '' AS Njesia, SUM(ISNULL(d.SASIA,0)) AS Sasia, ISNULL(MAX(st.Stoku),0) AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, SUM(ISNULL(d.SASIA,0)*ISNULL(d.BAZA,0)) AS VleraPaTvsh, 0 AS TvshVlera, SUM(ISNULL(d.SASIA,0)*ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Statistikë' AS Lloji "+SalesJoins()+"LEFT JOIN FURNITORET fr ON fr.ID=a.FURNIZUESI OUTER APPLY (SELECT SUM(ISNULL(s.stoku,0)) AS Stoku FROM Stoku_tbl s WHERE s.IDN=d.IDN "+(f.Dyqani>0?"AND s.Dyqani=@dyqani ":"")+") st "+SalesWhere(f)+"GROUP BY d.IDN, a.PERSHKRIMI_I_ARTIKULLIT, fr.EMRI_I_KOMPANIS HAVING SUM(ISNULL(d.SASIA,0)) / NULLIF(MAX(st.Stoku),0) * 100 < @salesPercentThreshold ORDER BY a.PERSHKRIMI_I_ARTIKULLIT";
    /// <summary>
    /// VAT summary as three rows: purchase totals, sales totals, and sales minus purchases from a
    /// CROSS JOIN of the two one-row CTEs. Purchase VAT is Kostoja*TVSH/100 on cost that excludes
    /// VAT; sales VAT is the part inside the gross price. Purchase VAT 180 and sales VAT 270 give
    /// 90 in the difference row. The later UNION ALL branches take their column names from the
    /// first.
    /// </summary>
    private static string VatSummarySql(ReportFilter f)
    {
        // The purchase side uses PurchaseWhere plus an explicit validation test; its a. filters
        // need the ARTIKUJT join declared in Blerje.
        string purchaseWhere=PurchaseWhere(f,"h","ISNULL(h.LlojiDokumentit,1)=1")+"AND ISNULL(h.VALIDIMI,0)=1 ";
        string salesWhere=SalesWhere(f);
        // Each side applies only the filters its WHERE builder knows. Customer, place, agent and
        // operator narrow only the sales row, the entry number narrows only the purchase row, and
        // a supplier filter narrows both.
        return "WITH Blerje AS ("+
            "SELECT SUM(ISNULL(h.SASIA,0) * ISNULL(h.Kostoja,0)) AS PaTvsh, "+
            "        SUM(ISNULL(h.SASIA,0) * ISNULL(h.Kostoja,0) * ISNULL(h.TVSH,0) / 100) AS Tvsh, "+
            "        SUM(ISNULL(h.SASIA,0) * (ISNULL(h.Kostoja,0) * (1 + ISNULL(h.TVSH,0) / 100))) AS MeTvsh "+
            " FROM HYRJA_E_MALLIT h LEFT JOIN ARTIKUJT a ON a.IDN=h.IDN "+purchaseWhere+"), "+
            "Shitje AS ("+
            "SELECT SUM(ISNULL(d.SASIA,0) * CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0) * 100 / (100 + ISNULL(d.TVSH,0)) END) AS PaTvsh, "+
            "        SUM(ISNULL(d.SASIA,0) * ISNULL(d.[ÇMIMI],0)) - SUM(ISNULL(d.SASIA,0) * CASE WHEN ISNULL(d.TVSH,0)=0 THEN ISNULL(d.[ÇMIMI],0) ELSE ISNULL(d.[ÇMIMI],0) * 100 / (100 + ISNULL(d.TVSH,0)) END) AS Tvsh, "+
            "        SUM(ISNULL(d.SASIA,0) * ISNULL(d.[ÇMIMI],0)) AS MeTvsh "+
            SalesJoins()+salesWhere+") "+
            "SELECT 0 AS Nr, NULL AS Data, NULL AS DataRegjistrimit, 'TVSH Blerje' AS Dokumenti, 'Hyrja e Mallit' AS Subjekti, 0 AS Shifra, '' AS Barkodi, '' AS Emertimi, '' AS Njesia, 0 AS Sasia, 0 AS Cmimi, 0 AS CmimiPaRabat, 0 AS Rabati, 0 AS ExtraRabati, 0 AS Tvsh, ISNULL(PaTvsh,0) AS VleraPaTvsh, ISNULL(Tvsh,0) AS TvshVlera, ISNULL(MeTvsh,0) AS VleraMeTvsh, '' AS Dyqani, '' AS Validimi, 'Blerje' AS Lloji FROM Blerje UNION ALL "+
            "SELECT 0, NULL, NULL, 'TVSH Shitje', 'Dalja e Mallit / KASA', 0, '', '', '', 0, 0, 0, 0, 0, 0, ISNULL(PaTvsh,0), ISNULL(Tvsh,0), ISNULL(MeTvsh,0), '', '', 'Shitje' FROM Shitje UNION ALL "+
            "SELECT 0, NULL, NULL, 'Diferenca', 'TVSH për pagesë', 0, '', '', '', 0, 0, 0, 0, 0, 0, ISNULL(s.PaTvsh,0)-ISNULL(b.PaTvsh,0), ISNULL(s.Tvsh,0)-ISNULL(b.Tvsh,0), ISNULL(s.MeTvsh,0)-ISNULL(b.MeTvsh,0), '', '', 'Diferenca' FROM Blerje b CROSS JOIN Shitje s";
    }
}
