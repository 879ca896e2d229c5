// Stand-in for the FastReport engine: a text cell placed on a band.
using System.Drawing;

namespace FastReport;

public class TextObject
{
    public RectangleF Bounds { get; set; }

    /// <summary>Plain text; "[Source.Column]", "[TotalName]", "[Page#]" and "[TotalPages#]" are filled in by Prepare.</summary>
    public string Text { get; set; } = "";

    public Font? Font { get; set; }
    public HorzAlign HorzAlign { get; set; }
    public VertAlign VertAlign { get; set; }
    public Border Border { get; } = new();
    public Color FillColor { get; set; }
    public bool WordWrap { get; set; }
    public bool CanGrow { get; set; }
}

public class Border
{
    public BorderLines Lines { get; set; }
    public Color Color { get; set; }
}
