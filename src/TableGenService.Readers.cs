/*
 * Reads tabular content into TableData, either from an Excel workbook through ClosedXML or from
 * comma- or tab-delimited text, and offers small helpers for late-bound COM rows and columns, cell
 * text and view names. The Excel path picks a named range or the used range, then builds each
 * cell's text, colours, alignment, font and merge span. It also converts worksheet row heights and
 * column widths into feet, clamped to fixed millimetre limits. Both readers pad short rows with
 * TableCellData.Empty so that every row holds ColumnCount cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ClosedXML.Excel;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        /// <summary>
        /// Converts the row's height in points to feet within 4 to 35 mm, and falls back to the
        /// drafting row height if reading fails. The row is released in the finally block, so the
        /// caller must not use it afterwards.
        /// </summary>
        private static double GetComRowHeight(dynamic row)
        {
            try
            {
                return PointsToFeet(Convert.ToDouble(row.RowHeight), 4, 35);
            }
            catch
            {
                return RenderSettings.DraftingRowHeightFeet;
            }
            finally
            {
                ReleaseComObject(row);
            }
        }

        private static double GetComColumnWidth(dynamic column)
        {
            try
            {
                // ColumnWidth is measured in characters. The next lines turn it into pixels using
                // a 7-pixel character width, then into millimetres at 96 DPI, then into feet.
                double width = Convert.ToDouble(column.ColumnWidth);
                // For example, a width of 8.43 gives (2158.08 + 128) / 256 * 7 ≈ 62.5 px, which is
                // ≈ 16.5 mm and ≈ 0.054 ft.
                double pixels = ((256 * width) + 128) / 256 * 7;
                double mm = pixels / 96 * 25.4;
                // Clamps the width to 5–180 mm, so hidden columns and very wide columns still give
                // a usable width.
                mm = Math.Max(5, Math.Min(180, mm));
                return mm / 304.8;
            }
            catch
            {
                // Any failure to read or convert the width falls back to the minimum column width
                // from the render settings.
                return RenderSettings.MinColumnWidthFeet;
            }
            finally
            {
                ReleaseComObject(column);
            }
        }

        /// <summary>
        /// Uses 72 points per inch, 25.4 mm per inch and 304.8 mm per foot. For example, 15 pt is
        /// about 5.29 mm, which stays inside 4–35 mm and returns about 0.0174 ft.
        /// </summary>
        private static double PointsToFeet(double points, double minimumMm, double maximumMm)
        {
            double mm = points * 25.4 / 72;
            mm = Math.Max(minimumMm, Math.Min(maximumMm, mm));
            return mm / 304.8;
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime-callable-wrapper reference at once. Non-COM
        /// values and null are ignored, and any exception is swallowed so cleanup never throws.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            try
            {
                if (value != null && Marshal.IsComObject(value))
                    Marshal.FinalReleaseComObject(value);
            }
            catch
            {
            }
        }

        private static TableData ReadExcelTableWithClosedXml(string path, string worksheetName, string regionName)
        {
            using (XLWorkbook workbook = new XLWorkbook(path))
            {
                // A named region takes priority. Otherwise the code uses the used range of the
                // named worksheet, or of the first worksheet when that name is blank or not found.
                IXLRange range = TryGetNamedRange(workbook, worksheetName, regionName);
                if (range == null)
                {
                    IXLWorksheet worksheet = !string.IsNullOrWhiteSpace(worksheetName) &&
                        workbook.Worksheets.Contains(worksheetName)
                            ? workbook.Worksheet(worksheetName)
                            : workbook.Worksheets.First();
                    range = worksheet.RangeUsed();
                }

                TableData data = new TableData();
                // A worksheet with no used cells yields an empty TableData with zero columns.
                if (range == null)
                    return data;

                // The range's top-left address is passed to every cell so that merge positions
                // become offsets relative to the range.
                int firstRow = range.RangeAddress.FirstAddress.RowNumber;
                int firstColumn = range.RangeAddress.FirstAddress.ColumnNumber;
                foreach (IXLRangeRow row in range.Rows())
                {
                    List<TableCellData> cells = new List<TableCellData>();
                    foreach (IXLCell cell in row.Cells())
                        cells.Add(GetCellData(cell, firstRow, firstColumn, range.RowCount(), range.ColumnCount()));
                    data.Rows.Add(cells);
                    // Height comes from the whole worksheet row and uses the same 4–35 mm clamp as
                    // the COM reader.
                    data.RowHeights.Add(PointsToFeet(row.WorksheetRow().Height, 4, 35));
                }

                data.ColumnCount = data.Rows.Count == 0
                    ? 0
                    : data.Rows.Max(row => row.Count);
                foreach (IXLRangeColumn column in range.Columns())
                {
                    // Applies the same character-to-pixel-to-millimetre conversion and 5–180 mm
                    // clamp as GetComColumnWidth, so both sources give matching widths.
                    double width = column.WorksheetColumn().Width;
                    double pixels = ((256 * width) + 128) / 256 * 7;
                    double mm = pixels / 96 * 25.4;
                    mm = Math.Max(5, Math.Min(180, mm));
                    data.ColumnWidths.Add(mm / 304.8);
                }

                foreach (List<TableCellData> row in data.Rows)
                {
                    while (row.Count < data.ColumnCount)
                        row.Add(TableCellData.Empty);
                }

                return data;
            }
        }

        /// <summary>
        /// Returns null when no region is given or the "&lt;Used Range&gt;" choice is passed, which
        /// makes the caller fall back to the used range. A sheet-scoped name is checked before a
        /// workbook-scoped one, and only the first range of a name is used.
        /// </summary>
        private static IXLRange TryGetNamedRange(XLWorkbook workbook, string worksheetName, string regionName)
        {
            if (string.IsNullOrWhiteSpace(regionName) || regionName == "<Used Range>")
                return null;

            if (!string.IsNullOrWhiteSpace(worksheetName) && workbook.Worksheets.Contains(worksheetName))
            {
                IXLWorksheet worksheet = workbook.Worksheet(worksheetName);
                if (worksheet.DefinedNames.Contains(regionName))
                    return worksheet.DefinedName(regionName).Ranges.FirstOrDefault();
            }

            if (workbook.DefinedNames.Contains(regionName))
                return workbook.DefinedName(regionName).Ranges.FirstOrDefault();

            return null;
        }

        private static string GetCellText(IXLCell cell)
        {
            try
            {
                // Prefers the text as displayed with its number format, and falls back to the raw
                // string if formatting throws.
                return cell.GetFormattedString();
            }
            catch
            {
                return cell.GetString();
            }
        }

        private static TableCellData GetCellData(IXLCell cell, int baseRow, int baseColumn, int rowCount, int columnCount)
        {
            TableCellData data = new TableCellData
            {
                Text = GetCellText(cell),
                BackgroundRgb = GetClosedXmlColor(cell.Style.Fill.BackgroundColor),
                TextRgb = GetClosedXmlColor(cell.Style.Font.FontColor),
                HorizontalAlignment = GetClosedXmlAlignment(cell.Style.Alignment.Horizontal),
                VerticalAlignment = GetClosedXmlVerticalAlignment(cell.Style.Alignment.Vertical),
                TextOrientation = GetClosedXmlTextOrientation(cell.Style.Alignment.TextRotation),
                Bold = cell.Style.Font.Bold,
                Italic = cell.Style.Font.Italic,
                Underline = cell.Style.Font.Underline != XLFontUnderlineValues.None,
                ScheduleTextSize = ExcelFontPointsToScheduleTextSize(cell.Style.Font.FontSize),
                FontName = cell.Style.Font.FontName
            };
            // Merge data is applied after the text is set because cells that are not the merge
            // anchor have their text cleared.
            ApplyClosedXmlMergeData(cell, data, baseRow, baseColumn, rowCount, columnCount);
            return data;
        }

        private static void ApplyClosedXmlMergeData(IXLCell cell, TableCellData data, int baseRow, int baseColumn, int rowCount, int columnCount)
        {
            try
            {
                if (!cell.IsMerged())
                    return;

                IXLRange mergedRange = cell.MergedRange();
                // Offsets are relative to the range, so a merge that starts above or left of the
                // range gives a negative value and the cell keeps its default merge data.
                int mergeFirstRow = mergedRange.RangeAddress.FirstAddress.RowNumber - baseRow;
                int mergeFirstColumn = mergedRange.RangeAddress.FirstAddress.ColumnNumber - baseColumn;
                int mergedRows = mergedRange.RowCount();
                int mergedColumns = mergedRange.ColumnCount();
                if (mergeFirstRow < 0 || mergeFirstColumn < 0 || mergeFirstRow >= rowCount || mergeFirstColumn >= columnCount)
                    return;

                data.MergeFirstRow = mergeFirstRow;
                data.MergeFirstColumn = mergeFirstColumn;
                // Spans are clipped to the range. For example, a 4-row merge starting at relative
                // row 3 of a 5-row range gets RowSpan = min(4, 5 - 3) = 2.
                data.RowSpan = Math.Max(1, Math.Min(mergedRows, rowCount - mergeFirstRow));
                data.ColumnSpan = Math.Max(1, Math.Min(mergedColumns, columnCount - mergeFirstColumn));
                data.IsMerged = data.RowSpan > 1 || data.ColumnSpan > 1;
                data.IsMergeAnchor =
                    mergeFirstRow == cell.Address.RowNumber - baseRow &&
                    mergeFirstColumn == cell.Address.ColumnNumber - baseColumn;
                // Only the anchor cell keeps its text, so merged content appears once.
                if (!data.IsMergeAnchor)
                    data.Text = string.Empty;
            }
            catch
            {
            }
        }

        private static int? GetClosedXmlColor(XLColor color)
        {
            if (color == null)
                return null;

            try
            {
                System.Drawing.Color c = color.Color;
                // Empty or fully transparent colours count as no colour.
                if (c.IsEmpty || c.A == 0)
                    return null;
                // Pure white is also treated as no colour, so white fills and white text are left
                // unset.
                if (c.R == 255 && c.G == 255 && c.B == 255)
                    return null;
                // Packs the colour as 0xRRGGBB. For example, (255, 128, 0) gives 16711680 + 32768
                // + 0 = 16744448.
                return (c.R << 16) | (c.G << 8) | c.B;
            }
            catch
            {
                return null;
            }
        }

        private static string GetClosedXmlAlignment(XLAlignmentHorizontalValues alignment)
        {
            if (alignment == XLAlignmentHorizontalValues.Center)
                return "Center";
            if (alignment == XLAlignmentHorizontalValues.Right)
                return "Right";
            // Any other horizontal value, including General and Justify, maps to Left.
            return "Left";
        }

        private static string GetClosedXmlVerticalAlignment(XLAlignmentVerticalValues alignment)
        {
            if (alignment == XLAlignmentVerticalValues.Top)
                return "Top";
            if (alignment == XLAlignmentVerticalValues.Bottom)
                return "Bottom";
            // Any vertical value other than Top or Bottom maps to Middle.
            return "Middle";
        }

        private static int GetClosedXmlTextOrientation(int rotation)
        {
            // Only these three rotation values map to orientation 1. Every other angle maps to 0.
            if (rotation == 90 || rotation == 180 || rotation == 255)
                return 1;
            return 0;
        }

        private static TableData ReadDelimitedTable(string path)
        {
            Encoding encoding = new UTF8Encoding(true);
            string[] lines = File.ReadAllLines(path, encoding);
            // The delimiter depends only on the extension: .csv uses a comma, and any other
            // extension uses a tab.
            char delimiter = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                ? ','
                : '\t';
            TableData data = new TableData();

            foreach (string line in lines)
            {
                // Blank or whitespace-only lines are skipped, so they produce no rows.
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                data.Rows.Add(ParseDelimitedLine(line, delimiter).Select(value => new TableCellData { Text = value }).ToList());
            }

            // Rows can differ in field count, so the widest row sets ColumnCount and the shorter
            // rows are padded below.
            int columnCount = data.Rows.Count == 0
                ? 0
                : data.Rows.Max(row => row.Count);
            foreach (List<TableCellData> row in data.Rows)
            {
                while (row.Count < columnCount)
                    row.Add(TableCellData.Empty);
            }

            data.ColumnCount = columnCount;
            return data;
        }

        private static string GetDefaultWorksheetName(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Files that are not .xlsx or .xlsm use their file name as the sheet label. A workbook
            // that cannot be opened gets the "<First Worksheet>" placeholder.
            if (extension != ".xlsx" && extension != ".xlsm")
                return Path.GetFileName(path);

            try
            {
                using (XLWorkbook workbook = new XLWorkbook(path))
                {
                    return workbook.Worksheets.First().Name;
                }
            }
            catch
            {
                return "<First Worksheet>";
            }
        }

        /// <summary>
        /// Scans one character at a time with an in-quotes flag. A delimiter inside quotes is kept
        /// as text, and a doubled quote inside quotes becomes one literal quote. For example,
        /// a,"b,""c""",d gives a, b,"c" and d.
        /// </summary>
        private static List<string> ParseDelimitedLine(string line, char delimiter)
        {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // The index skips the second quote of a pair so it is not read again as a
                    // toggle.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == delimiter && !inQuotes)
                {
                    values.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // The last field is always added, so an empty line gives one empty field and a
            // trailing delimiter gives a trailing empty field.
            values.Add(current.ToString());
            return values;
        }

        private static string CleanCellText(string value)
        {
            // CR and LF are each replaced by a space before trimming, so "a\r\nb" becomes "a  b"
            // with two spaces. A null value becomes an empty string.
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string GetViewName(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            // A path with no usable file name gets "Imported Table" without the "TG - " prefix.
            if (string.IsNullOrWhiteSpace(name))
                return "Imported Table";

            // Each listed character is replaced with an underscore, and other characters are kept.
            foreach (char invalid in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '\'', '~' })
                name = name.Replace(invalid, '_');

            return "TG - " + name;
        }

        private static readonly Guid MetadataSchemaGuid = new Guid("A2B4E60A-9B58-49D4-9C13-7D3D7D8C5C12");
        /// <summary>
        /// Supplies the fallback row height and minimum column width that the COM readers return
        /// when reading fails.
        /// </summary>
        private static readonly TableGenRenderSettings RenderSettings = TableGenRenderSettings.ReferenceDefault;
    }
}
