// Stand-in for the FastReport engine: a DataTable registered with a report under a name.
using System.Data;

namespace FastReport.Data;

public class TableDataSource
{
    internal TableDataSource(string name, DataTable table)
    {
        Name = name;
        Table = table;
    }

    internal string Name { get; }
    internal DataTable Table { get; }

    /// <summary>Bands bound to a source that is not enabled print no rows.</summary>
    public bool Enabled { get; set; }
}
