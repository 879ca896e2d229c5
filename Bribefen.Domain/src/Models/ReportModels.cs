namespace Bribefen.Domain.Models;

/// <summary>
/// One row of any report. Every report query returns these same columns, so what a column holds
/// depends on the report kind (for example Cmimi is the sold quantity in the order list and
/// Rabati the receipts in the dated stock). Text columns can come back null from the SQL.
/// </summary>
public sealed class ReportRow
{
    public int Nr { get; set; }
    public DateTime? Data { get; set; }
    public DateTime? DataRegjistrimit { get; set; }
    public string Dokumenti { get; set; } = "";
    public string Subjekti { get; set; } = "";
    public int Shifra { get; set; }
    public string Barkodi { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public string Njesia { get; set; } = "";
    public decimal Sasia { get; set; }
    public decimal Cmimi { get; set; }
    public decimal CmimiPaRabat { get; set; }
    public decimal Rabati { get; set; }
    public decimal ExtraRabati { get; set; }
    public decimal Tvsh { get; set; }
    public decimal VleraPaTvsh { get; set; }
    public decimal TvshVlera { get; set; }
    public decimal VleraMeTvsh { get; set; }
    public string Dyqani { get; set; } = "";
    public string Validimi { get; set; } = "";
    public string Lloji { get; set; } = "";

    // Same date format as the report title ("Prej: ... Deri: ..."); empty when there is no date.
    public string DataText => Data?.ToString("dd/MM/yyyy") ?? "";
    /// <summary>
    /// Keeps the time: for deleted lines this is the moment of deletion, while Data holds only its
    /// date.
    /// </summary>
    public string DataRegjistrimitText => DataRegjistrimit?.ToString("dd/MM/yyyy HH:mm") ?? "";
}

/// <summary>
/// Filter for ReportRepository. Zero or empty means that filter is off. The repository normalizes
/// it in place: missing dates become today or To, and thresholds of 0 or less become 20.
/// </summary>
public sealed class ReportFilter
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int Dyqani { get; set; }
    public int OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public bool OnlyCurrentOperator { get; set; }
    public int SupplierId { get; set; }
    public int CustomerId { get; set; }
    public int ExpenseTypeId { get; set; }
    public int PartnerId { get; set; }
    public int CashAccountId { get; set; }
    public int GroupId { get; set; }
    public int GenericId { get; set; }
    public int PlaceId { get; set; }
    public int AgentId { get; set; }
    public int ProductTypeId { get; set; }
    public int ProductId { get; set; }
    public int Shifra { get; set; }
    public int HyrjaNr { get; set; }
    public string? StyleNo { get; set; }
    /// <summary>Transfers: match the branch as the sending side instead of the receiving one.</summary>
    public bool TransferFromBranch { get; set; }
    /// <summary>Stock quantity at or below which an article counts as missing.</summary>
    public decimal StockThreshold { get; set; }
    /// <summary>Sales as a percentage of stock below which an article is listed.</summary>
    public decimal SalesPercentThreshold { get; set; }
    public DateTime? StockDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? EntryListDate { get; set; }
}

/// <summary>
/// Which report to run and how to lay it out: ReportRepository picks its query and
/// FastReportReportFactory its layout by the same kind.
/// </summary>
public enum ReportKind
{
    DailySales,
    SalesByPayment,
    SalesJournal,
    PurchaseJournal,
    ExpenseJournal,
    InvestmentsJournal,
    TransfersBook,
    ExecutionsBook,
    StockOrderList,
    ProductsSoldList,
    ProfitSummary,
    TopList,
    CustomerObligations,
    SupplierObligations,
    ReceiptSales,
    Cash,
    CashSummary,
    StockAll,
    StockPositive,
    // Runs the dated query, which leaves Njesia empty.
    StockNonZero,
    // The dated stock kinds put receipts in Rabati and issues in ExtraRabati (Hyrje / Dalje).
    StockDated,
    DatedStockValue,
    StockValue,
    StockByGroup,
    StockByGeneric,
    StockNegative,
    StockSelected,
    StockMissing,
    StockExecutions,
    ExpiryDates,
    ProductionClosed,
    ProductionInProgress,
    // Cmimi is BAZA and Vlera the balance at BAZA, as its layout's "Çmimi" and "Vlera" expect.
    RawMaterials,
    SalesByProduct,
    SalesByProductInvoices,
    SalesByProductPlaces,
    SalesBySupplier,
    SalesByProducer,
    StornoList,
    DeletedItems,
    SalesByCustomer,
    ProductProfit,
    PaymentDue,
    PurchaseEntries,
    SupplierObligationsDetail,
    LowSalesPercent,
    VatSummary,

    // Factory layout with no repository report: its "Baza" column would show the sales lines'
    // price before discount, and the generic layout already fits those reports.
    ShpenzimetPo
}
