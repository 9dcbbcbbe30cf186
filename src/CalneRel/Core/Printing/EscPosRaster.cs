using System;
using System.Collections.Generic;
using System.IO;

namespace CalneRel.Core.Printing;

/// <summary>
/// The band arithmetic for an ESC/POS raster image.
///
/// Each band is one <c>GS v 0 m xL xH yL yH</c> command with m = 0 (normal,
/// dots map 1:1 to printer dots) and a payload of <c>xBytes * y</c> bytes.
/// </summary>
public static class EscPosRaster
{
    private const byte GS = 0x1D;

    public const int DefaultBandRows = 24;
    public const int MaximumBandRows = 256;

    /// <summary>
    /// Bytes of raster data per printable line: one bit per dot, rounded up.
    /// The last byte carries any dots the width does not fill out.
    /// </summary>
    public static int WidthBytesFor(int widthPx) => (widthPx + 7) / 8;

    /// <summary>
    /// The batches a strip is sent in, in order, each one complete command.
    ///
    /// <paramref name="bandRows"/> is measured in printer dots, which equal image
    /// pixels because the raster command is m = 0; it is clamped to
    /// 1..<see cref="MaximumBandRows"/>.
    ///
    /// Returned as a list rather than written to a port so the banding can be
    /// tested on exactly the bytes a printer would receive.
    /// </summary>
    public static IReadOnlyList<byte[]> Bands(byte[] packed, int widthBytes, int heightRows, int bandRows = DefaultBandRows)
    {
        ArgumentNullException.ThrowIfNull(packed);
        if (widthBytes <= 0) throw new ArgumentOutOfRangeException(nameof(widthBytes));
        if (heightRows < 0) throw new ArgumentOutOfRangeException(nameof(heightRows));
        // Checked so a huge width times height throws instead of wrapping to a small size that
        // would pass the length check.
        var need = checked(widthBytes * heightRows);
        if (packed.Length < need)
            throw new ArgumentException($"The packed buffer holds {packed.Length} bytes but {need} are needed for {heightRows} rows of {widthBytes} bytes.", nameof(packed));
        // Each band's row count must fit the two-byte yL yH field; the clamp keeps it within
        // 1..256.
        var rows = Math.Clamp(bandRows, 1, MaximumBandRows);
        var bands = new List<byte[]>();
        for (var start = 0; start < heightRows; start += rows)
        {
            // The last band takes only the remaining rows, so 50 rows in bands of 24 give 24, 24
            // and 2.
            var count = Math.Min(rows, heightRows - start);
            using var ms = new MemoryStream(8 + widthBytes * count);
            // m = 0: normal. Dots map 1:1 to printer dots.
            ms.WriteByte(GS); ms.WriteByte(0x76); ms.WriteByte(0x30); ms.WriteByte(0x00);
            // xL and xH are little-endian, low byte first.
            ms.WriteByte((byte)(widthBytes & 0xFF));
            ms.WriteByte((byte)(widthBytes >> 8 & 0xFF));
            ms.WriteByte((byte)(count & 0xFF));
            ms.WriteByte((byte)(count >> 8 & 0xFF));
            // Bytes beyond widthBytes * heightRows in packed are never sent.
            ms.Write(packed, start * widthBytes, count * widthBytes);
            bands.Add(ms.ToArray());
        }
        return bands;
    }

    /// <summary>
    /// Rebuilds the raster a command stream prints, for comparison against the
    /// image the strip was rendered from.
    ///
    /// The returned buffer is <c>widthBytes</c> bytes per row by <c>rows</c>
    /// rows and is byte-for-byte the strip's own packed buffer.
    ///
    /// Throws rather than returning a shorter image, because a stream that does
    /// not parse is not a partial raster — it describes no image at all.
    /// </summary>
    public static (byte[] Packed, int WidthBytes, int Rows) Reconstruct(IEnumerable<byte[]> bands)
    {
        ArgumentNullException.ThrowIfNull(bands);
        var widthBytes = 0;
        var rows = 0;
        using var packed = new MemoryStream();
        foreach (var band in bands)
        {
            if (band == null || band.Length < 8)
                throw new ArgumentException("A raster band is shorter than its own header.", nameof(bands));
            if (band[0] != GS || band[1] != 0x76 || band[2] != 0x30)
                throw new ArgumentException("A raster band is not a GS v 0 command.", nameof(bands));
            // Byte 3 (m) is not checked; width and row count are read as little-endian 16-bit
            // values.
            var xBytes = band[4] | band[5] << 8;
            var y = band[6] | band[7] << 8;
            // The first band fixes the width; every later band must match it.
            if (widthBytes == 0) widthBytes = xBytes;
            else if (xBytes != widthBytes)
                throw new ArgumentException($"Band width changed from {widthBytes} to {xBytes} bytes; the bands do not describe one image.", nameof(bands));
            var payload = checked(xBytes * y);
            // The exact length is required, since trailing bytes would belong to no declared row.
            if (band.Length != 8 + payload)
                throw new ArgumentException($"A band declares {y} rows of {xBytes} bytes but carries {band.Length - 8} payload bytes.", nameof(bands));
            packed.Write(band, 8, payload);
            rows += y;
        }
        // No bands give an empty buffer with width 0 and 0 rows.
        return (packed.ToArray(), widthBytes, rows);
    }

    /// <summary>
    /// The byte chunks a payload crosses a port in. No bytes are generated or
    /// dropped anywhere, only the write boundary moves.
    /// </summary>
    public static IReadOnlyList<byte[]> Chunk(byte[] stream, int maxChunk = 1024)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (maxChunk <= 0) throw new ArgumentOutOfRangeException(nameof(maxChunk));
        var chunks = new List<byte[]>();
        // An empty stream gives no chunks; the last chunk may be shorter than maxChunk.
        for (var offset = 0; offset < stream.Length; offset += maxChunk)
        {
            var count = Math.Min(maxChunk, stream.Length - offset);
            var chunk = new byte[count];
            Array.Copy(stream, offset, chunk, 0, count);
            chunks.Add(chunk);
        }
        return chunks;
    }

    /// <summary>
    /// The bytes <see cref="Bands">banding</see> a raster emits, overheads
    /// included: every band carries an 8-byte header before its payload.
    /// </summary>
    public static int WireSize(int widthBytes, int heightRows, int bandRows = DefaultBandRows)
    {
        if (heightRows <= 0) return 0;
        var rows = Math.Clamp(bandRows, 1, MaximumBandRows);
        // Ceiling division: 50 rows at 24 per band is 3 bands, 24 header bytes in all.
        var bands = (heightRows + rows - 1) / rows;
        // The payload is exactly widthBytes*heightRows across all bands.
        return checked(bands * 8 + widthBytes * heightRows);
    }
}
