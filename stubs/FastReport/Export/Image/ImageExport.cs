// Stand-in for the FastReport engine: writes blank PNG pages of the prepared pages' size, since
// the stand-in renders nothing. The PNG is written by hand, with no drawing library: an 8-bit
// greyscale, all-white image.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace FastReport.Export.Image;

public enum ImageExportFormat
{
    Png
}

public class ImageExport : ExportBase
{
    public ImageExportFormat ImageFormat { get; set; }

    /// <summary>
    /// Writing to a file: one file per page, the first page in the given file and page N in
    /// "name.N.png" beside it. Otherwise, and always when writing to a stream, the selected pages
    /// go into one image, one below the other.
    /// </summary>
    public bool SeparateFiles { get; set; }

    /// <summary>Dots per inch.</summary>
    public int Resolution { get; set; } = 96;

    internal override void Write(Report report, Stream stream)
    {
        var sizes = SelectedPages(report).Select(index => PixelSize(report, index)).ToList();
        if (sizes.Count > 0)
            WritePng(stream, sizes.Max(size => size.Width), sizes.Sum(size => size.Height));
    }

    internal override void Write(Report report, string fileName)
    {
        if (!SeparateFiles)
        {
            base.Write(report, fileName);
            return;
        }

        var pages = SelectedPages(report);
        for (var i = 0; i < pages.Count; i++)
        {
            var path = i == 0
                ? fileName
                : Path.Combine(Path.GetDirectoryName(fileName) ?? "",
                    $"{Path.GetFileNameWithoutExtension(fileName)}.{pages[i] + 1}{Path.GetExtension(fileName)}");
            var (width, height) = PixelSize(report, pages[i]);
            using var stream = File.Create(path);
            WritePng(stream, width, height);
        }
    }

    private (int Width, int Height) PixelSize(Report report, int index)
    {
        var size = report.PreparedPages.GetPageSize(index);
        var scale = Math.Max(1, Resolution) / 96f;
        return (Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
    }

    private static void WritePng(Stream stream, int width, int height)
    {
        stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 0; // colour type: greyscale; compression, filter and interlace stay 0
        Chunk(stream, "IHDR", header);

        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each scanline is filter type 0 (none) followed by one white byte per pixel.
            var row = new byte[width + 1];
            Array.Fill(row, (byte)0xFF, 1, width);
            for (var y = 0; y < height; y++)
                zlib.Write(row);
        }
        Chunk(stream, "IDAT", pixels.ToArray());
        Chunk(stream, "IEND", []);
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        var typeAndData = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, typeAndData);
        data.CopyTo(typeAndData, 4);

        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        stream.Write(typeAndData);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeAndData));
        stream.Write(number);
    }

    /// <summary>The CRC-32 that PNG uses (polynomial 0xEDB88320), over the chunk type and data.</summary>
    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
