using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

namespace LookToolAddin.Tests
{
    public class TableJobsTests
    {
        private readonly Scratch _scratch = new Scratch();

        /// <summary>
        /// Collects the elements of type T that a view owns, by scoping the collector to that
        /// view's id.
        /// </summary>
        private static T[] Owned<T>(Document doc, ElementId viewId) => new FilteredElementCollector(doc, viewId).OfType<T>().ToArray();

        /// <summary>
        /// Turns the row's integer ViewId back into a view; the cast throws if that id names an
        /// element that is not a view.
        /// </summary>
        private static View ViewOf(Document doc, TableLinkRow row) => (View)doc.GetElement(new ElementId(row.ViewId));

        /// <summary>A link to a two-column csv file, drawn into a new drafting view.</summary>
        private TableLinkRow AppliedLink(TableGenService service)
        {
            // Builds the link and then draws it, so the row returns with a view and generated
            // elements that later steps can rename, duplicate or delete.
            TableLinkRow row = service.BuildNewLink(_scratch.WriteText("doors.csv", "Item,Qty\n"));
            service.CreateOrUpdate(row);
            return row;
        }

        /// <summary>
        /// Each test builds its own projects and source files in a fresh Scratch folder. It then
        /// drives TableGenService through a link's life: building the link, drawing it into a
        /// drafting view, a legend copy or a schedule, asking before a large table, refreshing its
        /// state, duplicating, deleting and storing the profile. Services share state only through
        /// the document and the stored profile. That is why a new TableGenService(doc) is used to
        /// read back what another service wrote. A test that answers a TaskDialog sets standard
        /// input before the call that shows it.
        /// </summary>
        [Fact]
        public void AddTables_ListsRegionsAndBuildsAUniqueNewLink()
        {
            string workbook = _scratch.WriteWorkbook("doors.xlsx", wb =>
            {
                IXLWorksheet windows = wb.AddWorksheet("Windows");
                windows.Cell("A1").Value = "W1";
                wb.Worksheet("Sheet1").DefinedNames.Add("Counts", wb.Worksheet("Sheet1").Range("A1:B2"));
                wb.DefinedNames.Add("AllWindows", windows.Range("A1:A1"));
            });
            var service = new TableGenService(_scratch.NewProject());

            // The expected order is each worksheet's used range followed by that sheet's own
            // names, then the workbook-scoped names with "<Workbook>" as their sheet.
            Assert.Equal(
                new[] { "Sheet1|<Used Range>", "Sheet1|Counts", "Windows|<Used Range>", "<Workbook>|AllWindows" },
                service.GetRegions(workbook).Select(r => r.Worksheet + "|" + r.Region));
            string csv = _scratch.WriteText("doors.csv", "a,b\n");
            // A csv file has no sheets, so it gives a single used-range region under the file's
            // name.
            Assert.Equal(new[] { "doors.csv|<Used Range>" }, service.GetRegions(csv).Select(r => r.Worksheet + "|" + r.Region));

            Document doc = _scratch.NewProject("Project2.rvt");
            // Creating and renaming a view to "TG - doors" first takes the name BuildNewLink would
            // derive from doors.csv, so it must fall back to "TG - doors (2)".
            Scratch.Run(doc, () => ViewDrafting.Create(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).First().Id).Name = "TG - doors");
            TableLinkRow row = new TableGenService(doc).BuildNewLink(csv);
            Assert.Equal("TG - doors (2)", row.ViewName);
            Assert.Equal(TableGenState.ToCreate, row.State);
            Assert.Equal("<Used Range>", row.Region);
        }

        [Fact]
        public void CreateOrUpdate_DrawsTheTableIntoADraftingViewAndRedrawsInPlace()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            TableLinkRow row = service.BuildNewLink(_scratch.WriteWorkbook("doors.xlsx"));
            // Checked at the end of the next block: 3.5 mm divided by 304.8 mm per foot gives the
            // text type's size in feet, about 0.01148.
            row.TextSizeMillimeters = 3.5;

            service.CreateOrUpdate(row);

            var view = Assert.IsType<ViewDrafting>(ViewOf(doc, row));
            Assert.Equal("TG - doors", view.Name);
            // Notes come in row-major order from the Scratch workbook; the blank B3 gets no note,
            // so six cells give five notes.
            Assert.Equal(new[] { "Item", "Qty", "Door", "2", "Window" }, Owned<TextNote>(doc, view.Id).Select(n => n.Text));
            // The grid lines of three rows and two columns: 3 + 1 = 4 horizontal lines and 2 + 1 =
            // 3 vertical lines, 7 curves in all.
            Assert.Equal(3 + 1 + 2 + 1, Owned<DetailCurve>(doc, view.Id).Length);
            // Only B2 is filled, so one filled region is drawn, and its type is named after the
            // fill's hex colour.
            FilledRegion fill = Assert.Single(Owned<FilledRegion>(doc, view.Id));
            var fillType = (FilledRegionType)doc.GetElement(fill.GetTypeId());
            Assert.Equal("LookTool Cell Fill #FF0000", fillType.Name);
            Assert.Equal(255, fillType.ForegroundPatternColor.Red);
            TextNote item = Owned<TextNote>(doc, view.Id)[0];
            Assert.Equal(3.5 / 304.8, doc.GetElement(item.GetTypeId()).get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), 9);
            Assert.Equal(TableGenState.UpToDate, row.State);
            Assert.Contains(new TableGenService(doc).LoadProfile().Links, l => l.Guid == row.Guid && l.ViewId == view.Id.IntegerValue);

            // Drawing the same row a second time must reuse the view, replace rather than add to
            // what it drew, and reuse the existing fill type instead of making another with the
            // same name.
            int drawn = new FilteredElementCollector(doc, view.Id).Count();
            service.CreateOrUpdate(row);

            Assert.Equal(view.Id.IntegerValue, row.ViewId);
            Assert.Equal(drawn, new FilteredElementCollector(doc, view.Id).Count());
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)), t => t.Name == fillType.Name);
        }

        [Fact]
        public void CreateOrUpdate_DrawsIntoACopyOfTheLegendClearedOfWhatItCarried()
        {
            Document doc = _scratch.NewProject();
            // A new project holds exactly one legend, which CreateOrUpdate copies for a Legend
            // link.
            View template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Single(v => v.ViewType == ViewType.Legend);
            // A note placed in the source legend shows that the copy is cleared of it before the
            // table is drawn.
            Scratch.Run(doc, () => TextNote.Create(doc, template.Id, new XYZ(0, 0, 0), "legend note", new TextNoteOptions(ElementId.InvalidElementId)));
            var service = new TableGenService(doc);
            TableLinkRow row = service.BuildNewLink(_scratch.WriteText("doors.csv", "Item,Qty\nDoor,2\n"));
            row.ViewType = "Legend";

            service.CreateOrUpdate(row);

            View legend = ViewOf(doc, row);
            Assert.NotEqual(template.Id, legend.Id);
            Assert.Equal(ViewType.Legend, legend.ViewType);
            Assert.Equal("TG - doors", legend.Name);
            Assert.Equal(new[] { "Item", "Qty", "Door", "2" }, Owned<TextNote>(doc, legend.Id).Select(n => n.Text));
            // The source legend keeps its own note untouched.
            Assert.Equal("legend note", Assert.Single(Owned<TextNote>(doc, template.Id)).Text);
        }

        [Fact]
        public void CreateOrUpdate_WithoutALegendGivesItsOwnMessageAndChangesNothing()
        {
            Document doc = _scratch.NewProject();
            View template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Single(v => v.ViewType == ViewType.Legend);
            // Deleting the only legend leaves nothing to copy; the element count taken afterwards
            // proves that the failed call created nothing.
            Scratch.Run(doc, () => doc.Delete(template.Id));
            int elements = new FilteredElementCollector(doc).Count();
            var service = new TableGenService(doc);
            TableLinkRow row = service.BuildNewLink(_scratch.WriteText("doors.csv", "Item,Qty\n"));
            row.ViewType = "Legend";

            var error = Assert.Throws<InvalidOperationException>(() => service.CreateOrUpdate(row));

            // Only the start of the message is fixed.
            Assert.StartsWith("No legend view exists in this project.", error.Message);
            Assert.Equal(elements, new FilteredElementCollector(doc).Count());
        }

        [Fact]
        public void CreateOrUpdate_WritesTheTableIntoANativeScheduleBodyWithItsMerges()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            // Merging A1:B1 turns the header into one merged cell across both columns.
            string path = _scratch.WriteWorkbook("doors.xlsx", wb => wb.Worksheet("Sheet1").Range("A1:B1").Merge());
            TableLinkRow row = service.BuildNewLink(path);
            row.ViewType = "Schedule";

            service.CreateOrUpdate(row);

            var schedule = Assert.IsType<ViewSchedule>(ViewOf(doc, row));
            Assert.Equal("TG - doors", schedule.Name);
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            // The schedule body mirrors the 3 by 2 source; B1, covered by the merge, and the blank
            // B3 both read as empty text.
            Assert.Equal(3, body.NumberOfRows);
            Assert.Equal(2, body.NumberOfColumns);
            Assert.Equal(new[] { "Item", "", "Door", "2", "Window", "" },
                Enumerable.Range(0, 6).Select(i => body.GetCellText(i / 2, i % 2)));
            TableMergedCell merge = body.GetMergedCell(0, 1);
            // Asking for the covered cell (0, 1) returns the whole merge, rows 0 to 0 and columns
            // 0 to 1; the unmerged cell (1, 1) returns itself, so its Left is 1.
            Assert.Equal(new[] { 0, 0, 0, 1 }, new[] { merge.Top, merge.Left, merge.Bottom, merge.Right });
            Assert.Equal(1, body.GetMergedCell(1, 1).Left);
            // Row 1, column 1 is B2, so its cell style carries the red fill.
            Assert.Equal(0xFF, body.GetTableCellStyle(1, 1).BackgroundColor.Red);
            Assert.True(body.GetTableCellStyle(0, 0).IsFontBold);
            Assert.True(schedule.GetTableData().GetSectionData(SectionType.Footer).HideSection);
            // The schedule holds exactly one field, and the next line checks which parameter that
            // field is built on.
            ScheduleFieldId host = Assert.Single(schedule.Definition.GetFieldOrder());
            Assert.Equal(-1002500, schedule.Definition.GetField(host).GetSchedulableField().ParameterId.IntegerValue);
        }

        [Fact]
        public void CreateOrUpdate_OfALargeTableAsksFirstAndCancelLeavesTheDocument()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            // A csv of 251 two-column rows is large enough that CreateOrUpdate asks before
            // drawing.
            TableLinkRow row = service.BuildNewLink(_scratch.WriteText("big.csv", string.Concat(Enumerable.Range(1, 251).Select(i => i + ",x\n"))));
            int elements = new FilteredElementCollector(doc).Count();
            Console.SetIn(new StringReader("Cancel\n"));

            service.CreateOrUpdate(row);

            Assert.Equal(elements, new FilteredElementCollector(doc).Count());
            Assert.Equal(TableGenState.ToCreate, row.State);
            Assert.Equal(-1, row.ViewId);
        }

        [Fact]
        public void CreateOrUpdate_RefusesAMissingOrEmptySource()
        {
            var service = new TableGenService(_scratch.NewProject());
            // Two empty lines give a table with no rows, which CreateOrUpdate refuses with
            // InvalidOperationException; a path to a file that does not exist throws
            // FileNotFoundException instead.
            TableLinkRow row = service.BuildNewLink(_scratch.WriteText("empty.csv", "\n\n"));

            Assert.Throws<InvalidOperationException>(() => service.CreateOrUpdate(row));
            row.FilePath = _scratch.PathOf("gone.csv");
            Assert.Throws<FileNotFoundException>(() => service.CreateOrUpdate(row));
        }

        [Fact]
        public void RefreshState_FollowsTheFileAndTheView()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            string path = _scratch.WriteText("doors.csv", "Item,Qty\n");
            TableLinkRow row = service.BuildNewLink(path);
            service.RefreshState(row);
            Assert.Equal(TableGenState.ToCreate, row.State);

            service.CreateOrUpdate(row);
            service.RefreshState(row);
            Assert.Equal(TableGenState.UpToDate, row.State);

            // Moving the file's write time five minutes ahead makes the source newer than the
            // drawn table, which RefreshState reports as Modified.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(5));
            service.RefreshState(row);
            Assert.Equal(TableGenState.Modified, row.State);

            // The order matters here: with the file still present, the deleted view gives
            // MissingView. Once the file is also deleted, MissingFile is reported even though the
            // view is gone too.
            Scratch.Run(doc, () => doc.Delete(new ElementId(row.ViewId)));
            service.RefreshState(row);
            Assert.Equal(TableGenState.MissingView, row.State);

            File.Delete(path);
            service.RefreshState(row);
            Assert.Equal(TableGenState.MissingFile, row.State);
        }

        [Fact]
        public void RefreshState_RelinksAViewByItsStoredGuidWhenTheIdIsStale()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            TableLinkRow row = AppliedLink(service);
            int viewId = row.ViewId;
            Scratch.Run(doc, () => ViewOf(doc, row).Name = "Renamed");
            // A stale id and a wrong name are set on purpose; RefreshState must find the view
            // again by the row's Guid, restore its id and take up its current name.
            row.ViewId = 999999;
            row.ViewName = "Old name";

            service.RefreshState(row);

            Assert.Equal(TableGenState.UpToDate, row.State);
            Assert.Equal(viewId, row.ViewId);
            Assert.Equal("Renamed", row.ViewName);
        }

        [Fact]
        public void DuplicateAndDelete_KeepOrRemoveTheView()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            TableLinkRow row = AppliedLink(service);

            // A duplicate gets a new Guid and a name with " Copy" appended, and has no view until
            // it is created. Once "TG - doors Copy" exists, the next duplicate of the same row
            // falls back to " (2)".
            TableLinkRow copy = service.Duplicate(row);
            Assert.NotEqual(row.Guid, copy.Guid);
            Assert.Equal("TG - doors Copy", copy.ViewName);
            Assert.Equal(TableGenState.ToCreate, copy.State);
            service.CreateOrUpdate(copy);
            Assert.Equal("TG - doors Copy (2)", service.Duplicate(row).ViewName);

            ElementId keptView = new ElementId(row.ViewId);
            // Passing false keeps the view but removes everything drawn in it, empties
            // GeneratedElementIds and drops the link from the stored profile.
            service.Delete(row, false);
            Assert.NotNull(doc.GetElement(keptView));
            Assert.Empty(new FilteredElementCollector(doc, keptView));
            Assert.Empty(row.GeneratedElementIds);
            Assert.DoesNotContain(new TableGenService(doc).LoadProfile().Links, l => l.Guid == row.Guid);

            ElementId copyView = new ElementId(copy.ViewId);
            // Passing true deletes the view itself.
            service.Delete(copy, true);
            Assert.Null(doc.GetElement(copyView));

            // Duplicate carries the row's ViewType over to the copy.
            row.ViewType = "Schedule";
            Assert.Equal("Schedule", service.Duplicate(row).ViewType);
        }

        [Fact]
        public void Profile_RoundTripsPerProjectAndImportsIntoAnother()
        {
            Document doc = _scratch.NewProject();
            // The text size set on the service is saved with the profile and read back as
            // TextSizeMillimeters.
            var service = new TableGenService(doc) { TextSizeMillimeters = 3.5 };
            TableLinkRow row = service.BuildNewLink(_scratch.WriteText("doors.csv", "Item,Qty\n"));
            row.AutoSync = true;

            service.SaveProfile(new[] { row });
            TableGenProfile loaded = new TableGenService(doc).LoadProfile();
            TableLinkRecord record = Assert.Single(loaded.Links);
            Assert.Equal(row.Guid, record.Guid);
            Assert.True(record.AutoSync);
            Assert.Equal(3.5, loaded.TextSizeMillimeters);
            // A different project file starts with an empty profile, so profiles are kept per
            // project.
            Assert.Empty(new TableGenService(_scratch.NewProject("Other.rvt")).LoadProfile().Links);

            string exported = _scratch.PathOf("export.json");
            service.ExportProfile(exported, new[] { row });
            var other = new TableGenService(_scratch.NewProject("Other.rvt"));
            TableGenProfile imported = other.ImportProfile(exported);
            // Importing stamps the profile with the target project's key rather than the exporting
            // project's, while keeping the links' Guids.
            Assert.Equal(other.LoadProfile().ProjectKey, imported.ProjectKey);
            Assert.NotEqual(loaded.ProjectKey, imported.ProjectKey);
            Assert.Equal(row.Guid, Assert.Single(imported.Links).Guid);
        }

        [Fact]
        public void LoadProfile_WithoutAProfileFileFindsTheLinksStoredOnViews()
        {
            Document doc = _scratch.NewProject();
            var service = new TableGenService(doc);
            TableLinkRow row = AppliedLink(service);

            // After only CreateOrUpdate, with no call to SaveProfile, LoadProfile still returns
            // the link with its view id and source path.
            TableLinkRecord record = Assert.Single(new TableGenService(doc).LoadProfile().Links);

            Assert.Equal(row.Guid, record.Guid);
            Assert.Equal(row.ViewId, record.ViewId);
            Assert.Equal("doors.csv", Path.GetFileName(record.FilePath));
        }
    }
}
