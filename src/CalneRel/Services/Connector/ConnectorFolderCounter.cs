namespace CalneRel.Services.Connector;

/// <summary>A folder command count that is bounded by an explicit cap instead of being reported as exact
/// when enumeration stops early.</summary>
public readonly record struct BoundedCommandCount(int Count, bool AtLeast);

/// <summary>
/// Bounded, non-mutating count of <c>*.ready*.json</c> command files in a connector folder.
///
/// <para>The count is capped deliberately, so that an enumeration of a large backlog cannot run
/// arbitrarily long. Once the cap is exceeded the result is reported as a bound, not an exact
/// count.</para>
/// </summary>
public static class ConnectorFolderCounter
{
    private const string CommandPattern = "*.ready*.json";

    /// <summary>
    /// Task.Run keeps the directory scan off the caller's thread. A token that is already cancelled
    /// cancels the task before the scan starts.
    /// </summary>
    public static Task<BoundedCommandCount> CountCommandsAsync(
        string root,
        string subfolder,
        int cap,
        CancellationToken ct = default)
        => Task.Run(() => CountCore(root, subfolder, cap, ct), ct);

    private static BoundedCommandCount CountCore(string root, string subfolder, int cap, CancellationToken ct)
    {
        // A negative cap is treated as 0, so any matching file yields (0, AtLeast: true).
        if (cap < 0) cap = 0;
        if (string.IsNullOrWhiteSpace(root)) return new BoundedCommandCount(0, false);

        string dir;
        try { dir = Path.Combine(root, subfolder); }
        catch { return new BoundedCommandCount(0, false); }

        if (!Directory.Exists(dir)) return new BoundedCommandCount(0, false);

        int count = 0;
        try
        {
            // EnumerateFiles is itself lazy: MoveNext pulls exactly one entry, so breaking at cap+1
            // never forces a scan of the rest of the directory.
            foreach (var _ in Directory.EnumerateFiles(dir, CommandPattern, SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                count++;
                // This reports the cap rather than the true count. For example, with cap 100 the
                // 101st file returns (100, true).
                if (count > cap) return new BoundedCommandCount(cap, AtLeast: true);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial scan keeps what it counted. If at least one file was seen, the count is
            // flagged as a lower bound. If none was seen, it is indistinguishable from an empty
            // folder.
            return new BoundedCommandCount(Math.Min(count, cap), AtLeast: count > 0);
        }

        return new BoundedCommandCount(count, AtLeast: false);
    }
}
