/*
 * Turns a parsed table into Revit output in one of three forms: detail geometry drawn in a view,
 * text written into a native schedule section, or a PNG bitmap saved under local application data.
 * On the drafting path, DrawTable lays the grid out from a top-left origin with rows stepping down
 * in −Y. It draws cell backgrounds, then grid lines, then text notes, and returns the integer ids
 * of every element it created so DeleteGeneratedElements can later remove ids kept on a
 * TableLinkRow. On the schedule path, a section is first resized to the table, then given widths,
 * merges, row heights, per-cell styles and text, and the summary and footer are hidden. Most Revit
 * calls sit in their own empty catch, so a rejected step is skipped rather than aborting the rest,
 * and methods that create or delete elements must run inside an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;

namespace LookToolAddin {
    internal partial class TableGenService {
        /// <summary>
        /// Deletes every non-type element the view-scoped collector returns, leaving the view
        /// itself. The ids are copied into a list before any deletion so the collector is not
        /// enumerated while the document changes. Each delete has its own catch, so an element that
        /// refuses deletion, or was already removed along with an earlier one, does not stop the
        /// rest.
        /// </summary>
        private void ClearViewElements(View view) {
            foreach (ElementId id in new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType().ToElementIds().Where(id => id != view.Id).ToList()) {
                try {
                    _doc.Delete(id);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Existing view names are compared case-insensitively, and a blank base becomes "Imported
        /// Table". Suffixes start at 2: with "Plan" and "plan (2)" present, "Plan" yields "Plan
        /// (3)".
        /// </summary>
        private string GetUniqueViewName(string baseName) {
            HashSet<string> existing = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(view => view.Name), StringComparer.OrdinalIgnoreCase);
            string normalized = string.IsNullOrWhiteSpace(baseName) ? "Imported Table" : baseName;
            string candidate = normalized;
            int suffix = 2;
            while (existing.Contains(candidate)) {
                candidate = $"{normalized} ({suffix})";
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Returns whichever text note type the collector yields first, not a particular named
        /// type, and throws when the project has none.
        /// </summary>
        private TextNoteType GetDefaultTextNoteType() {
            TextNoteType type = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();
            if (type == null) {
                throw new InvalidOperationException("No text note type found in this project.");
            }
            return type;
        }

        /// <summary>
        /// The three drawing passes run in a fixed order, backgrounds, then grid, then text, and
        /// their ids are concatenated in that order. The origin is the table's top-left corner.
        /// totalHeight is rows × DraftingRowHeightFeet, so 4 rows at a 0.02 ft row height span 0.08
        /// ft downward.
        /// </summary>
        private List<int> DrawTable(View view, TextNoteType textType, TableData table) {
            if (view == null) {
                throw new ArgumentNullException("view");
            }
            if (textType == null) {
                throw new ArgumentNullException("textType");
            }
            if (table == null) {
                throw new ArgumentNullException("table");
            }
            List<int> generatedIds = new List<int>();
            double[] columnWidths = GetColumnWidths(table);
            double totalWidth = columnWidths.Sum();
            double totalHeight = table.Rows.Count * RenderSettings.DraftingRowHeightFeet;
            XYZ origin = new XYZ(0, 0, 0);

            generatedIds.AddRange(DrawCellBackgrounds(view, table, columnWidths, origin));
            generatedIds.AddRange(DrawGrid(view, columnWidths, table.Rows.Count, totalWidth, totalHeight, origin));
            generatedIds.AddRange(DrawText(view, textType, table, columnWidths, origin));
            return generatedIds;
        }

        /// <summary>
        /// Writes the table into the schedule itself, so no separate elements are created and the
        /// returned id list is empty. Headers are turned off and the title kept, totals are
        /// disabled, and then the body section is tried first. The header section is written only
        /// if the body attempt returns false. If both fail, the method throws.
        /// </summary>
        private List<int> DrawNativeSchedule(ViewSchedule schedule, TableData table) {
            if (schedule == null) {
                throw new InvalidOperationException("The target view is not a Revit schedule.");
            }
            PrepareTableScheduleDefinition(schedule);
            schedule.Definition.ShowTitle = true;
            schedule.Definition.ShowHeaders = false;
            schedule.Definition.ShowGridLines = true;
            DisableScheduleTotals(schedule.Definition);
            Autodesk.Revit.DB.TableData scheduleTable = schedule.GetTableData();
            TableSectionData headerSection = scheduleTable.GetSectionData(SectionType.Header);
            bool usedBodySection = TryDrawNativeScheduleSection(scheduleTable.GetSectionData(SectionType.Body), table, true);
            if (!usedBodySection && !TryDrawNativeScheduleSection(headerSection, table, false)) {
                throw new InvalidOperationException("Could not write to a schedule table section.");
            }
            // After a successful body write, the header's host column is widened to the table's
            // total width, and filters are added so no element rows appear alongside the written
            // cells.
            if (usedBodySection) {
                SetScheduleHeaderHostWidth(headerSection, GetColumnWidths(table).Sum());
                AddReferenceBodyFilters(schedule.Definition);
            }
            HideScheduleAuxiliarySections(scheduleTable);
            return new List<int>();
        }

        /// <summary>
        /// Each flag is set in its own try, so a property this schedule rejects does not prevent
        /// the remaining ones from being applied. IsItemized = true lists rows individually instead
        /// of grouping them.
        /// </summary>
        private static void DisableScheduleTotals(ScheduleDefinition definition) {
            if (definition == null) {
                return;
            }
            try {
                definition.ShowGrandTotalCount = false;
            }
            catch {
            }
            try {
                definition.ShowGrandTotalTitle = false;
            }
            catch {
            }
            try {
                definition.ShowGrandTotal = false;
            }
            catch {
            }
            try {
                definition.IsItemized = true;
            }
            catch {
            }
        }

        /// <summary>
        /// Adds two Equal filters on the first field in the field order, each with a different
        /// literal value. Revit combines schedule filters with AND, and one field cannot equal both
        /// strings at once, so no model element passes. Nothing is added when the schedule has no
        /// fields, and any failure is swallowed.
        /// </summary>
        private static void AddReferenceBodyFilters(ScheduleDefinition definition) {
            try {
                IList<ScheduleFieldId> fieldIds = definition.GetFieldOrder();
                if (fieldIds == null || fieldIds.Count == 0) {
                    return;
                }
                ScheduleFieldId fieldId = fieldIds[0];
                definition.AddFilter(new ScheduleFilter(fieldId, ScheduleFilterType.Equal, "NO VALUES FOUND"));
                definition.AddFilter(new ScheduleFilter(fieldId, ScheduleFilterType.Equal, "ALL VALUES FOUND"));
            }
            catch {
            }
        }

        /// <summary>
        /// Summary and Footer are each handled in a separate try, so a section type that is missing
        /// or refuses changes does not stop the other. Cells are cleared before the section is
        /// hidden, and NeedsRefresh flags it for redraw.
        /// </summary>
        private static void HideScheduleAuxiliarySections(Autodesk.Revit.DB.TableData scheduleTable) {
            if (scheduleTable == null) {
                return;
            }
            foreach (SectionType sectionType in new[] {
                SectionType.Summary,
                SectionType.Footer
            }) {
                try {
                    TableSectionData section = scheduleTable.GetSectionData(sectionType);
                    if (section != null) {
                        ClearScheduleSection(section);
                        section.HideSection = true;
                        section.NeedsRefresh = true;
                    }
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Row and column bounds are inclusive and start at the section's own first numbers, which
        /// are not assumed to be zero. Each cell clears independently.
        /// </summary>
        private static void ClearScheduleSection(TableSectionData section) {
            if (section == null) {
                return;
            }
            for (int r = section.FirstRowNumber; r <= section.LastRowNumber; r++) {
                for (int c = section.FirstColumnNumber; c <= section.LastColumnNumber; c++) {
                    try {
                        section.ClearCell(r, c);
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the section is null or resizing throws, which lets DrawNativeSchedule
        /// fall back to the header. Row and column counts are at least 1, so a table with no rows
        /// and 3 columns still produces one row of three blank cells.
        /// </summary>
        private static bool TryDrawNativeScheduleSection(TableSectionData section, TableData table, bool bodySection) {
            if (section == null) {
                return false;
            }
            int rowCount = Math.Max(1, table.Rows.Count);
            int columnCount = Math.Max(1, table.ColumnCount);
            try {
                if (bodySection) {
                    ResetScheduleBodySection(section, rowCount, columnCount);
                }
                else {
                    ResetScheduleHeaderSection(section, rowCount, columnCount);
                }
            }
            catch {
                return false;
            }
            // Table indices are offset by the section's first row and column numbers, because the
            // section's numbering is not assumed to start at zero.
            int firstRow = section.FirstRowNumber;
            int firstColumn = section.FirstColumnNumber;
            double[] columnWidths = GetColumnWidths(table);
            // Each width is set independently, and a rejected width leaves that column at its
            // current size.
            for (int c = 0; c < columnWidths.Length; c++) {
                try {
                    section.SetColumnWidth(firstColumn + c, columnWidths[c]);
                }
                catch {
                }
            }
            // Merges are applied before any text is written. The loop below skips every merged
            // cell that is not the anchor, so only the anchor receives style and text.
            ApplyScheduleMergedCells(section, table, firstRow, firstColumn);
            for (int r = 0; r < rowCount; r++) {
                int row = firstRow + r;
                double rowHeightFeet = GetScheduleRowHeight(table, r);
                try {
                    section.SetRowHeight(row, rowHeightFeet);
                }
                catch {
                }
                // A row past the table's end only occurs when the table is empty and rowCount was
                // raised to 1. It, and any cell missing from a short row, is filled with
                // TableCellData.Empty.
                List<TableCellData> rowCells = r < table.Rows.Count ? table.Rows[r] : new List<TableCellData>();
                for (int c = 0; c < columnCount; c++) {
                    int column = firstColumn + c;
                    TableCellData cell = c < rowCells.Count ? rowCells[c] : TableCellData.Empty;
                    if (cell.IsMerged && !cell.IsMergeAnchor) {
                        continue;
                    }
                    try {
                        section.SetCellType(row, column, CellType.Text);
                    }
                    catch {
                    }
                    // SetCellText is not wrapped in a try, so a failure there propagates to the
                    // caller instead of producing a false result.
                    ApplyScheduleCellStyle(section, row, column, cell, rowHeightFeet);
                    section.SetCellText(row, column, CleanCellText(cell.Text));
                }
            }
            // Flags the section for redraw once every row has been written.
            section.NeedsRefresh = true;
            return true;
        }

        /// <summary>
        /// Sets only column 0, the single host column left in the header when the body holds the
        /// table. A null section or a non-positive total does nothing.
        /// </summary>
        private static void SetScheduleHeaderHostWidth(TableSectionData section, double totalWidth) {
            if (section == null || totalWidth <= 0) {
                return;
            }
            try {
                section.SetColumnWidth(0, totalWidth);
                section.NeedsRefresh = true;
            }
            catch {
            }
        }

        /// <summary>
        /// Only anchor cells spanning more than one cell produce a merge. The key set stops the
        /// same rectangle from being merged twice when several cells report the same region. For
        /// example, an anchor with MergeFirstRow 1, MergeFirstColumn 0, RowSpan 2 and ColumnSpan 3,
        /// in a section starting at 0,0, merges rows 1–2 and columns 0–2 under key "1:0:2:2".
        /// </summary>
        private static void ApplyScheduleMergedCells(TableSectionData section, TableData table, int firstRow, int firstColumn) {
            HashSet<string> applied = new HashSet<string>(StringComparer.Ordinal);
            for (int r = 0; r < table.Rows.Count; r++) {
                List<TableCellData> rowCells = table.Rows[r];
                for (int c = 0; c < rowCells.Count; c++) {
                    TableCellData cell = rowCells[c];
                    if (!cell.IsMergeAnchor || (cell.RowSpan <= 1 && cell.ColumnSpan <= 1)) {
                        continue;
                    }
                    int topRow = firstRow + cell.MergeFirstRow;
                    int leftColumn = firstColumn + cell.MergeFirstColumn;
                    int bottomRow = topRow + cell.RowSpan - 1;
                    int rightColumn = leftColumn + cell.ColumnSpan - 1;
                    string key = $"{topRow}:{leftColumn}:{bottomRow}:{rightColumn}";
                    if (!applied.Add(key)) {
                        continue;
                    }
                    try {
                        section.MergeCells(new TableMergedCell(topRow, leftColumn, bottomRow, rightColumn));
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// CreateDirectory has no effect when the folder already exists. The file name is the row's
        /// Guid, or a fresh random GUID when the row or its Guid is null or blank, with invalid
        /// file-name characters replaced by '_'. The same Guid therefore always maps to the same
        /// path, and a later render overwrites the earlier file.
        /// </summary>
        private static string GetRenderedTableImagePath(TableLinkRow row) {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LookTool", "Table", "Rendered");
            Directory.CreateDirectory(directory);
            string safeName = string.IsNullOrWhiteSpace(row?.Guid) ? Guid.NewGuid().ToString() : row.Guid;
            foreach (char invalid in Path.GetInvalidFileNameChars()) {
                safeName = safeName.Replace(invalid, '_');
            }
            return Path.Combine(directory, safeName + ".png");
        }

        /// <summary>
        /// Every row is a fixed 30 px high. The extra pixel on width and height is there because
        /// DrawRectangle paints its right and bottom edges one pixel beyond the rectangle's size.
        /// For example, 3 rows with columns of 70 and 104 px give a 175 × 91 bitmap.
        /// </summary>
        private static void RenderTableImage(TableData table, string path) {
            int columnCount = Math.Max(1, table.ColumnCount);
            int rowCount = Math.Max(1, table.Rows.Count);
            int[] columnWidths = GetImageColumnWidths(table, columnCount);
            int width = columnWidths.Sum() + 1;
            int height = rowCount * 30 + 1;
            using (Bitmap bitmap = new Bitmap(width, height)) {
                // Because Graphics.FromImage takes its DPI from the bitmap, the 9 pt font below
                // renders at 9 × 144 / 72 = 18 px tall.
                bitmap.SetResolution(144, 144);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (Pen pen = new Pen(Color.FromArgb(70, 70, 70), 1))
                using (StringFormat leftFormat = CreateStringFormat(StringAlignment.Near))
                using (StringFormat centerFormat = CreateStringFormat(StringAlignment.Center))
                using (StringFormat rightFormat = CreateStringFormat(StringAlignment.Far)) {
                    graphics.Clear(Color.White);
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    int y = 0;
                    for (int r = 0; r < rowCount; r++) {
                        int x = 0;
                        // Missing rows and cells are padded with TableCellData.Empty, as in the
                        // schedule path, so every grid position is drawn.
                        List<TableCellData> rowCells = r < table.Rows.Count ? table.Rows[r] : new List<TableCellData>();
                        for (int c = 0; c < columnCount; c++) {
                            TableCellData cell = c < rowCells.Count ? rowCells[c] : TableCellData.Empty;
                            Rectangle rectangle = new Rectangle(x, y, columnWidths[c], 30);
                            // A cell with no colour values gets a white background and black text.
                            Color background = cell.BackgroundRgb.HasValue ? ToDrawingColor(cell.BackgroundRgb.Value) : Color.White;
                            Color textColor = cell.TextRgb.HasValue ? ToDrawingColor(cell.TextRgb.Value) : Color.Black;
                            using (SolidBrush backgroundBrush = new SolidBrush(background))
                            using (SolidBrush textBrush = new SolidBrush(textColor))
                            using (Font font = new Font("Arial", 9f, cell.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point)) {
                                graphics.FillRectangle(backgroundBrush, rectangle);
                                // Text is inset 6 px on each side and 2 px at the top and bottom,
                                // so a 70 px column gives 58 px for text. Math.Max keeps the
                                // rectangle at least 1 px in each direction.
                                RectangleF textRect = new RectangleF(rectangle.X + 6, rectangle.Y + 2, Math.Max(1, rectangle.Width - 12), Math.Max(1, rectangle.Height - 4));
                                graphics.DrawString(CleanCellText(cell.Text), font, textBrush, textRect, GetImageStringFormat(cell.HorizontalAlignment, leftFormat, centerFormat, rightFormat));
                            }
                            // The border is drawn after the fill so the cell's own fill cannot
                            // cover it. Neighbouring cells share edge lines.
                            graphics.DrawRectangle(pen, rectangle);
                            x += columnWidths[c];
                        }
                        y += 30;
                    }
                }
                // Saved only after the Graphics object has been disposed, once all drawing has
                // finished.
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Each column's pixel width comes from the longest cleaned text in that column across all
        /// rows: 8 px per character plus 24, clamped to 70–260. For example, 5 characters give 64,
        /// raised to 70; 20 characters give 184; 40 characters give 344, capped at 260.
        /// </summary>
        private static int[] GetImageColumnWidths(TableData table, int columnCount) {
            int[] widths = new int[columnCount];
            for (int c = 0; c < columnCount; c++) {
                int characters = 1;
                foreach (List<TableCellData> row in table.Rows) {
                    TableCellData cell = c < row.Count ? row[c] : TableCellData.Empty;
                    characters = Math.Max(characters, CleanCellText(cell.Text).Length);
                }
                widths[c] = Math.Max(70, Math.Min(260, characters * 8 + 24));
            }
            return widths;
        }

        /// <summary>
        /// NoWrap combined with ellipsis trimming keeps each cell on one line and cuts overflow
        /// with "…". Text is centred vertically in the cell.
        /// </summary>
        private static StringFormat CreateStringFormat(StringAlignment alignment) {
            return new StringFormat {
                Alignment = alignment,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };
        }

        /// <summary>
        /// Uses exact, case-sensitive matching. Any other value, including null, falls back to left
        /// alignment.
        /// </summary>
        private static StringFormat GetImageStringFormat(string alignment, StringFormat left, StringFormat center, StringFormat right) {
            if (alignment == "Right") {
                return right;
            }
            if (alignment == "Center") {
                return center;
            }
            return left;
        }

        /// <summary>
        /// Reads a packed 0xRRGGBB value and ignores bits above 24. For example, 0x3366CC becomes
        /// 51, 102, 204 at full opacity.
        /// </summary>
        private static Color ToDrawingColor(int rgb) {
            int red = (rgb >> 16) & 255;
            int green = (rgb >> 8) & 255;
            int blue = rgb & 255;
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Columns are ensured before rows, and each call throws if its target count cannot be
        /// reached.
        /// </summary>
        private static void EnsureScheduleHeaderSize(TableSectionData section, int rowCount, int columnCount) {
            EnsureScheduleColumns(section, columnCount);
            EnsureScheduleRows(section, rowCount);
        }

        /// <summary>
        /// First shrinks the section from the end down to one row and one column, as far as removal
        /// is allowed. It then grows the section by appending after the last row or column,
        /// stopping when an insert is refused. EnsureScheduleHeaderSize then tries other insert
        /// positions and checks the final size, and finally every cell is cleared.
        /// </summary>
        private static void ResetScheduleHeaderSection(TableSectionData section, int rowCount, int columnCount) {
            while (section.NumberOfRows > 1 && section.CanRemoveRow(section.LastRowNumber)) {
                section.RemoveRow(section.LastRowNumber);
            }
            while (section.NumberOfColumns > 1 && section.CanRemoveColumn(section.LastColumnNumber)) {
                section.RemoveColumn(section.LastColumnNumber);
            }
            while (section.NumberOfRows < rowCount) {
                int insertRow = section.LastRowNumber + 1;
                if (!section.CanInsertRow(insertRow)) {
                    break;
                }
                section.InsertRow(insertRow);
            }
            while (section.NumberOfColumns < columnCount) {
                int insertColumn = section.LastColumnNumber + 1;
                if (!section.CanInsertColumn(insertColumn)) {
                    break;
                }
                section.InsertColumn(insertColumn);
            }
            EnsureScheduleHeaderSize(section, rowCount, columnCount);
            for (int row = section.FirstRowNumber; row <= section.LastRowNumber; row++) {
                for (int column = section.FirstColumnNumber; column <= section.LastColumnNumber; column++) {
                    try {
                        section.ClearCell(row, column);
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Removes rows and columns at index 0 until none are left or removal is refused, with the
        /// guard capping each loop at 1000 passes. It then inserts the requested count at index 0.
        /// Leftovers that could not be removed stay, so the section can end up larger than
        /// requested, and only a shortfall throws. TryDrawNativeScheduleSection turns that throw
        /// into false.
        /// </summary>
        private static void ResetScheduleBodySection(TableSectionData section, int rowCount, int columnCount) {
            int guard = 0;
            while (section.NumberOfRows > 0 && guard < 1000) {
                guard++;
                if (!section.CanRemoveRow(0)) {
                    break;
                }
                section.RemoveRow(0);
            }
            guard = 0;
            while (section.NumberOfColumns > 0 && guard < 1000) {
                guard++;
                if (!section.CanRemoveColumn(0)) {
                    break;
                }
                section.RemoveColumn(0);
            }
            for (int i = 0; i < rowCount; i++) {
                if (section.CanInsertRow(0)) {
                    section.InsertRow(0);
                }
            }
            for (int i = 0; i < columnCount; i++) {
                if (section.CanInsertColumn(0)) {
                    section.InsertColumn(0);
                }
            }
            if (section.NumberOfRows < rowCount || section.NumberOfColumns < columnCount) {
                throw new InvalidOperationException("Could not create the requested schedule body size.");
            }
            ClearScheduleSection(section);
        }

        /// <summary>
        /// Scales all widths by the same factor so their total approaches the target constant, with
        /// the factor clamped to 0.5–5. For example, a sum of 0.5 gives a factor of about 2.76 and
        /// reaches the target, while a sum of 0.2 would need about 6.9, is capped at 5, and ends at
        /// 1.0. An empty or null input returns an empty array, and a non-positive sum returns the
        /// input unchanged.
        /// </summary>
        private static double[] FitScheduleWidthsToTarget(double[] widths) {
            const double targetTotalWidthFeet = 1.3779527559055118;
            if (widths == null || widths.Length == 0) {
                return new double[0];
            }
            double current = widths.Sum();
            if (current <= 0) {
                return widths;
            }
            double scale = targetTotalWidthFeet / current;
            scale = Math.Max(0.5, Math.Min(5.0, scale));
            return widths.Select(width => width * scale).ToArray();
        }

        /// <summary>
        /// Each pass tries to insert before the last column and then after it. If both are refused,
        /// it assigns NumberOfColumns directly and stops. The guard allows columnCount + 10 passes.
        /// Afterwards, every required column is checked, and the error reports the first invalid
        /// one with a 1-based number.
        /// </summary>
        private static void EnsureScheduleColumns(TableSectionData section, int columnCount) {
            int guard = 0;
            while (section.NumberOfColumns < columnCount && guard < columnCount + 10) {
                guard++;
                int before = section.LastColumnNumber;
                if (section.CanInsertColumn(before)) {
                    section.InsertColumn(before);
                    continue;
                }
                before = section.LastColumnNumber + 1;
                if (section.CanInsertColumn(before)) {
                    section.InsertColumn(before);
                    continue;
                }
                section.NumberOfColumns = columnCount;
                break;
            }
            for (int c = 0; c < columnCount; c++) {
                int column = section.FirstColumnNumber + c;
                if (!section.IsValidColumnNumber(column)) {
                    throw new InvalidOperationException($"Could not create schedule header column {c + 1}.");
                }
            }
        }

        /// <summary>
        /// Works like the column version, but adds a third attempt that inserts at the first row
        /// before falling back to assigning NumberOfRows.
        /// </summary>
        private static void EnsureScheduleRows(TableSectionData section, int rowCount) {
            int guard = 0;
            while (section.NumberOfRows < rowCount && guard < rowCount + 10) {
                guard++;
                int before = section.LastRowNumber;
                if (section.CanInsertRow(before)) {
                    section.InsertRow(before);
                    continue;
                }
                before = section.LastRowNumber + 1;
                if (section.CanInsertRow(before)) {
                    section.InsertRow(before);
                    continue;
                }
                before = section.FirstRowNumber;
                if (section.CanInsertRow(before)) {
                    section.InsertRow(before);
                    continue;
                }
                section.NumberOfRows = rowCount;
                break;
            }
            for (int r = 0; r < rowCount; r++) {
                int row = section.FirstRowNumber + r;
                if (!section.IsValidRowNumber(row)) {
                    throw new InvalidOperationException($"Could not create schedule header row {r + 1}.");
                }
            }
        }

        /// <summary>
        /// The override options mark which properties of the style replace the section's defaults,
        /// so every property assigned below is flagged. A missing text colour becomes black (0),
        /// and a missing background becomes white (0xFFFFFF). The font name is assigned only when
        /// it is non-blank. Any failure skips styling for this cell, but the caller still writes
        /// its text.
        /// </summary>
        private static void ApplyScheduleCellStyle(TableSectionData section, int row, int column, TableCellData cell, double rowHeightFeet) {
            if (section == null) {
                return;
            }
            try {
                TableCellStyle style = new TableCellStyle();
                TableCellStyleOverrideOptions overrides = new TableCellStyleOverrideOptions();
                overrides.FontSize = true;
                overrides.FontColor = true;
                overrides.BackgroundColor = true;
                overrides.HorizontalAlignment = true;
                overrides.VerticalAlignment = true;
                overrides.TextOrientation = true;
                overrides.Font = true;
                overrides.Bold = true;
                overrides.Italics = true;
                overrides.Underline = true;
                style.SetCellStyleOverrideOptions(overrides);
                style.TextSize = GetScheduleTextSize(cell, rowHeightFeet);
                if (!string.IsNullOrWhiteSpace(cell.FontName)) {
                    style.FontName = cell.FontName;
                }
                style.IsFontBold = cell.Bold;
                style.IsFontItalic = cell.Italic;
                style.IsFontUnderline = cell.Underline;
                style.FontHorizontalAlignment = GetScheduleTextAlignment(cell.HorizontalAlignment);
                style.FontVerticalAlignment = GetScheduleVerticalAlignment(cell.VerticalAlignment);
                style.TextOrientation = cell.TextOrientation;
                style.TextColor = ToRevitColor(cell.TextRgb ?? 0);
                style.BackgroundColor = ToRevitColor(cell.BackgroundRgb ?? 0xFFFFFF);
                section.SetCellStyle(row, column, style);
            }
            catch {
            }
        }

        /// <summary>
        /// A positive per-cell size wins. An absent, zero or negative size falls back to
        /// RenderSettings.ScheduleTableTextSize.
        /// </summary>
        private static double GetScheduleTextSize(TableCellData cell, double rowHeightFeet) {
            if (cell.ScheduleTextSize.HasValue && cell.ScheduleTextSize.Value > 0) {
                return cell.ScheduleTextSize.Value;
            }
            return RenderSettings.ScheduleTableTextSize;
        }

        /// <summary>
        /// Only cells with a background colour get a filled region, and only when a region type id
        /// is found for that colour. x advances for every column, including skipped ones, so later
        /// fills stay aligned. The loop runs over the column widths rather than the row's length,
        /// so short rows are padded with empty cells.
        /// </summary>
        private List<int> DrawCellBackgrounds(View view, TableData table, double[] columnWidths, XYZ origin) {
            List<int> result = new List<int>();
            double y = origin.Y;
            for (int r = 0; r < table.Rows.Count; r++) {
                double x = origin.X;
                List<TableCellData> row = table.Rows[r];
                for (int c = 0; c < columnWidths.Length; c++) {
                    TableCellData cell = c < row.Count ? row[c] : TableCellData.Empty;
                    if (cell.BackgroundRgb.HasValue) {
                        ElementId filledRegionTypeId = GetFilledRegionTypeId(cell.BackgroundRgb.Value);
                        if (filledRegionTypeId != ElementId.InvalidElementId) {
                            List<CurveLoop> loops = new List<CurveLoop>() {
                                CreateRectangleLoop(x, y, columnWidths[c], RenderSettings.DraftingRowHeightFeet)
                            };
                            FilledRegion region = FilledRegion.Create(_doc, filledRegionTypeId, view.Id, loops);
                            if (region != null) {
                                result.Add(region.Id.IntegerValue);
                            }
                        }
                    }
                    x += columnWidths[c];
                }
                y -= RenderSettings.DraftingRowHeightFeet;
            }
            return result;
        }

        /// <summary>
        /// Draws rowCount + 1 horizontal lines and one more vertical line than there are columns,
        /// so every cell is closed on all sides. For example, 3 rows and 2 columns produce 4 + 3 =
        /// 7 detail curves. x stops advancing after the last width, so the final vertical line sits
        /// on the right edge.
        /// </summary>
        private List<int> DrawGrid(View view, double[] columnWidths, int rowCount, double totalWidth, double totalHeight, XYZ origin) {
            List<int> result = new List<int>();
            double y = origin.Y;
            for (int r = 0; r <= rowCount; r++) {
                XYZ start = new XYZ(origin.X, y, 0);
                XYZ end = new XYZ(origin.X + totalWidth, y, 0);
                DetailCurve curve = _doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                if (curve != null) {
                    result.Add(curve.Id.IntegerValue);
                }
                y -= RenderSettings.DraftingRowHeightFeet;
            }

            double x = origin.X;
            for (int c = 0; c <= columnWidths.Length; c++) {
                XYZ start = new XYZ(x, origin.Y, 0);
                XYZ end = new XYZ(x, origin.Y - totalHeight, 0);
                DetailCurve curve = _doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                if (curve != null) {
                    result.Add(curve.Id.IntegerValue);
                }
                if (c < columnWidths.Length) {
                    x += columnWidths[c];
                }
            }
            return result;
        }

        /// <summary>
        /// Each note's anchor starts one padding below the row's top edge and one padding right of
        /// the cell's left edge. Blank cells create no note, but x still advances so later columns
        /// stay aligned.
        /// </summary>
        private List<int> DrawText(View view, TextNoteType textType, TableData table, double[] columnWidths, XYZ origin) {
            List<int> result = new List<int>();
            double y = origin.Y - RenderSettings.CellPaddingFeet;
            for (int r = 0; r < table.Rows.Count; r++) {
                double x = origin.X + RenderSettings.CellPaddingFeet;
                List<TableCellData> row = table.Rows[r];
                for (int c = 0; c < columnWidths.Length; c++) {
                    TableCellData cell = c < row.Count ? row[c] : TableCellData.Empty;
                    string value = CleanCellText(cell.Text);
                    if (string.IsNullOrWhiteSpace(value)) {
                        x += columnWidths[c];
                        continue;
                    }
                    HorizontalTextAlignment alignment = GetTextAlignment(cell.HorizontalAlignment);
                    double textX = x;
                    // For right alignment the anchor is one padding in from the cell's right edge,
                    // so both the left padding already in x and the right padding come off. Centred
                    // text sits at the column's midpoint plus the left padding.
                    if (alignment == HorizontalTextAlignment.Right) {
                        textX = x + columnWidths[c] - 2 * RenderSettings.CellPaddingFeet;
                    }
                    else if (alignment == HorizontalTextAlignment.Center) {
                        textX = x + columnWidths[c] / 2;
                    }
                    TextNoteOptions options = new TextNoteOptions(textType.Id) {
                        HorizontalAlignment = alignment,
                        TypeId = textType.Id
                    };
                    // The note is placed at the aligned anchor. Because its size is then set on
                    // textType, every note of that type in the project takes the same size.
                    TextNote note = TextNote.Create(_doc, view.Id, new XYZ(textX, y, 0), value, options);
                    if (note != null) {
                        SetTextSize(note, RenderSettings.DraftingTextSizeFeet);
                        ApplyTextColor(view, note, cell.TextRgb);
                        result.Add(note.Id.IntegerValue);
                    }
                    x += columnWidths[c];
                }
                y -= RenderSettings.DraftingRowHeightFeet;
            }
            return result;
        }

        /// <summary>
        /// The id list is copied before deletion, and a null list is treated as empty. Ids whose
        /// elements no longer exist are skipped. The list is replaced with an empty one afterwards,
        /// so a second call deletes nothing.
        /// </summary>
        private void DeleteGeneratedElements(TableLinkRow row) {
            foreach (int id in (row.GeneratedElementIds ?? new List<int>()).ToList()) {
                Element element = _doc.GetElement(new ElementId(id));
                if (element != null) {
                    _doc.Delete(element.Id);
                }
            }
            row.GeneratedElementIds = new List<int>();
        }

        /// <summary>
        /// A read-only parameter is left unchanged, and any failure is swallowed.
        /// </summary>
        private static void SetTextSize(TextNote note, double textSizeFeet) {
            if (note == null) {
                return;
            }
            try {
                // Text size is a parameter of the note's type, so it is set there.
                Parameter parameter = note.Document.GetElement(note.GetTypeId()).get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (parameter != null && !parameter.IsReadOnly) {
                    parameter.Set(textSizeFeet);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// The colour is applied as a per-view override of the note's projection line colour, so it
        /// changes this view only and leaves the note type untouched. A null rgb leaves the note
        /// with its type's colour.
        /// </summary>
        private static void ApplyTextColor(View view, TextNote note, int? rgb) {
            if (view == null || note == null || !rgb.HasValue) {
                return;
            }
            try {
                Autodesk.Revit.DB.Color color = ToRevitColor(rgb.Value);
                OverrideGraphicSettings overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                view.SetElementOverrides(note.Id, overrides);
            }
            catch {
            }
        }
    }
}
