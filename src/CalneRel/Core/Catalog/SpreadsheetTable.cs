/*
 * Holds one parsed sheet. SpreadsheetTable lists the sheet names, the chosen sheet and its rows.
 * Each SpreadsheetRow keeps its cell texts by column position and the columns whose formula had no
 * cached value.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace CalneRel.Core.Catalog
{
    public sealed class SpreadsheetRow
    {
        public SpreadsheetRow(
            int rowNumber,
            IReadOnlyList<string> cells,
            IReadOnlyList<int> formulaUncachedColumns)
        {
            RowNumber = rowNumber;
            Cells = cells;
            FormulaUncachedColumns = formulaUncachedColumns;
        }

        /// <summary>
        /// The validator treats 0 or less as absent and uses the row's list position instead.
        /// </summary>
        public int RowNumber { get; }

        public IReadOnlyList<string> Cells { get; }

        /// <summary>Columns that had &lt;f&gt; but no literal cached value (never a silent 0).</summary>
        public IReadOnlyList<int> FormulaUncachedColumns { get; }

        /// <summary>
        /// Any such column makes the validator reject the whole row.
        /// </summary>
        public bool HasUncachedFormula => FormulaUncachedColumns.Count > 0;
    }

    public sealed class SpreadsheetTable
    {
        public SpreadsheetTable(
            IReadOnlyList<string> sheetNames,
            string selectedSheet,
            IReadOnlyList<SpreadsheetRow> rows)
        {
            SheetNames = sheetNames;
            SelectedSheet = selectedSheet;
            Rows = rows;
        }

        public IReadOnlyList<string> SheetNames { get; }

        public string SelectedSheet { get; }

        public IReadOnlyList<SpreadsheetRow> Rows { get; }
    }
}
