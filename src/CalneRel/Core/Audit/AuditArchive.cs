using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Audit
{
    /// <summary>
    /// Describes one archived segment of the audit log: its sequence range, chain hashes, file hashes and the
    /// descriptor that preceded it.
    /// </summary>
    public sealed record AuditArchiveDescriptor
    {
        private const string Header = "TELRADOR-AUDIT-ARCHIVE|1";

        public string DatabaseInstanceId { get; init; } = "";
        public long FromSeq { get; init; }
        public long ToSeq { get; init; }
        public int RowCount { get; init; }
        public string FirstPrevHash { get; init; } = "";
        public string LastRowHash { get; init; } = "";
        public string PlaintextHash { get; init; } = "";
        public string FileHash { get; init; } = "";
        public string FileReference { get; init; } = "";
        public string PreviousDescriptorHash { get; init; } = "";
        public DateTime WrittenAtUtc { get; init; }

        public static string FileReferenceFor(long fromSeq, long toSeq)
            => $"audit-{fromSeq.ToString("D12", CultureInfo.InvariantCulture)}-{toSeq.ToString("D12", CultureInfo.InvariantCulture)}.sefarc";

        /// <summary>The descriptor's hash: SHA-256 of its canonical text, in base64.</summary>
        public string Hash() => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(ToCanonicalText())));

        /// <summary>Canonical text for hashing: a fixed header followed by length-prefixed fields.</summary>
        public string ToCanonicalText()
        {
            static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);
            var b = new StringBuilder(Header);
            Append(b, DatabaseInstanceId);
            Append(b, Num(FromSeq));
            Append(b, Num(ToSeq));
            Append(b, Num(RowCount));
            Append(b, FirstPrevHash);
            Append(b, LastRowHash);
            Append(b, PlaintextHash);
            Append(b, FileHash);
            Append(b, FileReference);
            Append(b, PreviousDescriptorHash);
            // The "O" round-trip format keeps ticks and Kind, so parsing gives back the same text
            // and hash.
            Append(b, WrittenAtUtc.ToString("O", CultureInfo.InvariantCulture));
            return b.ToString();
        }

        internal static void Append(StringBuilder target, string value)
        {
            value ??= "";
            // The length prefix lets values contain '|' or ':' without breaking the framing.
            target.Append('|').Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
        }

        /// <summary>
        /// Returns null when the header, the field framing or the field count is wrong, or a field is badly
        /// formatted.
        /// </summary>
        public static AuditArchiveDescriptor? TryParse(string text)
        {
            if (text is null || !text.StartsWith(Header, StringComparison.Ordinal)) return null;

            var fields = new List<string>();
            int i = Header.Length;
            while (i < text.Length)
            {
                if (text[i] != '|') return null;
                int colon = text.IndexOf(':', i + 1);
                if (colon < 0) return null;
                // NumberStyles.None rejects signs and spaces, so the length is always a
                // non-negative run of digits.
                if (!int.TryParse(text.AsSpan(i + 1, colon - i - 1),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int len)) return null;
                int start = colon + 1;
                // Checks that the field fits within the text; a length that runs past the end
                // rejects the whole descriptor.
                if (start + len > text.Length) return null;
                fields.Add(text.Substring(start, len));
                i = start + len;
            }
            // Eleven fields, in the order ToCanonicalText writes them.
            if (fields.Count != 11) return null;

            try
            {
                return new AuditArchiveDescriptor
                {
                    DatabaseInstanceId = fields[0],
                    FromSeq = long.Parse(fields[1], CultureInfo.InvariantCulture),
                    ToSeq = long.Parse(fields[2], CultureInfo.InvariantCulture),
                    RowCount = int.Parse(fields[3], CultureInfo.InvariantCulture),
                    FirstPrevHash = fields[4],
                    LastRowHash = fields[5],
                    PlaintextHash = fields[6],
                    FileHash = fields[7],
                    FileReference = fields[8],
                    PreviousDescriptorHash = fields[9],
                    WrittenAtUtc = DateTime.Parse(fields[10], CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind),
                };
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A block of audit rows to archive, with its sequence range and chain hashes.
    /// </summary>
    public sealed record AuditArchiveBlock(
        long FromSeq,
        long ToSeq,
        string FirstPrevHash,
        string LastRowHash,
        IReadOnlyList<string> Rows);

    /// <summary>
    /// The result of an archive write: the file reference and its descriptor.
    /// </summary>
    public sealed record AuditArchiveReceipt(string Reference, AuditArchiveDescriptor Descriptor);
}
