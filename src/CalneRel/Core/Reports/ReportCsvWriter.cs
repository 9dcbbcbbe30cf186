/*
 * Builds report CSV text in a StringBuilder: the manifest header lines first, then five sections,
 * each opened by a "#" line and a SEKSIONI row, followed by a column-header row and data rows.
 * Every line ends in CRLF, every cell goes through one quoting function, and numbers use fixed
 * invariant-culture formats, so the same data gives the same string. WriteTable reuses the same
 * row and quoting logic for any table, with no sections or manifest.
 */
using System.Globalization;
using System.Text;

namespace CalneRel.Core.Reports
{
    /// <summary>
    /// Deterministic CSV serialisation of a report — identical bytes for an
    /// identical <see cref="ReportExportData"/>. Albanian-labelled sections,
    /// invariant culture. The <paramref name="data"/>.<see cref="ReportExportData.Manifest"/>
    /// header lines are emitted first.
    /// </summary>
    public static class ReportCsvWriter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Section labels and column headers (Albanian).
        public const string ColTreguesi = "Treguesi";
        public const string SecSummary = "Përmbledhje";
        public const string SecByDay = "Shitjet sipas ditës";
        public const string SecTopProducts = "Produktet kryesore";
        public const string SecPayments = "Mënyrat e pagesës";
        public const string SecByHour = "Shitjet sipas orës";

        public static string Write(ReportExportData data)
        {
            if (data == null) throw new System.ArgumentNullException(nameof(data));
            var sb = new StringBuilder();

            // Manifest lines are appended as they are, without the quoting that Row applies to
            // cells.
            foreach (var line in data.Manifest.ToCsvHeaderLines())
                sb.Append(line).Append("\r\n");

            Section(sb, SecSummary);
            // Row lengths vary between sections, four cells here and three in the later sections,
            // and no padding is added.
            Row(sb, ColTreguesi, "Numri", "Shuma (€)", "TVSH (€)");
            Row(sb, "Shitje bruto", Num(data.Gross.Count), Money(data.Gross.Amount), Money(data.Gross.Tax));
            Row(sb, "Në pritje (nën-bashkësi)", Num(data.Pending.Count), Money(data.Pending.Amount), "");
            Row(sb, "Kthime", Num(data.Returns.Count), Money(data.Returns.Amount), "");
            // The net row leaves the count and tax cells empty.
            Row(sb, "Neto", "", Money(data.NetRevenue), "");

            Section(sb, SecByDay);
            Row(sb, "Data", "Numri", "Shuma (€)");
            foreach (var r in data.ByDay)
                Row(sb, r.Date.ToString("yyyy-MM-dd", Inv), Num(r.Count), Money(r.Amount));

            Section(sb, SecTopProducts);
            Row(sb, "Kodi", "Emri", "Sasia", "Të ardhura (€)");
            foreach (var p in data.TopProducts)
                Row(sb, p.Code, p.Name, Qty(p.Quantity), Money(p.Revenue));

            Section(sb, SecPayments);
            Row(sb, "Metoda", "Numri", "Shuma (€)");
            foreach (var p in data.Payments)
                Row(sb, p.Method, Num(p.Count), Money(p.Amount));

            Section(sb, SecByHour);
            Row(sb, "Ora", "Numri", "Shuma (€)");
            // Hours are zero-padded to two digits, so 7 becomes "07".
            foreach (var h in data.ByHour)
                Row(sb, h.Hour.ToString("00", Inv), Num(h.Count), Money(h.Amount));

            return sb.ToString();
        }

        /// <summary>
        /// Generic table to CSV with the same CRLF + RFC-4180 quoting as
        /// <see cref="Write"/>. Callers supply already-final cell strings.
        /// </summary>
        public static string WriteTable(
            System.Collections.Generic.IReadOnlyList<string> headers,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<string>> rows)
        {
            if (headers == null) throw new System.ArgumentNullException(nameof(headers));
            if (rows == null) throw new System.ArgumentNullException(nameof(rows));
            var sb = new StringBuilder();
            // String arrays are passed straight to the params parameter, while other lists are
            // copied into an array first; the column counts of header and rows are not compared.
            Row(sb, headers as string[] ?? new System.Collections.Generic.List<string>(headers).ToArray());
            foreach (var r in rows)
                Row(sb, r as string[] ?? new System.Collections.Generic.List<string>(r).ToArray());
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, string name)
        {
            // Separator line before each section.
            sb.Append("#\r\n");
            Row(sb, "SEKSIONI", name);
        }

        /// <summary>
        /// Cells are separated by commas and the row ends in CRLF, so calling this with no cells
        /// writes just CRLF.
        /// </summary>
        private static void Row(StringBuilder sb, params string[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Csv(cells[i]));
            }
            sb.Append("\r\n");
        }

        /// <summary>
        /// Money always shows two decimals, so 12.5 becomes "12.50".
        /// </summary>
        private static string Money(decimal m) => m.ToString("F2", Inv);
        /// <summary>
        /// Quantity drops trailing zeros and keeps at most three decimals, so 2.500 becomes "2.5"
        /// and 1.23456 becomes "1.235".
        /// </summary>
        private static string Qty(decimal q) => q.ToString("0.###", Inv);
        private static string Num(long n) => n.ToString(Inv);

        private static readonly char[] QuoteTriggers = { ',', '"', '\r', '\n' };

        /// <summary>
        /// A cell containing a comma, quote, CR or LF is wrapped in quotes with inner quotes
        /// doubled, so a"b,c becomes "a""b,c". A null cell becomes empty.
        /// </summary>
        private static string Csv(string? s)
        {
            if (s == null) s = "";
            return s.IndexOfAny(QuoteTriggers) >= 0
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }
    }
}
