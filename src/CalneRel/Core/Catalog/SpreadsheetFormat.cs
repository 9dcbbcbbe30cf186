/*
 * Screens a workbook before its contents are read. ThrowIfUnsupported refuses a legacy binary
 * .xls, by its leading bytes or its extension, and puts the stream position back where it found
 * it. ThrowIfStrictOpenXml refuses a workbook in the Strict namespace. OpenCapped copies a ZIP
 * entry into memory under a size cap. Every refusal is a SpreadsheetFormatException whose
 * MessageKey holds the localization key and whose Message holds a technical detail. SafeXml is the
 * shared reader setting for parsing entry XML.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace CalneRel.Core.Catalog
{
    /// <summary>An unsupported or unsafe workbook, with the localization key to show.</summary>
    public sealed class SpreadsheetFormatException : Exception
    {
        /// <summary>
        /// Localization key to show, such as one of the SpreadsheetFormat Error constants; the base
        /// Message carries the plain detail text.
        /// </summary>
        public string MessageKey { get; }

        public SpreadsheetFormatException(string messageKey, string detail)
            : base(detail)
        {
            MessageKey = messageKey;
        }
    }

    /// <summary>xls / strict rejection + safe workbook XML (no DTD, no external entities).</summary>
    public static class SpreadsheetFormat
    {
        public const string ErrorXlsBiff = "ImpFileXlsBiff";
        public const string ErrorStrictOpenXml = "ImpFileStrictOpenXml";
        public const string ErrorNotSpreadsheet = "ImpFileNotSpreadsheet";
        public const string ErrorTooLarge = "ImpFileTooLarge";

        /// <summary>Hard cap on bytes materialized from any one ZIP entry, as a defense against
        /// decompression bombs.</summary>
        public const int MaxUncompressedEntryBytes = 32 * 1024 * 1024; // 32 MB

        /// <summary>
        /// Compared against the first eight bytes of the stream by StartsWith.
        /// </summary>
        private static readonly byte[] OleMagic =
        {
            0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1,
        };

        public static void ThrowIfUnsupported(Stream bytes, string fileName)
        {
            // Seeking is needed because the method restores Position after peeking, so the caller
            // can read the same bytes again.
            if (!bytes.CanSeek)
            {
                throw new ArgumentException("A seekable stream is required.", nameof(bytes));
            }

            var position = bytes.Position;
            try
            {
                var head = new byte[8];
                var read = bytes.Read(head, 0, head.Length);
                // A stream shorter than eight bytes cannot match and goes on to the extension
                // test.
                if (read >= 8 && StartsWith(head, OleMagic))
                {
                    throw new SpreadsheetFormatException(
                        ErrorXlsBiff,
                        "BIFF .xls (OLE compound) is not XLSX.");
                }

                // Besides the byte check, the .xls extension alone is refused too.
                var ext = System.IO.Path.GetExtension(fileName ?? "").Trim().ToLowerInvariant();
                // The extension is trimmed and lowercased first, so ".XLS" is refused as well.
                if (ext == ".xls")
                {
                    throw new SpreadsheetFormatException(
                        ErrorXlsBiff,
                        "The .xls extension is BIFF, not XLSX.");
                }
            }
            finally
            {
                // Runs on the throw paths too, so the position is restored whether or not the file
                // is refused.
                bytes.Position = position;
            }
        }

        public static void ThrowIfStrictOpenXml(ZipArchive zip)
        {
            var workbook = zip.GetEntry("xl/workbook.xml");
            // A missing workbook part is not judged here; this method only tells Strict apart from
            // the transitional format.
            if (workbook == null)
            {
                return;
            }

            // The part goes through OpenCapped, so the size cap holds before any XML is parsed.
            using var xml = OpenCapped(workbook);
            using var reader = XmlReader.Create(xml, SafeXml);
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                var ns = reader.NamespaceURI ?? "";
                if (ns.StartsWith("http://purl.oclc.org/ooxml/", StringComparison.OrdinalIgnoreCase))
                {
                    throw new SpreadsheetFormatException(
                        ErrorStrictOpenXml,
                        "Strict Open XML workbooks are not this format.");
                }

                return; // first element decides
            }
        }

        /// <summary>Open a ZIP entry with the decompressed-size cap enforced, both from the
        /// declared length and while reading (malformed headers can lie about it).</summary>
        public static Stream OpenCapped(ZipArchiveEntry entry)
        {
            // Length is the size declared in the ZIP header. Refusing it early avoids allocating
            // for an entry that claims more than 32 MB, and it keeps the capacity cast below
            // within int range.
            if (entry.Length > MaxUncompressedEntryBytes)
            {
                throw new SpreadsheetFormatException(
                    ErrorTooLarge,
                    $"Entry '{entry.FullName}' exceeds the decompressed size cap.");
            }

            var inner = entry.Open();
            // Pre-sized from the declared length; Math.Max keeps the capacity from going below
            // zero.
            var capped = new MemoryStream(
                checked((int)Math.Max(0L, entry.Length)));
            using (inner)
            {
                var buffer = new byte[8192];
                var total = 0;
                int read;
                while ((read = inner.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // The running total is checked after each read, before that read's bytes are
                    // written. A header that understates the size is still stopped, and the memory
                    // stream never holds more than the cap.
                    if (total > MaxUncompressedEntryBytes)
                    {
                        throw new SpreadsheetFormatException(
                            ErrorTooLarge,
                            $"Entry '{entry.FullName}' exceeded the decompressed size cap while reading.");
                    }

                    capped.Write(buffer, 0, read);
                }
            }

            // Rewound so the caller reads from the start. The caller disposes the returned stream,
            // as ThrowIfStrictOpenXml does with using.
            capped.Position = 0;
            return capped;
        }

        /// <summary>
        /// Prefix comparison; a haystack shorter than the needle is no match.
        /// </summary>
        private static bool StartsWith(byte[] hay, byte[] needle)
        {
            if (hay.Length < needle.Length)
            {
                return false;
            }

            for (var i = 0; i < needle.Length; i++)
            {
                if (hay[i] != needle[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// With Prohibit, a document that carries a DTD makes the reader throw XmlException instead
        /// of being parsed. A null resolver means no external resource is fetched.
        /// </summary>
        public static XmlReaderSettings SafeXml { get; } = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true,
        };
    }
}
