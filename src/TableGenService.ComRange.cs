/*
 * Looks up a worksheet and then a cell range on a late-bound Excel workbook from saved names. Each
 * lookup falls back to a default when the name is blank, is a placeholder, or fails.
 * GetComWorksheet's result is meant to be passed to GetComRange.
 */
using System;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        private static dynamic GetComWorksheet(dynamic workbook, string worksheetName)
        {
            // The "<First Worksheet>" placeholder skips the name lookup and goes straight to the
            // first sheet.
            if (!string.IsNullOrWhiteSpace(worksheetName) && worksheetName != "<First Worksheet>")
            {
                try
                {
                    return workbook.Worksheets.Item[worksheetName];
                }
                catch
                {
                    // Fall through to the first worksheet when the saved tab no longer exists.
                }
            }

            // Excel collections start at 1, so index 1 is the first sheet.
            return workbook.Worksheets.Item[1];
        }

        private static dynamic GetComRange(dynamic worksheet, string regionName)
        {
            if (!string.IsNullOrWhiteSpace(regionName) && regionName != "<Used Range>")
            {
                var normalizedRegionName = regionName.Trim();
                try
                {
                    return worksheet.Range[normalizedRegionName];
                }
                catch
                {
                    // For either print-area name, the sheet's PrintArea address string is read and
                    // resolved instead.
                    if (normalizedRegionName.Equals("Print_Area", StringComparison.OrdinalIgnoreCase)
                        || normalizedRegionName.Equals("_xlnm.Print_Area", StringComparison.OrdinalIgnoreCase))
                    {
                        string printAreaAddress = Convert.ToString(worksheet.PageSetup.PrintArea);
                        if (!string.IsNullOrWhiteSpace(printAreaAddress))
                        {
                            return worksheet.Range[printAreaAddress];
                        }
                    }
                    // Fall through to the worksheet's used range when the saved region is unavailable.
                }
            }

            // Reached for a blank or "<Used Range>" name, or when every lookup above failed.
            return worksheet.UsedRange;
        }
    }
}
