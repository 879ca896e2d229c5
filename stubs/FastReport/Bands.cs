// Stand-in for the FastReport engine: the report page and its bands.
using FastReport.Data;

namespace FastReport;

public class ReportPage
{
    public string Name { get; set; } = "";
    public bool Landscape { get; set; }

    // Margins are in millimetres.
    public float LeftMargin { get; set; }
    public float RightMargin { get; set; }
    public float TopMargin { get; set; }
    public float BottomMargin { get; set; }

    public ReportTitleBand? ReportTitle { get; set; }
    public PageHeaderBand? PageHeader { get; set; }
    public ReportSummaryBand? ReportSummary { get; set; }
    public PageFooterBand? PageFooter { get; set; }

    /// <summary>The bands between the page header and the summary, printed in order.</summary>
    public List<BandBase> Bands { get; } = [];
}

public abstract class BandBase
{
    public string Name { get; set; } = "";

    /// <summary>Height in pixels (96 per inch), like TextObject.Bounds.</summary>
    public float Height { get; set; }

    public List<TextObject> Objects { get; } = [];
}

public class ReportTitleBand : BandBase;

public class PageHeaderBand : BandBase;

public class PageFooterBand : BandBase;

public class ReportSummaryBand : BandBase
{
    public bool KeepWithData { get; set; }
}

/// <summary>Printed once for every row of its data source.</summary>
public class DataBand : BandBase
{
    public bool CanGrow { get; set; }
    public TableDataSource? DataSource { get; set; }
}

/// <summary>Printed before each run of rows of <see cref="Data"/> for which <see cref="Condition"/> gives the same text.</summary>
public class GroupHeaderBand : BandBase
{
    public string Condition { get; set; } = "";
    public bool KeepTogether { get; set; }
    public DataBand? Data { get; set; }
    public GroupFooterBand? GroupFooter { get; set; }
}

public class GroupFooterBand : BandBase;
