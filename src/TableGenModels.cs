using System.Collections.Generic;
using System.Runtime.Serialization;
namespace LookToolAddin
{
    internal class ExcelRegionOption
    {
        public string Worksheet { get; set; }
        public string Region { get; set; }

        public string DisplayName
        {
            // Concatenates without a null check, so a null worksheet or region simply contributes
            // nothing, e.g. "Sheet1 / A1:D10".
            get { return Worksheet + " / " + Region; }
        }
    }

    /// <summary>
    /// The DataMember names fix the snake_case keys used in the stored data, independent of the C#
    /// property names.
    /// </summary>
    [DataContract]
    internal class TableGenProfile
    {
        [DataMember(Name = "project_key")]
        public string ProjectKey { get; set; }
        [DataMember(Name = "text_size_mm")]
        public double TextSizeMillimeters { get; set; } = 2.5;
        [DataMember(Name = "links")]
        public List<TableLinkRecord> Links { get; set; } = new List<TableLinkRecord>();
    }

    [DataContract]
    internal class TableLinkRecord
    {
        [DataMember(Name = "guid")]
        public string Guid { get; set; }
        [DataMember(Name = "view_id")]
        public int ViewId { get; set; }
        [DataMember(Name = "view_name")]
        public string ViewName { get; set; }
        [DataMember(Name = "view_type")]
        public string ViewType { get; set; }
        [DataMember(Name = "file_path")]
        public string FilePath { get; set; }
        [DataMember(Name = "worksheet")]
        public string Worksheet { get; set; }
        [DataMember(Name = "region")]
        public string Region { get; set; }
        [DataMember(Name = "last_modified")]
        public string LastModified { get; set; }
        [DataMember(Name = "auto_sync")]
        public bool AutoSync { get; set; }
        [DataMember(Name = "text_size_mm")]
        public double TextSizeMillimeters { get; set; } = 2.5;
        [DataMember(Name = "generated_element_ids")]
        public List<int> GeneratedElementIds { get; set; } = new List<int>();
    }

    internal sealed class TableGenRenderSettings
    {
        /// <summary>
        /// One shared instance built from the property defaults below.
        /// </summary>
        public static readonly TableGenRenderSettings ReferenceDefault = new TableGenRenderSettings();

        public double FontSizePoints { get; set; } = 11d;
        public double FontSizeNumerator { get; set; } = 3d;
        public double FontDenominator { get; set; } = 32d;
        public double TextSizeMillimeters { get; set; } = 2.5d;
        public double CellWidthScale { get; set; } = 1.05d;
        /// <summary>
        /// Lengths from here on are in feet, the unit MillimetersToInternalLength converts into.
        /// </summary>
        public double RowPaddingFeet { get; set; } = 0.0016404199475065617d;
        public double ScheduleMinRowHeightFeet { get; set; } = 0.024606299212598423d;
        public double DraftingRowHeightFeet { get; set; } = 0.022965879265091863d;
        public double MinColumnWidthFeet { get; set; } = 0.09186351706036745d;
        public double MaxColumnWidthFeet { get; set; } = 0.22965879265091863d;
        public double CharacterWidthFeet { get; set; } = 0.006889763779527559d;
        public double CellPaddingFeet { get; set; } = 0.004921259842519685d;

        /// <summary>
        /// FixedTextSizeFeet, ScheduleTextSizeFeet and DraftingTextSizeFeet all use the same
        /// conversion, so they always agree.
        /// </summary>
        public double FixedTextSizeFeet
        {
            get { return MillimetersToInternalLength(TextSizeMillimeters); }
        }

        public double ScheduleTextSizeFeet
        {
            get { return MillimetersToInternalLength(TextSizeMillimeters); }
        }

        public double ScheduleTableTextSize
        {
            // With defaults: 3 / 32 * 100 = 9.375, times 2.5 / 2.4805 ≈ 1.0079, gives about 9.449;
            // the result scales linearly with TextSizeMillimeters.
            get { return FontSizeNumerator / FontDenominator * 100d * (TextSizeMillimeters / 2.4805d); }
        }

        public double DraftingTextSizeFeet
        {
            get { return MillimetersToInternalLength(TextSizeMillimeters); }
        }

        public double ExcelFontPointsToScheduleTextSize(double points)
        {
            // Zero or negative sizes return early, which also keeps the division below from
            // dividing by zero.
            if (points <= 0d)
            {
                return ScheduleTableTextSize;
            }
            // The two ratios cancel, so any positive size yields ScheduleTableTextSize, e.g. 14 pt
            // gives 14/11 * X * 11/14 = X.
            return points / FontSizePoints * ScheduleTableTextSize * (FontSizePoints / points);
        }

        public double ScaleColumnWidth(double widthFeet)
        {
            // Only multiplies, e.g. 0.2 ft becomes 0.21 ft; MinColumnWidthFeet and
            // MaxColumnWidthFeet are not applied here.
            return widthFeet * CellWidthScale;
        }

        private static double MillimetersToInternalLength(double millimeters)
        {
            // Divides by 304.8 millimetres per foot, e.g. 2.5 mm gives about 0.0082 ft.
            return millimeters / 304.8d;
        }
    }
}
