// Stand-in for the FastReport engine: a running total that text can show as "[Name]".
namespace FastReport.Data;

public enum TotalType
{
    Sum
}

public class Total
{
    public string Name { get; set; } = "";
    public TotalType TotalType { get; set; }

    /// <summary>Summed for every row that <see cref="Evaluator"/> prints, e.g. "[Rows.Amount]".</summary>
    public string Expression { get; set; } = "";

    public DataBand? Evaluator { get; set; }

    /// <summary>The band that shows the total; with ResetAfterPrint the sum starts again after it.</summary>
    public BandBase? PrintOn { get; set; }

    public bool ResetAfterPrint { get; set; }
}
