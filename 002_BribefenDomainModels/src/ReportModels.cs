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
/// Which report to run and how to lay it out. ReportRepository names the reports in English and
/// FastReportReportFactory by their older Albanian names, so each factory name is an alias of the
/// repository kind whose columns its layout reads. Factory names must stay on distinct values: the
/// factory tells them apart in the same if chain.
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
    StockNonZero,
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
    ShpenzimetPo,

    Payments = SalesByPayment,
    TaxasAndKufizime = SalesJournal,
    InvoiceAndDund = PurchaseJournal,
    Expenses = ExpenseJournal,
    Investments = InvestmentsJournal,
    IncomeStatement = ProfitSummary,
    NdryshimetStoku = TopList,
    FaturaShitjeStatement = CustomerObligations,
    FaturaHyrjeStatement = SupplierObligations,
    SalesVAT = ReceiptSales,
    CashRegister = CashSummary,
    Arka = Cash,
    MovementTransfer = TransfersBook,
    MarketingActions = ExecutionsBook,
    Artikujt = StockOrderList,
    ArtikullFinal = ProductsSoldList,
    // The dated stock kinds put receipts in Rabati and issues in ExtraRabati (Hyrje / Dalje).
    StokuMeVlere = DatedStockValue,
    KartelaArtikelomaVlere = StockDated,
    ProductReportQuantity = StockValue,
    FaturaDita = StockByGroup,
    FaturaMuaj = StockByGeneric,
    // One layout with STOKU_MINIMAL as "Min.", shared by four names: spread over the plain stock
    // lists, which all return that shape. Only StokuMinimal has a counterpart by name.
    FaturaHyrje = StockAll,
    FaturaHyrjeProjekti = StockPositive,
    ReportHyrjet = StockNegative,
    StokuMinimal = StockMissing,
    PartneriStatement = PurchaseEntries,
    ApprovedAndBlockedProducts = ExpiryDates,
    ShpenzimetPerProdukt = ProductionClosed,
    ShpenzimetMujore = ProductionInProgress,
    RaportPrejLokacione = SalesByProduct,
    StatistikatBlerje = SalesByProductInvoices,
    ShitjetRoje = SalesByProductPlaces,
    Parapagime = DeletedItems,
    FaturatLikuiduara = SalesBySupplier,
    ShizimetObligime = SalesByProducer,
    Konsumi000 = SalesByCustomer,
    ArtikujNgaFurnitori = ProductProfit,
    FaturaHyrjeAfati = PaymentDue,
    // Cmimi is BAZA and Vlera the balance at BAZA, as this layout's "Çmimi" and "Vlera" expect.
    ArtikujNgaNdryshimetGjendjes = RawMaterials,
    // Stock list with the unit column. StockNonZero runs the dated query, which leaves Njesia empty.
    KartelaArtikelit = StockSelected,
    KartelaArtikelitProjekti = StockNonZero
}
