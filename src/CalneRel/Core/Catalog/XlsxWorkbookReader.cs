/*
 * Turns one worksheet of an .xlsx zip package into rows of text cells. Read checks the format
 * through SpreadsheetFormat, opens the archive, lists sheet names from xl/workbook.xml, finds the
 * chosen sheet's part through the workbook relationships, loads shared strings and date-styled
 * formats, and then streams the sheet XML row by row. Every part is opened through
 * SpreadsheetFormat.OpenCapped and parsed with SpreadsheetFormat.SafeXml. The private readers
 * share one forward-only XmlReader, and each one reads only the subtree of the element it is
 * positioned on. Shared-string indices become their text, date-styled serials become ISO text, and
 * formula cells without a cached value stay empty with their column recorded.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CalneRel.Core.Catalog;

/// <summary>
/// Reads one worksheet of an .xlsx workbook with safe XML parsing. Cell values
/// are read as text; formula cells without a cached result are reported separately.
/// </summary>
public static class XlsxWorkbookReader
{
    /// <summary>Worksheet names from an XLSX package.</summary>
    public static IReadOnlyList<string> ListSheets(Stream bytes, string? fileName = null)
    {
        SpreadsheetFormat.ThrowIfUnsupported(bytes, fileName);
        // The using disposes the archive, but OpenZip passes leaveOpen, so the caller's stream
        // stays open.
        using var zip = OpenZip(bytes);
        SpreadsheetFormat.ThrowIfStrictOpenXml(zip);
        return ReadSheetNames(zip);
    }

    /// <summary>Reads one worksheet or the first one when <paramref name="sheetName"/> is empty.</summary>
    public static SpreadsheetTable Read(Stream bytes, string? sheetName = null, string? fileName = null)
    {
        SpreadsheetFormat.ThrowIfUnsupported(bytes, fileName);
        using var zip = OpenZip(bytes);
        SpreadsheetFormat.ThrowIfStrictOpenXml(zip);
        var names = ReadSheetNames(zip);
        if (names.Count == 0) throw new SpreadsheetFormatException("ImpFileNotSpreadsheet", "Workbook has no sheets.");
        // A null or blank name picks the first listed sheet. A given name is trimmed and matched
        // case-insensitively, so " data " finds "Data", though selected keeps the caller's casing.
        var selected = string.IsNullOrWhiteSpace(sheetName) ? names[0] : sheetName.Trim();
        if (!ContainsName(names, selected))
            throw new SpreadsheetFormatException("ImpFileNotSpreadsheet", "Sheet '" + selected + "' was not found.");
        // Shared strings and date styles are loaded before the sheet is read, because ReadRow
        // needs both while it streams cells.
        var shared = ReadSharedStrings(zip);
        var dateStyles = ReadDateStyles(zip);
        var path = SheetPath(zip, selected);
        var rows = ReadSheet(zip, path, shared, dateStyles);
        return new SpreadsheetTable(names, selected, rows);
    }

    private static ZipArchive OpenZip(Stream bytes)
    {
        try
        {
            // Rewinding makes the archive read from the start of the stream, so a non-seekable
            // stream fails here with NotSupportedException.
            bytes.Position = 0;
            return new ZipArchive(bytes, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException, which ZipArchive raises for a corrupt archive, is mapped
            // to the spreadsheet error. Other exceptions propagate unchanged.
            throw new SpreadsheetFormatException("ImpFileNotSpreadsheet", ex.Message);
        }
    }

    /// <summary>
    /// Collects the names in document order and skips any sheet with a blank name.
    /// </summary>
    private static IReadOnlyList<string> ReadSheetNames(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/workbook.xml");
        if (entry is null) throw new SpreadsheetFormatException("ImpFileNotSpreadsheet", "xl/workbook.xml missing.");
        var names = new List<string>();
        using var source = SpreadsheetFormat.OpenCapped(entry);
        using var reader = XmlReader.Create(source, SpreadsheetFormat.SafeXml);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
            {
                var name = reader.GetAttribute("name");
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
            }
        }
        return names;
    }

    private static bool ContainsName(IReadOnlyList<string> names, string selected)
    {
        foreach (var name in names)
            if (string.Equals(name, selected, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Resolves sheet name → xl/worksheets/sheetN.xml through the relationship.</summary>
    private static string SheetPath(ZipArchive zip, string sheetName)
    {
        var names = new List<(string name, string rid)>();
        // The null-forgiving operator relies on Read having called ReadSheetNames first, which
        // throws when this entry is missing.
        using (var source = SpreadsheetFormat.OpenCapped(zip.GetEntry("xl/workbook.xml")!))
        using (var reader = XmlReader.Create(source, SpreadsheetFormat.SafeXml))
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
                {
                    var name = reader.GetAttribute("name") ?? "";
                    // Looks up the attribute by the relationships namespace first, then by the
                    // literal qualified name.
                    var relationshipId = reader.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                              ?? reader.GetAttribute("r:id") ?? "";
                    names.Add((name, relationshipId));
                }
            }
        }

        string? rid = null;
        // The first case-insensitive name match wins. With no match, rid stays null and the
        // default path is returned.
        foreach (var (name, id) in names)
            if (string.Equals(name, sheetName, StringComparison.OrdinalIgnoreCase)) { rid = id; break; }

        var relEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
        if (relEntry is not null && !string.IsNullOrEmpty(rid))
        {
            using var source = SpreadsheetFormat.OpenCapped(relEntry);
            using var reader = XmlReader.Create(source, SpreadsheetFormat.SafeXml);
            while (reader.Read())
            {
                // workbook.xml.rels maps each relationship Id to a Target path relative to xl/.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship" && reader.GetAttribute("Id") == rid)
                {
                    var target = reader.GetAttribute("Target") ?? "worksheets/sheet1.xml";
                    // Normalises the target: "worksheets/sheet2.xml" becomes
                    // "xl/worksheets/sheet2.xml", and "/xl/worksheets/sheet2.xml" loses its
                    // leading slash.
                    target = target.Replace('\\', '/');
                    if (target.StartsWith('/')) target = target.TrimStart('/');
                    if (!target.StartsWith("xl/", StringComparison.Ordinal)) target = "xl/" + target.TrimStart('/');
                    return target;
                }
            }
        }
        // This path is used when there is no rels part, no id, or no matching Relationship.
        // ReadSheet throws if the part does not exist.
        return "xl/worksheets/sheet1.xml";
    }

    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        // With no shared-strings part, "s" cells keep their raw index text, because ReadCell
        // checks the index against the list's bounds.
        if (entry is null) return Array.Empty<string>();
        var list = new List<string>();
        using var source = SpreadsheetFormat.OpenCapped(entry);
        using var reader = XmlReader.Create(source, SpreadsheetFormat.SafeXml);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "si") continue;
            // The list position of each ⟨si⟩ is the index that "s" cells store.
            list.Add(ReadSharedStringItem(reader));
        }
        return list;
    }

    /// <summary>Concatenates every ⟨t⟩ inside one ⟨si⟩, including rich-text runs.</summary>
    private static string ReadSharedStringItem(XmlReader reader)
    {
        if (reader.IsEmptyElement) return "";
        var builder = new StringBuilder();
        var depth = reader.Depth;
        // The loop ends at the closing ⟨/si⟩. Any descendant ⟨t⟩ counts, whatever element wraps
        // it.
        while (reader.Read() && reader.Depth > depth)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
                builder.Append(ReadInnerText(reader));
        }
        return builder.ToString();
    }

    /// <summary>Set of cellXfs indices that use a built-in or custom date number format.</summary>
    private static HashSet<int> ReadDateStyles(ZipArchive zip)
    {
        var dateStyles = new HashSet<int>();
        var entry = zip.GetEntry("xl/styles.xml");
        if (entry is null) return dateStyles;

        var customFormats = new Dictionary<int, string>();
        var cellXfs = new List<int>();
        // section holds the name of the current depth-1 child of the root, so ⟨xf⟩ entries under
        // cellStyleXfs are not counted as cell styles.
        var section = "";
        using (var source = SpreadsheetFormat.OpenCapped(entry))
        using (var reader = XmlReader.Create(source, SpreadsheetFormat.SafeXml))
        {
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (reader.Depth == 1) section = reader.LocalName;
                if (reader.LocalName == "numFmt")
                {
                    if (int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                        customFormats[id] = reader.GetAttribute("formatCode") ?? "";
                }
                else if (reader.LocalName == "xf" && reader.Depth > 1 && section == "cellXfs")
                {
                    var idText = reader.GetAttribute("numFmtId");
                    // An xf without a parsable numFmtId counts as 0, so each list position still
                    // matches the cell s attribute.
                    cellXfs.Add(int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0);
                }
            }
            for (var i = 0; i < cellXfs.Count; i++)
            {
                var id = cellXfs[i];
                // Example: cellXfs numFmtIds [0, 14, 164], with custom 164 = "dd/mm/yyyy", give
                // the date style set {1, 2}.
                if (IsBuiltInDate(id)) { dateStyles.Add(i); continue; }
                if (customFormats.TryGetValue(id, out var code) && LooksLikeDate(code)) dateStyles.Add(i);
            }
        }
        return dateStyles;
    }

    /// <summary>Built-in date / time / date-time number format identifiers (ECMA-376).</summary>
    private static bool IsBuiltInDate(int numFmtId) => numFmtId is 14 or 15 or 16 or 17 or 18 or 19 or 20 or 21 or 22
        or 27 or 30 or 36 or 45 or 46 or 47;

    private static bool LooksLikeDate(string formatCode)
    {
        // Bracketed colours, locales and conditions and quoted text are dropped first; the elapsed
        // [h], [mm] and [ss] stay.
        var code = Regex.Replace(formatCode, "\\[(?![hmsHMS]+\\])[^\\]]*\\]|\"[^\"]*\"", "").ToLowerInvariant();
        // An m alone counts only next to h, d or y, so "mm:ss" is not treated as a date.
        return code.Contains('d') || code.Contains('y') || (code.Contains('m') && (code.Contains('h') || code.Contains('d') || code.Contains('y')));
    }

    /// <summary>Reads every non-empty row of the worksheet at <paramref name="path"/>.</summary>
    private static IReadOnlyList<SpreadsheetRow> ReadSheet(ZipArchive zip, string path, IReadOnlyList<string> shared,
        HashSet<int> dateStyles)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) throw new SpreadsheetFormatException("ImpFileNotSpreadsheet", path + " missing.");
        var rows = new List<SpreadsheetRow>();
        using var source = SpreadsheetFormat.OpenCapped(entry);
        using var reader = XmlReader.Create(source, SpreadsheetFormat.SafeXml);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row")
            {
                // ReadRow returns null for a self-closing row or one with no parsable cells. Such
                // rows are dropped, so list positions can differ from sheet row numbers.
                var row = ReadRow(reader, shared, dateStyles);
                if (row is not null) rows.Add(row);
            }
        }
        return rows;
    }

    private static SpreadsheetRow? ReadRow(XmlReader reader, IReadOnlyList<string> shared, HashSet<int> dateStyles)
    {
        // A missing or unparsable r attribute gives row number 0.
        var number = int.TryParse(reader.GetAttribute("r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var cells = new List<string>();
        var formulas = new List<int>();
        // The depth is taken while the reader is still on ⟨row⟩, so the loop stops only at this
        // row's own end tag.
        var depth = reader.Depth;
        if (reader.IsEmptyElement) return null;
        while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row" && reader.Depth == depth))
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "c") continue;
            // The attributes are read before ReadCell, because ReadCell moves the reader past the
            // ⟨c⟩ start tag.
            var reference = reader.GetAttribute("r");
            // A cell whose reference does not parse is skipped. col indexes cells directly.
            if (!SpreadsheetCellRef.TryParse(reference, out var col, out _)) continue;
            var type = reader.GetAttribute("t") ?? "";
            var styleAttr = reader.GetAttribute("s");
            var (value, isFormula) = ReadCell(reader, type, shared);
            if (isFormula)
            {
                // A formula cell with no cached value gives an empty cell and also has its column
                // listed in formulas.
                EnsureSize(cells, col);
                cells[col] = "";
                formulas.Add(col);
                continue;
            }
            // ⟨v⟩ in a date-styled cell is a serial number; convert it to an ISO date or time.
            if (styleAttr is not null && int.TryParse(styleAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var style)
                && dateStyles.Contains(style) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
                value = DateFromSerial(serial);
            EnsureSize(cells, col);
            // If a column appears twice, the later cell overwrites the earlier one.
            cells[col] = value;
        }
        return cells.Count == 0 && formulas.Count == 0 ? null : new SpreadsheetRow(number, cells, formulas);
    }

    /// <summary>
    /// Pads sparse rows: a row holding only a value at col 2 becomes ["", "", value].
    /// </summary>
    private static void EnsureSize(List<string> cells, int column)
    {
        while (cells.Count <= column) cells.Add("");
    }

    private static (string Value, bool IsFormula) ReadCell(XmlReader reader, string type, IReadOnlyList<string> shared)
    {
        // A self-closing ⟨c/⟩ has no children, so it yields an empty, non-formula value.
        if (reader.IsEmptyElement) return ("", false);
        var depth = reader.Depth;
        string? v = null;
        var hasFormula = false;
        var inlineText = "";
        // The loop ends on this cell's end tag, which leaves ReadRow's loop ready for the next
        // sibling.
        while (reader.Read() && reader.Depth > depth)
        {
            if (reader.NodeType != XmlNodeType.Element) continue;
            switch (reader.LocalName)
            {
                case "v":
                    v = ReadInnerText(reader);
                    break;
                case "f":
                    hasFormula = true;
                    // A self-closing formula element has no body to skip.
                    if (!reader.IsEmptyElement) ReadInnerText(reader);
                    break;
                case "is":
                    inlineText = ReadInline(reader);
                    break;
            }
        }
        // For inlineStr cells the ⟨is⟩ text wins, even if a ⟨v⟩ is present.
        if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase)) return (inlineText, false);
        // A formula with a cached ⟨v⟩ falls through and is returned as an ordinary value.
        if (hasFormula && v is null) return ("", true);
        if (v is null) return ("", false);
        // A non-numeric or out-of-range index returns the raw ⟨v⟩ text.
        if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx)
            && idx >= 0 && idx < shared.Count)
            return (shared[idx], false);
        return (v, false);
    }

    /// <summary>Inline string container = &lt;is&gt;&lt;t&gt;…&lt;/t&gt;&lt;/is&gt;.</summary>
    private static string ReadInline(XmlReader reader)
    {
        var builder = new StringBuilder();
        var depth = reader.Depth;
        if (reader.IsEmptyElement) return "";
        while (reader.Read() && reader.Depth > depth)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
                builder.Append(ReadInnerText(reader));
        }
        return builder.ToString();
    }

    private static string ReadInnerText(XmlReader reader)
    {
        // This check is needed because a self-closing element has no end tag, so the depth loop
        // below would read past it.
        if (reader.IsEmptyElement) return "";
        var builder = new StringBuilder();
        var depth = reader.Depth;
        while (reader.Read() && reader.Depth > depth)
        {
            // Concatenates text, CDATA and significant whitespace from every descendant node.
            if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.SignificantWhitespace)
                builder.Append(reader.Value);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Serial day (1900 system with the Lotus leap-year bug that Excel keeps) → yyyy-MM-dd, with
    /// HH:mm:ss after it when the serial holds a time of day, or HH:mm:ss alone from 0 to below day 1.
    /// </summary>
    private static string DateFromSerial(double serial)
    {
        try
        {
            // FromOADate throws for serials outside its range, and the catch then returns the
            // serial as invariant text.
            var date = DateTime.FromOADate(serial);
            // Examples: 0.5 gives "12:00:00", and a whole serial such as 45000 gives a date only.
            // 45000.25 adds " 06:00:00". A negative serial is formatted as a date.
            var format = serial is >= 0 and < 1 ? "HH:mm:ss" : date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss";
            return date.ToString(format, CultureInfo.InvariantCulture);
        }
        catch
        {
            return serial.ToString(CultureInfo.InvariantCulture);
        }
    }
}
