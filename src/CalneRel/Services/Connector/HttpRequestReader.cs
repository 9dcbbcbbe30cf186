/*
 * Reads one HTTP request from a stream in two calls: ReadHeadAsync reads until the blank line
 * ending the headers, keeps any bytes read past it, and parses the head; ReadBodyAsync then builds
 * the body from those kept bytes plus further reads. Each outcome is reported as an HttpFraming
 * value rather than an exception, except cancellation. Header bytes and the declared body length
 * are each capped, and a Transfer-Encoding header or a duplicate or non-numeric Content-Length
 * stops parsing.
 */
namespace CalneRel.Services.Connector;

public sealed class RequestHead
{
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool HasContentLength { get; set; }
    public long ContentLength { get; set; }
    public HttpFraming Framing { get; set; }
}

/// <summary>
/// Parses loopback POST requests from a stream: request line + headers, deterministic
/// Content-Length framing with strict validation, no silent truncation, no implicit chunked
/// decoding. Kept platform-agnostic (no HttpListener) so it is unit-testable over a
/// MemoryStream.
/// </summary>
public sealed class HttpRequestReader
{
    private readonly Stream _stream;
    private readonly int _maxHeaderBytes;
    private readonly int _maxBodyBytes;
    /// <summary>
    /// Bytes read after the header terminator in the same reads; ReadBodyAsync uses them as the
    /// start of the body.
    /// </summary>
    private byte[] _leftover;
    /// <summary>
    /// Set by every return path of ReadHeadAsync so that ReadBodyAsync can refuse to run before it.
    /// </summary>
    private RequestHead? _head;

    public HttpRequestReader(Stream stream, int maxHeaderBytes, int maxBodyBytes)
    {
        _stream = stream;
        _maxHeaderBytes = maxHeaderBytes;
        _maxBodyBytes = maxBodyBytes;
        _leftover = Array.Empty<byte>();
    }

    public async Task<RequestHead> ReadHeadAsync(CancellationToken ct)
    {
        using var acc = new MemoryStream();
        byte[] buf = new byte[4096];
        int headEnd = -1;
        while (headEnd < 0)
        {
            ct.ThrowIfCancellationRequested();
            int n = await _stream.ReadAsync(buf, ct);
            if (n == 0)
            {
                var eof = new RequestHead { Framing = acc.Length == 0 ? HttpFraming.HeaderTooLarge : HttpFraming.MalformedRequestLine };
                _head = eof;
                return eof;
            }
            acc.Write(buf, 0, n);
            // The whole buffer is searched again after each read, so a terminator split across two
            // reads is still found; the length bound matters because GetBuffer can return an array
            // longer than the data.
            headEnd = IndexOfDoubleCrlf(acc.GetBuffer(), (int)acc.Length);
            if (headEnd < 0)
            {
                if (acc.Length > _maxHeaderBytes)
                {
                    var tooLarge = new RequestHead { Framing = HttpFraming.HeaderTooLarge };
                    _head = tooLarge;
                    return tooLarge;
                }
                continue;
            }
            // headEnd + 4 is the head size including the terminator; with a cap of 8192 and the
            // terminator found at 8190 the size is 8194, so it is rejected even though it arrived
            // in one read.
            if (headEnd + 4 > _maxHeaderBytes)
            {
                var tooLarge = new RequestHead { Framing = HttpFraming.HeaderTooLarge };
                _head = tooLarge;
                return tooLarge;
            }
        }

        byte[] all = acc.GetBuffer();
        int total = (int)acc.Length;
        int bodyStart = headEnd + 4;
        // With 300 bytes read and headEnd at 200, the body starts at 204 and the 96 bytes from
        // there on become the leftover.
        _leftover = all[bodyStart..total];

        var head = ParseHead(System.Text.Encoding.ASCII.GetString(all, 0, headEnd));
        _head = head;
        return head;
    }

    public async Task<(byte[] Body, HttpFraming Framing)> ReadBodyAsync(CancellationToken ct)
    {
        var head = _head ?? throw new InvalidOperationException("ReadHeadAsync must run first.");
        if (!head.HasContentLength)
            return (Array.Empty<byte>(), HttpFraming.Ok);
        long len = head.ContentLength;
        // Checked before allocating, so an oversized declared length never causes an allocation of
        // that size.
        if (len > _maxBodyBytes)
            return (Array.Empty<byte>(), HttpFraming.BodyTooLarge);

        var body = new byte[len];
        // Leftover bytes past the declared length are not copied into the body.
        int have = (int)Math.Min(_leftover.Length, len);
        if (have > 0)
            Array.Copy(_leftover, 0, body, 0, have);
        while (have < len)
        {
            ct.ThrowIfCancellationRequested();
            int n = await _stream.ReadAsync(body.AsMemory(have, (int)len - have), ct);
            if (n == 0)
                return (Array.Empty<byte>(), HttpFraming.IncompleteBody);
            have += n;
        }
        return (body, HttpFraming.Ok);
    }

    private static RequestHead ParseHead(string headerText)
    {
        var head = new RequestHead();
        var lines = headerText.Split("\r\n");
        var requestLine = lines.Length > 0 ? lines[0].Split(' ') : Array.Empty<string>();
        if (requestLine.Length < 2 || string.IsNullOrEmpty(requestLine[0]) || string.IsNullOrEmpty(requestLine[1]))
        {
            head.Framing = HttpFraming.MalformedRequestLine;
            return head;
        }
        head.Method = requestLine[0];
        // Anything from the first '?' onward is dropped from the path.
        head.Path = requestLine[1].Split('?')[0];

        int clCount = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped rather than rejected.
            if (colon <= 0) continue;
            string name = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            // Any Transfer-Encoding header is refused whatever its value, so the body is only ever
            // framed by Content-Length.
            if (string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
            {
                head.Framing = HttpFraming.UnsupportedTransferEncoding;
                return head;
            }
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                clCount++;
                // A second Content-Length is refused even if it repeats the same value.
                if (clCount > 1)
                {
                    head.Framing = HttpFraming.DuplicateContentLength;
                    return head;
                }
                if (!TryParseContentLength(value, out long parsed))
                {
                    head.Framing = HttpFraming.InvalidContentLength;
                    return head;
                }
                head.HasContentLength = true;
                head.ContentLength = parsed;
            }
            // For other repeated header names the last value wins.
            head.Headers[name] = value;
        }
        return head;
    }

    private static bool TryParseContentLength(string raw, out long value)
    {
        value = 0;
        if (string.IsNullOrEmpty(raw)) return false;
        foreach (char c in raw)
        {
            // Only ASCII digits pass, so "+5", "-1" and values with inner spaces fail here; a
            // digit string too long for a long fails in long.TryParse.
            if (c < '0' || c > '9') return false;
        }
        return long.TryParse(raw, out value) && value >= 0;
    }

    /// <summary>
    /// Returns the index of the first '\r' of the first "\r\n\r\n" within the first length bytes,
    /// or -1.
    /// </summary>
    private static int IndexOfDoubleCrlf(byte[] data, int length)
    {
        for (int i = 0; i + 3 < length; i++)
        {
            if (data[i] == (byte)'\r' && data[i + 1] == (byte)'\n' && data[i + 2] == (byte)'\r' && data[i + 3] == (byte)'\n')
                return i;
        }
        return -1;
    }
}
