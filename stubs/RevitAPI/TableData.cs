// A stand-in for Revit's API, not Revit: a schedule's table, its sections as grids of cells, and cell styles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType
    {
        Header,
        Body,
        Summary,
        Footer
    }

    public enum CellType
    {
        /// <summary>
        /// Only Text exists in this stub; Revit's CellType also has other values, such as
        /// Parameter.
        /// </summary>
        Text
    }

    public enum HorizontalAlignmentStyle
    {
        Left,
        Center,
        Right
    }

    public enum VerticalAlignmentStyle
    {
        Top,
        Middle,
        Bottom
    }

    /// <summary>A schedule's table: its header starts as one cell, the other sections empty.</summary>
    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> _sections = new Dictionary<SectionType, TableSectionData>
        {
            { SectionType.Header, new TableSectionData(1) },
            { SectionType.Body, new TableSectionData(0) },
            { SectionType.Summary, new TableSectionData(0) },
            { SectionType.Footer, new TableSectionData(0) }
        };

        public TableSectionData GetSectionData(SectionType sectionType) => _sections[sectionType];
    }

    public class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; internal set; }
        public int Left { get; internal set; }
        public int Bottom { get; internal set; }
        public int Right { get; internal set; }
    }

    /// <summary>
    /// A grid of cells numbered from 0. Rows and columns may be inserted at any index from the first
    /// to one past the last; the section keeps at least its minimum of rows and columns.
    /// </summary>
    public class TableSectionData
    {
        private class Cell
        {
            public CellType Type;
            public string Text = "";
            public TableCellStyle Style = new TableCellStyle();
        }

        private readonly int _minimum;
        private readonly List<List<Cell>> _rows = new List<List<Cell>>();
        private readonly List<double> _rowHeights = new List<double>();
        private readonly List<double> _columnWidths = new List<double>();
        private readonly List<TableMergedCell> _merges = new List<TableMergedCell>();

        internal TableSectionData(int minimum)
        {
            _minimum = minimum;
            for (int i = 0; i < minimum; i++) InsertColumn(0);
            for (int i = 0; i < minimum; i++) InsertRow(0);
        }

        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public bool HideSection { get; set; }
        public bool NeedsRefresh { get; set; }

        public int NumberOfRows
        {
            get { return _rows.Count; }
            set
            {
                while (_rows.Count < value) InsertRow(_rows.Count);
                while (_rows.Count > Math.Max(value, _minimum)) RemoveRow(_rows.Count - 1);
            }
        }

        public int NumberOfColumns
        {
            get { return _columnWidths.Count; }
            set
            {
                while (_columnWidths.Count < value) InsertColumn(_columnWidths.Count);
                while (_columnWidths.Count > Math.Max(value, _minimum)) RemoveColumn(_columnWidths.Count - 1);
            }
        }

        public bool IsValidRowNumber(int row) => row >= 0 && row < NumberOfRows;
        public bool IsValidColumnNumber(int column) => column >= 0 && column < NumberOfColumns;
        public bool CanInsertRow(int index) => index >= 0 && index <= NumberOfRows;
        public bool CanInsertColumn(int index) => index >= 0 && index <= NumberOfColumns;
        public bool CanRemoveRow(int row) => IsValidRowNumber(row) && NumberOfRows > _minimum;
        public bool CanRemoveColumn(int column) => IsValidColumnNumber(column) && NumberOfColumns > _minimum;

        public void InsertRow(int index)
        {
            if (!CanInsertRow(index)) throw new ArgumentException("The row cannot be inserted here.", nameof(index));
            _rows.Insert(index, Enumerable.Range(0, NumberOfColumns).Select(c => new Cell()).ToList());
            _rowHeights.Insert(index, 0.02);
            ShiftMerges(true, index, 1);
        }

        public void InsertColumn(int index)
        {
            if (!CanInsertColumn(index)) throw new ArgumentException("The column cannot be inserted here.", nameof(index));
            foreach (List<Cell> row in _rows) row.Insert(index, new Cell());
            _columnWidths.Insert(index, 0.1);
            ShiftMerges(false, index, 1);
        }

        public void RemoveRow(int row)
        {
            if (!CanRemoveRow(row)) throw new ArgumentException("The row cannot be removed.", nameof(row));
            _rows.RemoveAt(row);
            _rowHeights.RemoveAt(row);
            ShiftMerges(true, row, -1);
        }

        public void RemoveColumn(int column)
        {
            if (!CanRemoveColumn(column)) throw new ArgumentException("The column cannot be removed.", nameof(column));
            foreach (List<Cell> row in _rows) row.RemoveAt(column);
            _columnWidths.RemoveAt(column);
            ShiftMerges(false, column, -1);
        }

        public void SetCellType(int row, int column, CellType cellType) => At(row, column).Type = cellType;
        public void SetCellText(int row, int column, string text) => At(row, column).Text = text ?? "";
        public string GetCellText(int row, int column) => At(row, column).Text;
        public void SetCellStyle(int row, int column, TableCellStyle style) => At(row, column).Style = style;
        public TableCellStyle GetTableCellStyle(int row, int column) => At(row, column).Style;

        public void ClearCell(int row, int column)
        {
            Cell cell = At(row, column);
            cell.Text = "";
            cell.Style = new TableCellStyle();
        }

        public void SetColumnWidth(int column, double width)
        {
            CheckColumn(column);
            _columnWidths[column] = width;
        }

        public double GetColumnWidth(int column)
        {
            CheckColumn(column);
            return _columnWidths[column];
        }

        public void SetRowHeight(int row, double height)
        {
            CheckRow(row);
            _rowHeights[row] = height;
        }

        public double GetRowHeight(int row)
        {
            CheckRow(row);
            return _rowHeights[row];
        }

        /// <summary>Merges a block of cells; a block that overlaps an earlier merge replaces it.</summary>
        public void MergeCells(TableMergedCell mergedCell)
        {
            At(mergedCell.Top, mergedCell.Left);
            At(mergedCell.Bottom, mergedCell.Right);
            if (mergedCell.Bottom < mergedCell.Top || mergedCell.Right < mergedCell.Left) throw new ArgumentException("The merged block is empty.", nameof(mergedCell));
            _merges.RemoveAll(m => m.Top <= mergedCell.Bottom && mergedCell.Top <= m.Bottom && m.Left <= mergedCell.Right && mergedCell.Left <= m.Right);
            _merges.Add(new TableMergedCell(mergedCell.Top, mergedCell.Left, mergedCell.Bottom, mergedCell.Right));
        }

        /// <summary>The merged block that holds the cell, or the cell alone.</summary>
        public TableMergedCell GetMergedCell(int row, int column)
        {
            At(row, column);
            return _merges.FirstOrDefault(m => m.Top <= row && row <= m.Bottom && m.Left <= column && column <= m.Right)
                ?? new TableMergedCell(row, column, row, column);
        }

        private Cell At(int row, int column)
        {
            CheckRow(row);
            CheckColumn(column);
            return _rows[row][column];
        }

        private void CheckRow(int row)
        {
            if (!IsValidRowNumber(row)) throw new ArgumentException("Row " + row + " is outside the section.", nameof(row));
        }

        private void CheckColumn(int column)
        {
            if (!IsValidColumnNumber(column)) throw new ArgumentException("Column " + column + " is outside the section.", nameof(column));
        }

        /// <summary>
        /// Moves the merged blocks after an inserted or removed row or column; a block that loses
        /// one of its rows or columns is unmerged.
        /// </summary>
        private void ShiftMerges(bool rows, int index, int delta)
        {
            if (delta < 0) _merges.RemoveAll(m => rows ? m.Top <= index && index <= m.Bottom : m.Left <= index && index <= m.Right);
            foreach (TableMergedCell m in _merges)
            {
                if (rows && m.Top >= index) { m.Top += delta; m.Bottom += delta; }
                else if (rows && m.Bottom >= index) m.Bottom += delta;
                if (!rows && m.Left >= index) { m.Left += delta; m.Right += delta; }
                else if (!rows && m.Right >= index) m.Right += delta;
            }
        }
    }

    public class TableCellStyleOverrideOptions
    {
        public bool FontSize { get; set; }
        public bool FontColor { get; set; }
        public bool BackgroundColor { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool VerticalAlignment { get; set; }
        public bool TextOrientation { get; set; }
        public bool Font { get; set; }
        public bool Bold { get; set; }
        public bool Italics { get; set; }
        public bool Underline { get; set; }
    }

    public class TableCellStyle
    {
        public double TextSize { get; set; }
        public string FontName { get; set; }
        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }
        public bool IsFontUnderline { get; set; }
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
        public VerticalAlignmentStyle FontVerticalAlignment { get; set; } = VerticalAlignmentStyle.Middle;
        public int TextOrientation { get; set; }
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }

        /// <summary>The stand-in keeps every property that is set, whatever the options say.</summary>
        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions options)
        {
        }
    }
}
