using CalneRel.Core.Printing;
using SkiaSharp;

namespace CalneRel.Services.Printing;

/// <summary>
/// Encodes the composed sheet as ESC/POS: a reset, the sheet as <c>GS v 0</c> raster bands,
/// a paper feed and an optional cut.
/// </summary>
public static class ReceiptSheetEscPos
{
    const byte Gs  = 0x1d;
    const byte Esc = 0x1b;

    /// <summary>ESC <c>d</c> n: lines fed past the head before the (optional) cut.</summary>
    public const byte FeedLinesBeforeCut = 3;

    /// <summary>The wire bytes for one composed sheet: reset, the sheet as raster bands, the feed,
    /// then the cut when requested.</summary>
    public static byte[] Wrap(RasterSheet sheet, bool cut = true, int bandRows = 24)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        using var stream = new MemoryStream();
        // ESC @ resets the printer first, so modes left over from an earlier job do not change how
        // the raster prints.
        stream.WriteByte(Esc);
        stream.WriteByte((byte)'@');
        foreach (byte[] band in RasterBands(sheet, bandRows))
            stream.Write(band);
        stream.WriteByte(Esc);
        stream.WriteByte((byte)'d');
        // The feed moves the last printed rows past the cutter before the optional cut.
        stream.WriteByte(FeedLinesBeforeCut);
        if (cut)
        {
            stream.WriteByte(Gs);
            stream.WriteByte((byte)'V');
            // GS V with m = 66 feeds n dots and then cuts. Here n = 0, so the only feed is the ESC
            // d feed written just before.
            stream.WriteByte(66);
            stream.WriteByte(0);
        }
        return stream.ToArray();
    }

    /// <summary>The same byte sequence as <see cref="Wrap"/>, split into separate commands.</summary>
    public static IReadOnlyList<byte[]> CommandSequence(
        RasterSheet sheet,
        bool cut = true,
        int bandRows = 24)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        // These commands must stay in the same order and have the same bytes as Wrap, because both
        // paths describe one print job.
        List<byte[]> commands = [[Esc, (byte)'@']];
        commands.AddRange(RasterBands(sheet, bandRows));
        commands.Add([Esc, (byte)'d', FeedLinesBeforeCut]);
        if (cut)
            commands.Add([Gs, (byte)'V', 66, 0]);
        return commands;
    }

    /// <summary>The sheet as raster bands of at most <paramref name="bandRows"/> rows each.</summary>
    public static IReadOnlyList<byte[]> RasterBands(RasterSheet sheet, int bandRows = 24)
    {
        var (data, widthBytes, height) = Pack(sheet);
        return EscPosRaster.Bands(data, widthBytes, height, bandRows);
    }

    /// <summary>Packs the sheet's PNG into 1-bit rows, most significant bit first; a pixel whose red
    /// channel is zero prints.</summary>
    public static (byte[] Data, int WidthBytes, int Height) Pack(RasterSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        using var bitmap = SKBitmap.Decode(sheet.Png)
            ?? throw new InvalidOperationException("The canonical raster could not be decoded.");

        // Each row is padded up to whole bytes. For example, 575 px needs 72 bytes, which is 576
        // bits, so the last bit is padding.
        int widthBytes = EscPosRaster.WidthBytesFor(bitmap.Width);
        var data = new byte[widthBytes * bitmap.Height];
        SKColor[] pixels = bitmap.Pixels;

        for (int y = 0; y < bitmap.Height; y++)
        {
            // Pixels is row-major, so a row starts at y × Width. The packed output instead
            // advances by widthBytes per row.
            int rowStart = y * bitmap.Width;
            int rowOffset = y * widthBytes;
            for (int column = 0; column < widthBytes; column++)
            {
                byte packed = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = column * 8 + bit;
                    // Bits past the image width stay 0, so the padding prints blank. Only pure
                    // black red (0) prints; any lighter value is left unprinted.
                    if (x < bitmap.Width && pixels[rowStart + x].Red == 0)
                        packed |= (byte)(0x80 >> bit);
                }
                data[rowOffset + column] = packed;
            }
        }

        return (data, widthBytes, bitmap.Height);
    }
}
