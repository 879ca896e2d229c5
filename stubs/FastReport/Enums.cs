// Stand-in for the FastReport engine: the enums that Bribefen's report code uses.
namespace FastReport;

public enum HorzAlign
{
    Left,
    Center,
    Right
}

public enum VertAlign
{
    Top,
    Center
}

public enum BorderLines
{
    None,
    All
}

/// <summary>Which prepared pages an export writes: all of them, or those listed in PageNumbers.</summary>
public enum PageRange
{
    All,
    PageNumbers
}
