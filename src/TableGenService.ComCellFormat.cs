/*
 * Converts values read from Excel cells through late-bound COM into plain .NET values for table
 * generation: display text, RGB colors, alignment names, a rotation flag, booleans, underline
 * state, font size and font name. Most helpers wrap the conversion in try/catch and fall back to a
 * default (null, "Left", "Middle", 0 or false) when the COM value cannot be converted. Font sizes
 * are handed on to RenderSettings for conversion into schedule text units.
 */
using System;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        /// <summary>
        /// Prefers the formatted Text; only if reading it throws does it fall back to the raw
        /// Value2. A null result from either becomes an empty string.
        /// </summary>
        private static string GetComCellText(dynamic cell)
        {
            try { var value = cell.Text; return value == null ? string.Empty : Convert.ToString(value); }
            catch
            {
                var value = cell.Value2; return value == null ? string.Empty : Convert.ToString(value);
            }
        }

        private static int? GetComOleColor(dynamic oleColor)
        {
            try
            {
                int value = Convert.ToInt32(oleColor);
                // Negative values have the high bit set and are treated as having no color.
                if (value < 0) return null;
                // OLE colors keep red in the low byte, so the channels are split and repacked as
                // 0xRRGGBB; for example, 0x0000FF gives r=0xFF, g=0, b=0 and returns 0xFF0000.
                int r = value & 0xFF;
                int g = (value >> 8) & 0xFF;
                int b = (value >> 16) & 0xFF;
                // Pure white is reported as null, the same as no color.
                if (r == 0xFF && g == 0xFF && b == 0xFF) return null;
                return (r << 16) | (g << 8) | b;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only right and center are recognised; every other value, including one that cannot be
        /// converted, yields "Left".
        /// </summary>
        private static string GetComHorizontalAlignment(dynamic alignment)
        {
            const int xlHAlignRight = -4152;
            const int xlHAlignCenter = -4108;
            try
            {
                int value = Convert.ToInt32(alignment);
                if (value == xlHAlignRight) { return "Right"; }
                if (value == xlHAlignCenter) { return "Center"; }
            }
            catch { }
            return "Left";
        }

        /// <summary>
        /// Only top and bottom are recognised; center and every other value, including one that
        /// cannot be converted, yield "Middle".
        /// </summary>
        private static string GetComVerticalAlignment(dynamic alignment)
        {
            const int xlVAlignTop = -4160;
            const int xlVAlignBottom = -4107;
            try
            {
                int value = Convert.ToInt32(alignment);
                if (value == xlVAlignTop) { return "Top"; }
                if (value == xlVAlignBottom) { return "Bottom"; }
            }
            catch { }
            return "Middle";
        }

        private static int GetComTextOrientation(dynamic orientation)
        {
            try
            {
                int value = Convert.ToInt32(orientation);
                // Both vertical angles and stacked text (255, or xlVertical, -4166, through
                // automation) map to rotated; any other angle, including small tilts, stays
                // horizontal.
                if (value == 90 || value == -90 || value == 255 || value == -4166) { return 1; }
            }
            catch { }
            return 0;
        }

        private static bool SafeComBool(dynamic value)
        {
            try
            {
                // A real bool is returned unchanged, while numbers count as true when non-zero;
                // values that cannot be converted give false.
                if (value is bool) { return (bool)value; }
                return Convert.ToDouble(value) != 0.0;
            }
            catch { return false; }
        }

        private static bool GetComUnderline(dynamic value)
        {
            const int xlUnderlineStyleNone = -4142;
            try
            {
                // Excel reports no underline as xlUnderlineStyleNone, not zero; every other style
                // is underlined.
                int style = Convert.ToInt32(value);
                // A zero value is also treated as not underlined.
                return style != xlUnderlineStyleNone && style != 0;
            }
            catch { return false; }
        }

        private static double? GetComFontSize(dynamic value)
        {
            try
            {
                // Returns null when the value is not numeric, so callers can tell a missing size
                // from a real one.
                return ExcelFontPointsToScheduleTextSize(Convert.ToDouble(value));
            }
            catch { return null; }
        }

        private static double ExcelFontPointsToScheduleTextSize(double points)
        {
            return RenderSettings.ExcelFontPointsToScheduleTextSize(points);
        }

        private static string GetComFontName(dynamic value)
        {
            try
            {
                string text = Convert.ToString(value);
                // Blank or whitespace-only names become null, which marks them as absent.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch { return null; }
        }
    }
}
