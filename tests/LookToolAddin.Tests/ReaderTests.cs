/*
 * Tests TableGenService.ReadTable on the Scratch workbook (Item/Qty in A1:B3, B2 red, A1:B1 bold)
 * and on delimited text files. The workbook test checks the used range, boldness, fill colour, a
 * merge's anchor and covered cell, and sheet- and workbook-scoped names. It also checks that an
 * unknown name falls back to the used range. The text test checks csv quoting and tab splitting.
 */
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace LookToolAddin.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes into its own folder.
        /// </summary>
        private readonly Scratch _scratch = new Scratch();

        [Fact]
        public void ReadTable_ReadsAWorkbookThroughClosedXmlWithMergesColoursAndNamedRegions()
        {
            string path = _scratch.WriteWorkbook("doors.xlsx", wb =>
            {
                IXLWorksheet sheet = wb.Worksheet("Sheet1");
                sheet.Cell("A4").Value = "Total";
                sheet.Range("A4:B4").Merge();
                sheet.DefinedNames.Add("Quantities", sheet.Range("B2:B3"));
                wb.DefinedNames.Add("Header", sheet.Range("A1:B1"));
            });

            // Row 4, added above, widens the used range to A1:B4: four rows of two columns.
            TableData table = TableGenService.ReadTable(path, "Sheet1", "<Used Range>");

            Assert.Equal(4, table.Rows.Count);
            Assert.Equal(2, table.ColumnCount);
            Assert.Equal(2, table.ColumnWidths.Count);
            Assert.Equal(4, table.RowHeights.Count);
            Assert.True(table.Rows[0][0].Bold);
            Assert.False(table.Rows[1][0].Bold);
            // The red fill Scratch puts on B2 comes back as the RGB integer 0xFF0000; an unfilled
            // cell gives null.
            Assert.Equal(0xFF0000, table.Rows[1][1].BackgroundRgb);
            Assert.Null(table.Rows[1][0].BackgroundRgb);
            TableCellData anchor = table.Rows[3][0], covered = table.Rows[3][1];
            Assert.True(anchor.IsMerged && anchor.IsMergeAnchor);
            // Zero-based values for the merge A4:B4: first row 3, first column 0, one row high and
            // two columns wide. Its covered cell B4 reads as empty text.
            Assert.Equal(new[] { 3, 0, 1, 2 }, new[] { anchor.MergeFirstRow, anchor.MergeFirstColumn, anchor.RowSpan, anchor.ColumnSpan });
            Assert.Equal("Total", anchor.Text);
            Assert.True(covered.IsMerged && !covered.IsMergeAnchor);
            Assert.Equal("", covered.Text);

            TableData named = TableGenService.ReadTable(path, "Sheet1", "Quantities");
            // The sheet name covers B2:B3, one cell per row: the number 2 and the blank B3.
            Assert.Equal(new[] { "2", "" }, named.Rows.Select(r => Assert.Single(r).Text));
            Assert.Equal(0xFF0000, named.Rows[0][0].BackgroundRgb);
            // A workbook-scoped name is addressed with "<Workbook>" in place of a sheet.
            Assert.Equal(new[] { "Item", "Qty" }, Assert.Single(TableGenService.ReadTable(path, "<Workbook>", "Header").Rows).Select(c => c.Text));
            // An unknown name falls back to the used range, which has four rows.
            Assert.Equal(4, TableGenService.ReadTable(path, "Sheet1", "NoSuchName").Rows.Count);
        }

        [Fact]
        public void ReadTable_SplitsCsvOnCommasAndOtherFilesOnTabs()
        {
            // A quoted comma stays inside its field, a doubled quote becomes one quote, and the
            // trailing comma adds a third, empty cell.
            string csv = _scratch.WriteText("notes.csv", "Name,Note\n\"Smith, John\",\"He said \"\"hi\"\"\",\n");
            TableData table = TableGenService.ReadTable(csv);
            Assert.Equal(new[] { "Smith, John", "He said \"hi\"", "" }, table.Rows[1].Select(c => c.Text));

            // A .tsv splits on tabs only, so "b,c" stays whole. The empty and whitespace-only
            // lines are dropped, leaving two rows. The short row "e" is padded to the three
            // columns of the widest row with the shared TableCellData.Empty instance.
            string tsv = _scratch.WriteText("notes.tsv", "a\tb,c\td\n\n   \ne\n");
            table = TableGenService.ReadTable(tsv);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(3, table.ColumnCount);
            Assert.Equal(new[] { "a", "b,c", "d" }, table.Rows[0].Select(c => c.Text));
            Assert.Equal(new[] { "e", "", "" }, table.Rows[1].Select(c => c.Text));
            Assert.Same(TableCellData.Empty, table.Rows[1][2]);
        }
    }
}
