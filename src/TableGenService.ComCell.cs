/*
 * Builds a TableCellData record from one late-bound COM cell by passing each of its formatting
 * values through a converter, then adds merge details based on the given base position and table
 * size.
 */
namespace LookToolAddin
{
    internal partial class TableGenService
    {
        /// <summary>
        /// Each cell member is bound at run time through dynamic, so a missing member fails only
        /// when the initializer evaluates it.
        /// </summary>
        private static TableCellData GetComCellData(dynamic cell, int baseRow, int baseColumn, int rowCount, int columnCount)
        {
            TableCellData data = new TableCellData
            {
                Text = GetComCellText(cell),
                BackgroundRgb = GetComOleColor(cell.Interior.Color),
                TextRgb = GetComOleColor(cell.Font.Color),
                HorizontalAlignment = GetComHorizontalAlignment(cell.HorizontalAlignment),
                VerticalAlignment = GetComVerticalAlignment(cell.VerticalAlignment),
                TextOrientation = GetComTextOrientation(cell.Orientation),
                Bold = SafeComBool(cell.Font.Bold),
                Italic = SafeComBool(cell.Font.Italic),
                Underline = GetComUnderline(cell.Font.Underline),
                ScheduleTextSize = GetComFontSize(cell.Font.Size),
                FontName = GetComFontName(cell.Font.Name)
            };
            // Merge data is added after the record is built.
            ApplyComMergeData(cell, data, baseRow, baseColumn, rowCount, columnCount);
            // Returns the same object ApplyComMergeData received, so any merge fields it set are
            // included.
            return data;
        }
    }
}
