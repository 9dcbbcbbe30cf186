/*
 * Wraps another HttpContent. The first serialization call sets a flag and then copies the wrapped
 * content to the transport stream. The wrapped content's headers are copied at construction, its
 * declared Content-Length is reported as the length, and disposing the wrapper also disposes the
 * wrapped content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Services;

/// <summary>
/// HttpContent wrapper that records whether the payload copy to the wire
/// has started.
/// </summary>
internal sealed class PayloadWriteProbeContent : HttpContent
{
    private readonly HttpContent _inner;
    /// <summary>
    /// This is 0 until serialization starts and 1 afterwards. It is written with Interlocked and
    /// read with Volatile, so other threads see the change.
    /// </summary>
    private int _writeStarted;

    public PayloadWriteProbeContent(HttpContent inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        foreach (var h in _inner.Headers)
            Headers.TryAddWithoutValidation(h.Key, h.Value);
    }

    public bool WriteStarted => Volatile.Read(ref _writeStarted) != 0;

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // The flag is set before copying begins, so it stays set even when the copy fails.
        Interlocked.Exchange(ref _writeStarted, 1);
        return _inner.CopyToAsync(stream, context, cancellationToken);
    }

    protected override bool TryComputeLength(out long length)
    {
        var declared = _inner.Headers.ContentLength;
        if (declared.HasValue)
        {
            length = declared.Value;
            return true;
        }

        // With no declared length, the length is reported as unknown to HttpClient.
        length = 0;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
