/*
 * Renders tabular data as Revit layout elements. Colored, masking, solid filled-region types serve
 * as cell backgrounds and are reused by color name, and rectangle loops mark out cell outlines.
 * Column widths and row heights come from explicit table values where valid, and otherwise from
 * RenderSettings estimates. Alignment strings map to Revit enums, and table files are routed to an
 * Excel or delimited reader by extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        private ElementId GetFilledRegionTypeId(int rgb)
        {
            // Each color gets one type, named by its six-digit hex value, so 0xFF8000 yields
            // "LookTool Cell Fill #FF8000". A later request for the same color finds this type by
            // a case-insensitive name match instead of duplicating again.
            string typeName = string.Format("LookTool Cell Fill #{0:X6}", rgb);
            FilledRegionType existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(type => type.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                return existing.Id;
            }

            // Any existing filled region type serves as the template, since the pattern, color and
            // masking are overwritten below. An empty document or a failed duplicate gives
            // InvalidElementId, which callers must handle.
            FilledRegionType baseType = new FilteredElementCollector(_doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();

            if (baseType == null)
            {
                return ElementId.InvalidElementId;
            }

            // Duplicating changes the document, so this needs an open Revit transaction.
            FilledRegionType duplicate = baseType.Duplicate(typeName) as FilledRegionType;
            if (duplicate == null)
            {
                return ElementId.InvalidElementId;
            }

            ElementId solidFill = GetSolidFillPatternId();
            // With no solid pattern in the document, the copy keeps whatever foreground pattern
            // the template had, tinted with the requested color.
            if (solidFill != ElementId.InvalidElementId)
            {
                duplicate.ForegroundPatternId = solidFill;
            }

            duplicate.ForegroundPatternColor = ToRevitColor(rgb);
            duplicate.IsMasking = true;
            return duplicate.Id;
        }

        private ElementId GetSolidFillPatternId()
        {
            FillPatternElement solid = new FilteredElementCollector(_doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill);

            return solid == null ? ElementId.InvalidElementId : solid.Id;
        }

        /// <summary>
        /// (x, y) is the top-left corner, and the rectangle extends right by width and down by
        /// height. The four edges run top, right, bottom, left, ending back at p1 so the loop is
        /// closed. A near-zero width or height would produce lines that Line.CreateBound rejects.
        /// </summary>
        private static CurveLoop CreateRectangleLoop(double x, double y, double width, double height)
        {
            XYZ p1 = new XYZ(x, y, 0);
            XYZ p2 = new XYZ(x + width, y, 0);
            XYZ p3 = new XYZ(x + width, y - height, 0);
            XYZ p4 = new XYZ(x, y - height, 0);

            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(p1, p2));
            loop.Append(Line.CreateBound(p2, p3));
            loop.Append(Line.CreateBound(p3, p4));
            loop.Append(Line.CreateBound(p4, p1));
            return loop;
        }

        private static Color ToRevitColor(int rgb)
        {
            // Unpacks 0xRRGGBB, so 0xFF8000 gives r=255, g=128, b=0. Bits above the low 24 are
            // dropped by the masks.
            byte r = (byte)((rgb >> 16) & 0xFF);
            byte g = (byte)((rgb >> 8) & 0xFF);
            byte b = (byte)(rgb & 0xFF);
            return new Color(r, g, b);
        }

        private static HorizontalTextAlignment GetTextAlignment(string value)
        {
            // Matching is exact and case-sensitive, so null, "right" or any unknown value falls
            // through to Left.
            if (value == "Right")
            {
                return HorizontalTextAlignment.Right;
            }

            if (value == "Center")
            {
                return HorizontalTextAlignment.Center;
            }

            return HorizontalTextAlignment.Left;
        }

        private static HorizontalAlignmentStyle GetScheduleTextAlignment(string value)
        {
            if (value == "Right")
            {
                return HorizontalAlignmentStyle.Right;
            }

            if (value == "Center")
            {
                return HorizontalAlignmentStyle.Center;
            }

            return HorizontalAlignmentStyle.Left;
        }

        private static VerticalAlignmentStyle GetScheduleVerticalAlignment(string value)
        {
            // Unrecognized or null values default to Middle, not Top.
            if (value == "Top")
            {
                return VerticalAlignmentStyle.Top;
            }

            if (value == "Bottom")
            {
                return VerticalAlignmentStyle.Bottom;
            }

            return VerticalAlignmentStyle.Middle;
        }

        private static double[] GetColumnWidths(TableData table)
        {
            // Explicit widths are used only when there is exactly one per column, and they are
            // still scaled. A count mismatch discards all of them and estimates every column.
            if (table.ColumnWidths != null && table.ColumnWidths.Count == table.ColumnCount)
            {
                return table.ColumnWidths.Select(width => RenderSettings.ScaleColumnWidth(width)).ToArray();
            }

            double[] widths = new double[table.ColumnCount];
            for (int col = 0; col < table.ColumnCount; col++)
            {
                int maxLength = 0;
                foreach (List<TableCellData> row in table.Rows)
                {
                    // Rows shorter than ColumnCount count as empty cells, which contribute a
                    // length of zero.
                    TableCellData cell = col < row.Count ? row[col] : TableCellData.Empty;
                    maxLength = Math.Max(maxLength, CleanCellText(cell.Text).Length);
                }

                // A longest cleaned text of 10 characters gives 10 × CharacterWidthFeet plus
                // padding on both sides. This is clamped to the min and max widths before scaling.
                double estimatedWidth = maxLength * RenderSettings.CharacterWidthFeet + RenderSettings.CellPaddingFeet * 2;
                estimatedWidth = Math.Max(
                    RenderSettings.MinColumnWidthFeet,
                    Math.Min(RenderSettings.MaxColumnWidthFeet, estimatedWidth));
                widths[col] = RenderSettings.ScaleColumnWidth(estimatedWidth);
            }

            return widths;
        }

        private static double GetRowHeight(TableData table, int rowIndex)
        {
            // A null list or an index outside RowHeights falls back to the drafting default.
            if (table.RowHeights != null && rowIndex >= 0 && rowIndex < table.RowHeights.Count)
            {
                return table.RowHeights[rowIndex];
            }

            return RenderSettings.DraftingRowHeightFeet;
        }

        private static double GetScheduleRowHeight(TableData table, int rowIndex)
        {
            // Schedule rows add RowPaddingFeet to the drafting height and never go below
            // ScheduleMinRowHeightFeet.
            return Math.Max(RenderSettings.ScheduleMinRowHeightFeet, GetRowHeight(table, rowIndex) + RenderSettings.RowPaddingFeet);
        }

        public static TableData ReadTable(string path, string worksheetName = null, string regionName = null)
        {
            // The extension is lowercased, so ".XLSX" also goes to the Excel reader. Every other
            // extension is parsed as delimited text.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".xlsx" || extension == ".xlsm")
            {
                return ReadExcelTable(path, worksheetName, regionName);
            }

            return ReadDelimitedTable(path);
        }

        private static TableData ReadExcelTable(string path, string worksheetName, string regionName)
        {
            try
            {
                // Any exception from the COM reader, whatever its cause, triggers a second attempt
                // with ClosedXML. An error from that attempt propagates to the caller.
                return ReadExcelTableWithCom(path, worksheetName, regionName);
            }
            catch
            {
                return ReadExcelTableWithClosedXml(path, worksheetName, regionName);
            }
        }
    }
}
