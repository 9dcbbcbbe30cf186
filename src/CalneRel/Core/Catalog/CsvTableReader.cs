namespace CalneRel.Core.Catalog;

/// <summary>
/// RFC-4180 CSV parser working a character at a time, with no stream to seek in and no second pass over
/// the data. The caller hands it a <see cref="TextReader"/> over exactly the bytes that have now been
/// decoded — from a <see cref="Stream"/> that was never rewound — so a quoted embedded newline can never
/// be mistaken for a row break and a non-seekable source is handled the same as a file.
/// The old buffered path bumped back to row start by hand-counting multi-byte UTF-8 character widths,
/// which was easy to get wrong once Albanian text came into the file. Reading one character at a time
/// with <see cref="TextReader.Peek"/> removes that failure mode: a quoted field keeps its embedded
/// newline, a CRLF pair is one row boundary rather than two, and a blank input yields no rows at all
/// (an empty <see cref="StringReader"/> returns -1 on the first Read and the stream ends cleanly).
/// Quote doubling (<c>""</c> → <c>"</c>) is handled by a single Peek lookahead. A quoted field left open
/// at end of input throws rather than being written out half-filled.
/// </summary>
public static class CsvTableReader
{
    public static IEnumerable<IReadOnlyList<string>> Read(TextReader reader, char delimiter)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));

        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        bool inQuotes = false;

        int n;
        // Read returns -1 at end of input; any other value is one UTF-16 code unit, so a surrogate
        // pair passes through as two characters.
        while ((n = reader.Read()) >= 0)
        {
            char c = (char)n;
            if (inQuotes)
            {
                // Inside quotes, a doubled quote emits one quote, while a single quote closes the
                // field; text after the closing quote is appended to the same field.
                if (c == '"')
                {
                    if (reader.Peek() == '"') { reader.Read(); field.Append('"'); }
                    else inQuotes = false;
                }
                else field.Append(c);
            }
            else if (c == '"') inQuotes = true;
            else if (c == delimiter) { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\r') { if (reader.Peek() == '\n') reader.Read(); row.Add(field.ToString()); field.Clear(); yield return row.ToArray(); row = new List<string>(); }
            else if (c == '\n') { row.Add(field.ToString()); field.Clear(); yield return row.ToArray(); row = new List<string>(); }
            else field.Append(c);
        }

        // The error is raised only after every complete row has already been yielded to the
        // caller.
        if (inQuotes) throw new System.FormatException("Unclosed quoted CSV field.");

        // A final line without a newline is still emitted, while a trailing newline produces no
        // extra empty row.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); yield return row.ToArray(); }
    }
}
