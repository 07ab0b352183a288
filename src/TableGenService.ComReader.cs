/*
 * Reads a rectangular region of an Excel worksheet into a TableData through late-bound COM
 * automation. It starts a hidden Excel instance, opens the workbook and resolves the sheet and
 * region, then walks the region cell by cell. Row heights and column widths are gathered alongside
 * the cells. The finally block closes the workbook without saving, quits Excel and releases the
 * COM objects, whether reading succeeded or threw.
 */
using System;
using System.Collections.Generic;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        private static TableData ReadExcelTableWithCom(
            string path,
            string worksheetName,
            string regionName)
        {
            // A null result means no Excel COM server is registered.
            Type excelType = Type.GetTypeFromProgID("Excel.Application");

            if (excelType == null)
                throw new InvalidOperationException("Microsoft Excel is not installed.");

            // These are declared outside the try so the finally block can clean up whatever was
            // created before a failure.
            dynamic excel = null;
            dynamic workbook = null;
            dynamic sheet = null;
            dynamic range = null;

            try
            {
                excel = Activator.CreateInstance(excelType);
                excel.Visible = false;
                excel.DisplayAlerts = false;

                workbook = excel.Workbooks.Open(path);

                sheet = GetComWorksheet(workbook, worksheetName);
                range = GetComRange(sheet, regionName);

                // COM returns counts and positions as dynamic values. For example, region B3:D5
                // gives rowCount 3, colCount 3, firstRow 3 and firstColumn 2.
                int rowCount = Convert.ToInt32(range.Rows.Count);
                int colCount = Convert.ToInt32(range.Columns.Count);
                int firstRow = Convert.ToInt32(range.Row);
                int firstColumn = Convert.ToInt32(range.Column);

                var data = new TableData
                {
                    ColumnCount = colCount
                };

                // COM collections are 1-based, so the loops run from 1 up to the count inclusive.
                for (int r = 1; r <= rowCount; r++)
                {
                    var row = new List<TableCellData>();

                    for (int c = 1; c <= colCount; c++)
                    {
                        dynamic comCell = range.Cells.Item[r, c];

                        row.Add(GetComCellData(
                            comCell,
                            firstRow,
                            firstColumn,
                            rowCount,
                            colCount));

                        ReleaseComObject(comCell);
                    }

                    data.Rows.Add(row);
                    // Rows and RowHeights grow together, one entry per row.
                    data.RowHeights.Add(GetComRowHeight(range.Rows.Item[r]));
                }

                for (int c = 1; c <= colCount; c++)
                {
                    data.ColumnWidths.Add(GetComColumnWidth(range.Columns.Item[c]));
                }

                return data;
            }
            finally
            {
                // Close and Quit are guarded separately, so one failing still lets the other and
                // the releases run.
                try
                {
                    if (workbook != null)
                        workbook.Close(false);
                }
                catch { }

                try
                {
                    if (excel != null)
                        excel.Quit();
                }
                catch { }

                ReleaseComObject(range);
                ReleaseComObject(sheet);
                ReleaseComObject(workbook);
                ReleaseComObject(excel);
            }
        }
    }
}
