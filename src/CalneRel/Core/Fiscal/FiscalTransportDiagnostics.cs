namespace CalneRel.Core.Fiscal;

/// <summary>
/// Renders transport exceptions into short diagnostic text for the existing operator surfaces:
/// whether the payload write started, the exception chain, and the first socket error code.
/// </summary>
public static class FiscalTransportDiagnostics
{
    /// <summary>Hard cap on the rendered text; operator banners are not log stores.</summary>
    public const int MaxLength = 1000;

    /// <summary>Bound on the InnerException chain walk.</summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Describes an exception chain, one link after another, prefixed with whether the payload
    /// write had started.
    /// </summary>
    public static string Describe(Exception exception, bool? payloadWriteStarted)
    {
        var payload = payloadWriteStarted switch
        {
            true => "started",
            false => "not-started",
            _ => "unknown",
        };

        try
        {
            var detail = new System.Text.StringBuilder();
            int? socketError = null;
            // Reference equality catches cycles in the inner-exception chain even when exceptions
            // override Equals.
            var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
            var depth = 0;

            // The walk stops at the first repeat or after eight links, whichever comes first.
            for (var current = exception; current is not null
                 && depth < MaxDepth
                 && seen.Add(current);
                 current = current.InnerException, depth++)
            {
                detail.Append(depth == 0 ? " | " : " <- ")
                    .Append(current.GetType().Name)
                    .Append(": ")
                    .Append(Clean(current.Message));

                // Only the outermost socket error is kept; deeper ones are still listed in the
                // text but not in the code.
                socketError ??= current is System.Net.Sockets.SocketException socket
                    ? (int)socket.SocketErrorCode
                    : null;
            }

            var socketPart = socketError is { } value ? " | socket=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            // The budget leaves room for the prefix and the socket part, so the socket code
            // survives truncation.
            var budget = MaxLength - $"payload-write={payload}".Length - socketPart.Length;
            var text = detail.ToString();

            // One character is kept for the ellipsis, so the result never goes over MaxLength.
            return $"payload-write={payload}" + (budget > 0 && text.Length > budget ? text[..Math.Max(0, budget - 1)] + "…" : text) + socketPart;
        }
        catch (Exception)
        {
            // The fallback still reports the payload state, which is computed before the try and
            // cannot fail.
            return $"payload-write={payload} | <diagnostics unavailable>";
        }
    }

    private static string Clean(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return "(no message)";
        }

        // Control characters to spaces, runs of spaces collapsed, so a multi-line message
        // renders on one line.
        var sb = new System.Text.StringBuilder(message.Length);
        var previousWasSpace = false;
        foreach (var c in message)
        {
            // char.IsControl already includes U+001F; the extra test changes nothing.
            var normalized = char.IsControl(c) || c == '\u001F' ? ' ' : c;
            if (normalized == ' ')
            {
                if (previousWasSpace)
                {
                    continue;
                }

                previousWasSpace = true;
            }
            else
            {
                previousWasSpace = false;
            }

            sb.Append(normalized);
        }

        var cleaned = sb.ToString().Trim();
        // A message made only of control characters cleans down to empty and renders the same as a
        // missing one.
        return cleaned is { Length: > 0 } ? cleaned : "(no message)";
    }
}
