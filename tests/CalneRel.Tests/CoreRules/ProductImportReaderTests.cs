/*
 * Feeds a semicolon-delimited CSV through ProductImportReader.ReadCsv and checks its quoting
 * rules. A quoted cell keeps its semicolon, a doubled quote becomes one quote, and a quoted line
 * break stays inside the cell. The header is counted as a row.
 */
using System.Text;
using CalneRel.Core.Catalog;

namespace CalneRel.Tests.CoreRules;

public class ProductImportReaderTests
{
    [Fact]
    public void ReadCsv_KeepsQuotedDelimitersQuotesAndLineBreaksInsideOneCell()
    {
        var csv = "Name;Price\n\"Kafe; e madhe\";1,50\n\"Ujë \"\"Rugove\"\"\";0,80\n\"Dy\nrreshta\";2\n";
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(csv));

        var table = ProductImportReader.ReadCsv(stream, "products.csv");

        // Five physical lines make four rows: header plus three records, the last spanning two
        // lines.
        Assert.Equal(4, table.Rows.Count);
        Assert.Equal(new[] { "Kafe; e madhe", "1,50" }, table.Rows[1].Cells);
        Assert.Equal("Ujë \"Rugove\"", table.Rows[2].Cells[0]);
        Assert.Equal("Dy\nrreshta", table.Rows[3].Cells[0]);
        // The split record is numbered 4, the line on which it starts.
        Assert.Equal(4, table.Rows[3].RowNumber);
    }
}
