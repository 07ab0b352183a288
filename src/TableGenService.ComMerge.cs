/*
 * Reads a cell's COM merge area and records, relative to a window of rowCount by columnCount cells
 * starting at baseRow and baseColumn, where the merge starts, how far it spans inside the window,
 * and whether this cell is its anchor.
 */
using System;
using System.Runtime.InteropServices;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        private static void ApplyComMergeData(dynamic cell, TableCellData data, int baseRow, int baseColumn, int rowCount, int columnCount)
        {
            dynamic mergeArea = null;
            try
            {
                // Unmerged cells leave data unchanged.
                if (!SafeComBool(cell.MergeCells))
                {
                    return;
                }
                mergeArea = cell.MergeArea;
                // Offsets are relative to the window; a merge area at row 5 with baseRow 3 gives
                // 2.
                int mergeFirstRow = Convert.ToInt32(mergeArea.Row) - baseRow;
                int mergeFirstColumn = Convert.ToInt32(mergeArea.Column) - baseColumn;
                int mergedRows = Convert.ToInt32(mergeArea.Rows.Count);
                int mergedColumns = Convert.ToInt32(mergeArea.Columns.Count);
                // Merges starting outside the window are skipped without touching data.
                if (mergeFirstRow < 0 || mergeFirstColumn < 0 || mergeFirstRow >= rowCount || mergeFirstColumn >= columnCount)
                {
                    return;
                }
                data.MergeFirstRow = mergeFirstRow;
                data.MergeFirstColumn = mergeFirstColumn;
                // Spans are clipped to the window: a 4-row merge at offset 8 in a 10-row window
                // gives RowSpan 2.
                data.RowSpan = Math.Max(1, Math.Min(mergedRows, rowCount - mergeFirstRow));
                data.ColumnSpan = Math.Max(1, Math.Min(mergedColumns, columnCount - mergeFirstColumn));
                data.IsMerged = data.RowSpan > 1 || data.ColumnSpan > 1;
                data.IsMergeAnchor = mergeFirstRow == Convert.ToInt32(cell.Row) - baseRow && mergeFirstColumn == Convert.ToInt32(cell.Column) - baseColumn;
                if (!data.IsMergeAnchor)
                {
                    // Only the anchor cell keeps the merged text.
                    data.Text = string.Empty;
                }
            }
            catch
            {
            }
            finally
            {
                // Only the merge area is released here; the cell itself is not.
                if (mergeArea != null)
                {
                    Marshal.ReleaseComObject(mergeArea);
                }
            }
        }
    }
}
