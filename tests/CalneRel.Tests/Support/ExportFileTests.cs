using CalneRel.Core.Export;

namespace CalneRel.Tests.Support;

/// <summary>
/// The two checks every export save rests on: the file name cannot leave the chosen folder or be
/// refused by Windows, and a save counts only when the bytes read back are the bytes written.
/// </summary>
public sealed class ExportFileTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "calnerel-export-" + Guid.NewGuid().ToString("N"));

    public ExportFileTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch { }
    }

    [Theory]
    [InlineData("../../settings/securekeys.dat", ".._.._settings_securekeys.dat")]
    [InlineData("..", "export")]
    [InlineData("TRX:2025/01*7?.pdf", "TRX_2025_01_7_.pdf")]
    [InlineData("arkiva \"2024\" <v1>|final. ", "arkiva _2024_ _v1__final")]
    public void SanitizeFileName_KeepsTheExportInsideTheChosenFolder(string fileName, string expected)
    {
        var safe = ExportLocationPolicy.SanitizeFileName(fileName);

        Assert.Equal(expected, safe);
        Assert.Equal(_folder, Path.GetDirectoryName(Path.GetFullPath(Path.Combine(_folder, safe))));
    }

    [Fact]
    public async Task VerifyAsync_AcceptsOnlyTheExactBytesThatWereWritten()
    {
        var data = new byte[200_000];
        new Random(7).NextBytes(data);
        var path = Path.Combine(_folder, "export.bin");

        await File.WriteAllBytesAsync(path, data);
        Assert.True(await VerifyFileAsync(path, data));

        // One changed byte, a cut-off file and trailing bytes all fail the readback.
        var changed = (byte[])data.Clone();
        changed[150_000] ^= 0xFF;
        await File.WriteAllBytesAsync(path, changed);
        Assert.False(await VerifyFileAsync(path, data));

        await File.WriteAllBytesAsync(path, data[..^1]);
        Assert.False(await VerifyFileAsync(path, data));

        await File.WriteAllBytesAsync(path, [.. data, 0]);
        Assert.False(await VerifyFileAsync(path, data));
    }

    private static async Task<bool> VerifyFileAsync(string path, byte[] expected)
    {
        await using var input = File.OpenRead(path);
        return await SavedContentVerifier.VerifyAsync(input, expected);
    }
}
