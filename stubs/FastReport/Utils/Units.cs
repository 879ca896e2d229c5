// Stand-in for the FastReport engine: report sizes are in pixels at 96 per inch.
namespace FastReport.Utils;

public static class Units
{
    /// <summary>Pixels in one millimetre.</summary>
    public const float Millimeters = 96f / 25.4f;
}
