using System.Collections.Generic;

namespace LookToolAddin
{
    /// <summary>
    /// A table read from a spreadsheet or text file: rows of cells, with the row heights and column
    /// widths in feet where the reader knows them.
    /// </summary>
    internal class TableData
    {
        public List<List<TableCellData>> Rows { get; } = new List<List<TableCellData>>();
        public int ColumnCount { get; set; }
        public List<double> RowHeights { get; } = new List<double>();
        public List<double> ColumnWidths { get; } = new List<double>();
    }

    /// <summary>
    /// One cell: its text, colours as 0xRRGGBB (null for none), font and alignment, and the merged
    /// block it belongs to, counted from the table's first row and column.
    /// </summary>
    internal class TableCellData
    {
        public static readonly TableCellData Empty = new TableCellData { Text = string.Empty };

        public string Text { get; set; }
        public int? BackgroundRgb { get; set; }
        public int? TextRgb { get; set; }
        public string HorizontalAlignment { get; set; }
        public string VerticalAlignment { get; set; }
        public int TextOrientation { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public double? ScheduleTextSize { get; set; }
        public string FontName { get; set; }
        public bool IsMerged { get; set; }
        public bool IsMergeAnchor { get; set; }
        public int MergeFirstRow { get; set; }
        public int MergeFirstColumn { get; set; }
        public int RowSpan { get; set; } = 1;
        public int ColumnSpan { get; set; } = 1;
    }
}
