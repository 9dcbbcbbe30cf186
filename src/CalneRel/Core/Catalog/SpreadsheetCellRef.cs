/*
 * Turns an A1-style reference such as "B3" into a 0-based column and 1-based row, returning false
 * instead of throwing on any shape it cannot read.
 */
using System;

namespace CalneRel.Core.Catalog
{
    /// <summary>Best-effort A1 cell reference parse.</summary>
    public static class SpreadsheetCellRef
    {
        /// <summary>Letters then 1-based row. Returns a 0-based column.</summary>
        public static bool TryParse(string reference, out int column, out int row)
        {
            column = 0;
            row = 0;
            if (string.IsNullOrWhiteSpace(reference))
            {
                return false;
            }

            var index = 0;
            var acc = 0;
            for (; index < reference.Length; index++)
            {
                var ch = char.ToUpperInvariant(reference[index]);
                // A non-letter such as a digit ends the column part, but a letter outside A–Z
                // after uppercasing rejects the whole reference.
                if (ch < 'A' || ch > 'Z')
                {
                    if (!(char.IsLetter(reference[index])))
                    {
                        break;
                    }

                    return false;
                }

                // Letters count in base 26 with A=1 and no zero digit: "B3" gives acc 2 and column
                // 1, and "AA10" gives 1*26+1 = 27 and column 26.
                acc = acc * 26 + (ch - 'A' + 1);
            }

            // No leading letters, or letters with no row digits after them, is not a reference.
            if (index == 0 || index >= reference.Length)
            {
                return false;
            }

            if (!int.TryParse(reference.AsSpan(index), out var nums) || nums < 1)
            {
                return false;
            }

            column = acc - 1;
            row = nums;
            return column >= 0;
        }
    }
}
