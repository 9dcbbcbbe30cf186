namespace CalneRel.Core.Export;

/// <summary>Reads a saved export back and compares it with the bytes that were meant to land.</summary>
public static class SavedContentVerifier
{
    /// <summary>True only when the stream holds exactly <paramref name="expected"/>: the same bytes, no more, no fewer.</summary>
    public static async Task<bool> VerifyAsync(Stream saved, byte[] expected)
    {
        var buffer = new byte[64 * 1024];
        var offset = 0;
        int read;
        while ((read = await saved.ReadAsync(buffer)) > 0)
        {
            // A chunk that runs past the expected length or differs fails at once.
            if (read > expected.Length - offset || !buffer.AsSpan(0, read).SequenceEqual(expected.AsSpan(offset, read)))
                return false;
            offset += read;
        }
        return offset == expected.Length;
    }
}
