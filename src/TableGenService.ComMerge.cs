using System;
using System.Runtime.InteropServices;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        /// <summary>
        /// Records one cell's merged block relative to the table origin (baseRow, baseColumn),
        /// clipped to rowCount by columnCount, and blanks text of non-anchor cells; any automation
        /// failure leaves data as already set.
        /// </summary>
        private static void ApplyComMergeData(dynamic cell, TableCellData data, int baseRow, int baseColumn, int rowCount, int columnCount)
        {
            dynamic mergeArea = null;
            try
            {
                if (!SafeComBool(cell.MergeCells))
                {
                    return;
                }
                mergeArea = cell.MergeArea;
                int r = Convert.ToInt32(mergeArea.Row) - baseRow;
                int s = Convert.ToInt32(mergeArea.Column) - baseColumn;
                int x = Convert.ToInt32(mergeArea.Rows.Count);
                int y = Convert.ToInt32(mergeArea.Columns.Count);
                // A block starting outside the table leaves data untouched.
                if (r < 0 || s < 0 || r >= rowCount || s >= columnCount)
                {
                    return;
                }
                data.MergeFirstRow = r;
                data.MergeFirstColumn = s;
                // Span is clipped to the table edge and kept at least 1, e.g. a 5-row merge
                // starting at table row 8 of 10 gives RowSpan 2.
                data.RowSpan = Math.Max(1, Math.Min(x, rowCount - r));
                data.ColumnSpan = Math.Max(1, Math.Min(y, columnCount - s));
                data.IsMerged = data.RowSpan > 1 || data.ColumnSpan > 1;
                // Only the top-left cell keeps its text.
                data.IsMergeAnchor = r == Convert.ToInt32(cell.Row) - baseRow && s == Convert.ToInt32(cell.Column) - baseColumn;
                if (!data.IsMergeAnchor)
                {
                    data.Text = string.Empty;
                }
            }
            catch
            {
            }
            finally
            {
                // Released here so each call frees its own MergeArea reference even when a read
                // throws.
                if (mergeArea != null)
                {
                    Marshal.ReleaseComObject(mergeArea);
                }
            }
        }
    }
}
