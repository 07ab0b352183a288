/*
 * Links spreadsheet or text files to Revit views that show their contents as tables, and keeps the
 * link records both in a per-project JSON profile under local application data and in extensible
 * storage on each generated view. Loading reads the profile, then MergeModelLinks lets the record
 * stored on a view replace the profile record with the same GUID. CreateOrUpdate reads the table,
 * finds or creates a drafting, legend or schedule view, draws into it inside one transaction and
 * writes the row's record back onto the view. ResolveExistingView ties a row to its view by stored
 * id, then by stored GUID, then by name. The text size lives in RenderSettings and is shared by
 * every call that draws or saves.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace LookToolAddin
{
    internal partial class TableGenService
    {
        private const string ToolName = "LookTool Table";
        private const string MetadataSchemaName = "LookToolTableGenLink";
        private const string MetadataVendorId = "LOOK";
        private const string MetadataGuidField = "LinkGuid";
        private const string MetadataRecordField = "LinkRecordJson";
        /// <summary>
        /// Cast to BuiltInParameter in GetPreferredHostFieldId, where it is the only parameter
        /// accepted for the schedule column that hosts an imported table.
        /// </summary>
        private const int TableHostParameterId = -1002500;
        private readonly Document _doc;
        /// <summary>
        /// Full path of this project's profile JSON, fixed in the constructor from a hash of the
        /// project identity.
        /// </summary>
        private readonly string _profilePath;
        /// <summary>
        /// 64-character hex SHA-256 of the uppercased project identity; written into every profile
        /// so that a profile from another project is discarded on load.
        /// </summary>
        private readonly string _projectKey;

        public TableGenService(Document doc)
        {
            _doc = doc;
            // The profile folder is created here so that the later File.Create in SaveProfile does
            // not fail on a missing directory.
            var profileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LookTool", "Table", "Profiles");
            Directory.CreateDirectory(profileDir);
            _projectKey = GetProjectKey(doc);
            _profilePath = Path.Combine(profileDir, GetProjectProfileName(doc));
        }

        /// <summary>
        /// Builds a readable but unique profile file name: the identity's file name without
        /// extension, with invalid characters replaced by '_', plus the first 8 hash bytes as 16
        /// hex digits. For example, a saved model "Tower.rvt" gives "Tower_" followed by 16 hex
        /// digits and ".json".
        /// </summary>
        private static string GetProjectProfileName(Document doc)
        {
            string identity = GetProjectIdentity(doc);
            using (SHA256 sha = SHA256.Create())
            {
                // Uppercasing first makes two paths that differ only in letter case share one
                // profile.
                string key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity.ToUpperInvariant())), 0, 8).Replace("-", "");
                string projectName = Path.GetFileNameWithoutExtension(identity);
                foreach (char invalid in Path.GetInvalidFileNameChars())
                {
                    projectName = projectName.Replace(invalid, '_');
                }
                return projectName + "_" + key + ".json";
            }
        }

        /// <summary>
        /// A saved model is identified by its full path; an unsaved one by its project information
        /// UniqueId, then its title, then a fixed fallback. The identity therefore changes once the
        /// model is first saved, and the profile file changes with it.
        /// </summary>
        private static string GetProjectIdentity(Document doc)
        {
            return string.IsNullOrWhiteSpace(doc?.PathName)
                ? doc?.ProjectInformation?.UniqueId ?? doc?.Title ?? "UnsavedProject"
                : Path.GetFullPath(doc.PathName);
        }

        private static string GetProjectKey(Document doc)
        {
            string identity = GetProjectIdentity(doc);
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity.ToUpperInvariant()))).Replace("-", "");
            }
        }

        public double TextSizeMillimeters
        {
            get { return RenderSettings.TextSizeMillimeters; }
            // Clamps to 0.5–20 mm, so 25 becomes 20 and 0.1 becomes 0.5.
            set { RenderSettings.TextSizeMillimeters = Math.Max(0.5, Math.Min(20.0, value)); }
        }

        /// <summary>
        /// The profile's text size is applied after the merge; 0 or a negative value falls back to
        /// 2.5 before the setter clamps it.
        /// </summary>
        public TableGenProfile LoadProfile()
        {
            var profile = LoadProfileFile();
            MergeModelLinks(profile);
            TextSizeMillimeters = profile.TextSizeMillimeters <= 0 ? 2.5 : profile.TextSizeMillimeters;
            return profile;
        }

        private TableGenProfile LoadProfileFile()
        {
            // With no profile file yet, an empty profile tagged with this project's key is
            // returned.
            if (!File.Exists(_profilePath)) return new TableGenProfile { ProjectKey = _projectKey };
            using (var stream = File.OpenRead(_profilePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(TableGenProfile));
                // A file that deserializes to something other than a TableGenProfile yields an
                // empty profile rather than null.
                var profile = serializer.ReadObject(stream) as TableGenProfile ?? new TableGenProfile();
                // A profile carrying a different project key is replaced by an empty one. A
                // profile with no key is adopted and stamped with this project's key.
                if (!string.IsNullOrWhiteSpace(profile.ProjectKey) && !string.Equals(profile.ProjectKey, _projectKey, StringComparison.OrdinalIgnoreCase))
                {
                    return new TableGenProfile { ProjectKey = _projectKey };
                }
                profile.ProjectKey = _projectKey;
                return profile;
            }
        }

        /// <summary>
        /// Rewrites the whole profile from the given rows, so any link not in rows is dropped from
        /// the file. The saved text size is the current shared value, not any row's. rows must not
        /// be null.
        /// </summary>
        public void SaveProfile(IEnumerable<TableLinkRow> rows)
        {
            var profile = new TableGenProfile
            {
                ProjectKey = _projectKey,
                TextSizeMillimeters = TextSizeMillimeters,
                Links = rows.Select(row => row.ToRecord()).ToList()
            };
            using (var stream = File.Create(_profilePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(TableGenProfile));
                serializer.WriteObject(stream, profile);
            }
        }

        /// <summary>
        /// Same format as SaveProfile, but written to a chosen path; a null rows argument writes an
        /// empty link list.
        /// </summary>
        public void ExportProfile(string path, IEnumerable<TableLinkRow> rows)
        {
            var profile = new TableGenProfile
            {
                ProjectKey = _projectKey,
                TextSizeMillimeters = TextSizeMillimeters,
                Links = (rows ?? Enumerable.Empty<TableLinkRow>()).Select(row => row.ToRecord()).ToList()
            };
            using (var stream = File.Create(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(TableGenProfile));
                serializer.WriteObject(stream, profile);
            }
        }

        /// <summary>
        /// Unlike LoadProfileFile, no key check is made. The imported profile is stamped with this
        /// project's key, so a profile from another project can be brought in and then merged with
        /// the links found on this model's views.
        /// </summary>
        public TableGenProfile ImportProfile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Profile file was not found.", path);
            using (var stream = File.OpenRead(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(TableGenProfile));
                var profile = serializer.ReadObject(stream) as TableGenProfile ?? new TableGenProfile();
                profile.ProjectKey = _projectKey;
                MergeModelLinks(profile);
                TextSizeMillimeters = profile.TextSizeMillimeters <= 0 ? 2.5 : profile.TextSizeMillimeters;
                return profile;
            }
        }

        /// <summary>
        /// The default region is the first entry of GetRegions, which for a workbook is the first
        /// worksheet's used range. This overload therefore opens .xlsx/.xlsm files.
        /// </summary>
        public TableLinkRow BuildNewLink(string path)
        {
            var region = GetDefaultRegion(path);
            return BuildNewLink(path, region);
        }

        public TableLinkRow BuildNewLink(string path, ExcelRegionOption region)
        {
            var modified = File.GetLastWriteTimeUtc(path);
            // ViewId -1 marks a row not yet bound to a view, because ResolveExistingView only
            // tries the id when it is above 0. LastModified uses the round-trip "o" format so that
            // RefreshState can parse it back.
            return new TableLinkRow
            {
                Guid = Guid.NewGuid().ToString(),
                ViewId = -1,
                ViewName = GetUniqueViewName(GetViewName(path)),
                ViewType = "Drafting",
                FilePath = path,
                Worksheet = region?.Worksheet ?? GetDefaultWorksheetName(path),
                Region = region?.Region ?? "<Used Range>",
                LastModified = modified.ToString("o"),
                AutoSync = false,
                TextSizeMillimeters = TextSizeMillimeters,
                State = TableGenState.ToCreate,
                Status = "New table link"
            };
        }

        /// <summary>
        /// Checks run in priority order: missing file, then missing view, then a changed file, then
        /// create versus up to date. ResolveExistingView may rebind ViewId by GUID or name, so
        /// MissingView only results when an id was set and no fallback found a view.
        /// </summary>
        public void RefreshState(TableLinkRow row)
        {
            if (!File.Exists(row.FilePath))
            {
                row.State = TableGenState.MissingFile;
                row.Status = "File not found";
                return;
            }
            var view = ResolveExistingView(row);
            if (row.ViewId > 0 && view == null)
            {
                row.State = TableGenState.MissingView;
                row.Status = "View not found";
                return;
            }
            var modified = File.GetLastWriteTimeUtc(row.FilePath);
            DateTime previous;
            // A one-second tolerance absorbs timestamp rounding. A stored 10:00:00.4 against a
            // file time of 10:00:01.2 is not counted as modified, because 10:00:01.2 is not later
            // than 10:00:01.4. An unparsable LastModified skips this check.
            if (DateTime.TryParse(row.LastModified, out previous) && modified > previous.ToUniversalTime().AddSeconds(1))
            {
                row.State = TableGenState.Modified;
                row.Status = "Excel/text file modified";
                return;
            }
            row.State = view == null ? TableGenState.ToCreate : TableGenState.UpToDate;
            row.Status = row.State == TableGenState.UpToDate ? "Up to date" : "Ready to create";
        }

        /// <summary>
        /// Files other than .xlsx/.xlsm give one entry named after the file. A workbook lists, per
        /// sheet, its used range and then its sheet-scoped names, followed by workbook-scoped names
        /// under "&lt;Workbook&gt;". For example, sheets A and B, a name T1 on A and a workbook
        /// name All give A/&lt;Used Range&gt;, A/T1, B/&lt;Used Range&gt;, &lt;Workbook&gt;/All.
        /// </summary>
        public List<ExcelRegionOption> GetRegions(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".xlsx" && ext != ".xlsm")
                return new List<ExcelRegionOption> { new ExcelRegionOption { Worksheet = Path.GetFileName(path), Region = "<Used Range>" } };

            var result = new List<ExcelRegionOption>();
            using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
            {
                foreach (var ws in workbook.Worksheets)
                {
                    result.Add(new ExcelRegionOption { Worksheet = ws.Name, Region = "<Used Range>" });
                    foreach (var name in ws.DefinedNames)
                        result.Add(new ExcelRegionOption { Worksheet = ws.Name, Region = name.Name });
                }
                foreach (var name in workbook.DefinedNames)
                    result.Add(new ExcelRegionOption { Worksheet = "<Workbook>", Region = name.Name });
            }
            return result;
        }

        private ExcelRegionOption GetDefaultRegion(string path)
        {
            var region = GetRegions(path).FirstOrDefault();
            // Only reached when a workbook has no worksheets at all.
            if (region == null)
            {
                region = new ExcelRegionOption
                {
                    Worksheet = GetDefaultWorksheetName(path),
                    Region = "<Used Range>"
                };
            }
            return region;
        }

        /// <summary>
        /// The row's text size becomes the shared text size before reading and drawing. Empty
        /// tables throw, and a cancelled large-table prompt returns with nothing changed; both
        /// happen before any transaction starts.
        /// </summary>
        public void CreateOrUpdate(TableLinkRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (!File.Exists(row.FilePath)) throw new FileNotFoundException("Table source file was not found.", row.FilePath);
            TextSizeMillimeters = row.TextSizeMillimeters;
            var table = ReadTable(row.FilePath, row.Worksheet, row.Region);
            if (table.Rows.Count == 0 || table.ColumnCount == 0)
                throw new InvalidOperationException("The selected file does not contain table data.");

            // Tables over 250 rows or 40 columns ask for confirmation first.
            if (table.Rows.Count > 250 || table.ColumnCount > 40)
            {
                var dialog = new TaskDialog(ToolName)
                {
                    MainInstruction = "This table is large.",
                    MainContent = $"Rows: {table.Rows.Count}\nColumns: {table.ColumnCount}\n\nCreating many text notes and lines may take time.",
                    CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel
                };
                if (dialog.Show() != TaskDialogResult.Ok) return;
            }

            // If anything inside throws, the transaction is disposed without a commit and Revit
            // rolls the model changes back.
            using (var tx = new Transaction(_doc, "LookTool Table Update"))
            {
                tx.Start();
                var view = GetOrCreateTableView(row);
                if (view == null) throw new InvalidOperationException("Could not create or find a target Revit view.");
                DeleteGeneratedElements(row);
                // For the Schedule type, GetOrCreateTableView only returns a ViewSchedule, because
                // IsCompatibleTargetView or CreateFreeFormSchedule guarantees it, so the cast does
                // not yield null.
                if (row.ViewType == "Schedule")
                {
                    row.GeneratedElementIds = DrawNativeSchedule(view as ViewSchedule, table);
                }
                else
                {
                    var textType = GetDefaultTextNoteType();
                    if (textType == null) throw new InvalidOperationException("No TextNoteType is available in this project.");
                    row.GeneratedElementIds = DrawTable(view, textType, table);
                }
                // The row is updated before SaveViewMetadata so that the JSON stored on the view
                // carries the new view id, timestamp and state.
                row.ViewId = view.Id.IntegerValue;
                row.ViewName = view.Name;
                row.LastModified = File.GetLastWriteTimeUtc(row.FilePath).ToString("o");
                row.State = TableGenState.UpToDate;
                row.Status = "Updated";
                SaveViewMetadata(view, row);
                _doc.Regenerate();
                tx.Commit();
            }
        }

        /// <summary>
        /// BuildNewLink supplies a fresh GUID and ViewId -1, so the copy gets its own view when
        /// created. The region it computed is then overwritten with the source's.
        /// </summary>
        public TableLinkRow Duplicate(TableLinkRow source)
        {
            var copy = BuildNewLink(source.FilePath);
            copy.ViewName = GetUniqueViewName(source.ViewName + " Copy");
            copy.ViewType = source.ViewType;
            copy.Worksheet = source.Worksheet;
            copy.Region = source.Region;
            copy.AutoSync = source.AutoSync;
            copy.TextSizeMillimeters = source.TextSizeMillimeters;
            return copy;
        }

        public void Delete(TableLinkRow row, bool deleteView)
        {
            using (var tx = new Transaction(_doc, "LookTool Table Delete"))
            {
                tx.Start();
                // With deleteView set but no stored id above 0, the else branch runs instead,
                // clearing metadata and generated elements.
                if (deleteView && row.ViewId > 0)
                {
                    var view = _doc.GetElement(new ElementId(row.ViewId));
                    if (view != null) _doc.Delete(view.Id);
                }
                else
                {
                    // Metadata is cleared before the generated elements are deleted.
                    ClearViewMetadata(row);
                    DeleteGeneratedElements(row);
                }
                tx.Commit();
            }
        }

        public void OpenFile(TableLinkRow row)
        {
            // Opens the file with its associated program; a missing file is ignored without error.
            if (File.Exists(row.FilePath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.FilePath) { UseShellExecute = true });
        }

        public void OpenFolder(TableLinkRow row)
        {
            var folder = Path.GetDirectoryName(row.FilePath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }

        public View GetView(TableLinkRow row)
        {
            return ResolveExistingView(row);
        }

        /// <summary>
        /// An existing view of the right kind is reused. Otherwise one is created according to
        /// ViewType, and any value other than "Legend" or "Schedule" creates a drafting view.
        /// </summary>
        private View GetOrCreateTableView(TableLinkRow row)
        {
            var existing = ResolveExistingView(row);
            if (existing != null) return existing;

            if (row.ViewType == "Legend")
            {
                var legend = CreateLegendView(row.ViewName);
                // A new legend is a duplicate of another legend, so ClearViewElements runs on it
                // before it is used.
                ClearViewElements(legend);
                return legend;
            }
            if (row.ViewType == "Schedule")
            {
                return CreateFreeFormSchedule(row.ViewName);
            }
            return CreateDraftingView(row.ViewName);
        }

        /// <summary>
        /// Lookup order is stored id, then the GUID in a view's extensible storage, then a
        /// case-insensitive name match, each limited to non-template views of the row's kind. Every
        /// hit writes the view's current id and name back into the row, so renames show up in the
        /// row.
        /// </summary>
        private View ResolveExistingView(TableLinkRow row)
        {
            if (row == null) return null;

            if (row.ViewId > 0)
            {
                var byId = _doc.GetElement(new ElementId(row.ViewId)) as View;
                if (IsCompatibleTargetView(byId, row.ViewType))
                {
                    row.ViewName = byId.Name;
                    return byId;
                }
            }

            var byGuid = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(view => !view.IsTemplate && IsCompatibleTargetView(view, row.ViewType))
                .FirstOrDefault(view =>
                {
                    var record = ReadViewMetadata(view);
                    return record != null && !string.IsNullOrWhiteSpace(record.Guid) && string.Equals(record.Guid, row.Guid, StringComparison.OrdinalIgnoreCase);
                });
            if (byGuid != null)
            {
                row.ViewId = byGuid.Id.IntegerValue;
                row.ViewName = byGuid.Name;
                return byGuid;
            }

            if (!string.IsNullOrWhiteSpace(row.ViewName))
            {
                // A view with the same name and kind is adopted even if it carries no metadata.
                var byName = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(view => !view.IsTemplate && IsCompatibleTargetView(view, row.ViewType))
                    .FirstOrDefault(view => string.Equals(view.Name, row.ViewName, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    row.ViewId = byName.Id.IntegerValue;
                    row.ViewName = byName.Name;
                    return byName;
                }
            }

            return null;
        }

        /// <summary>
        /// Any view type string other than "Legend" or "Schedule" means a drafting view.
        /// </summary>
        private static bool IsCompatibleTargetView(View view, string viewType)
        {
            if (view == null) return false;
            if (viewType == "Legend") return view.ViewType == ViewType.Legend;
            if (viewType == "Schedule") return view is ViewSchedule;
            return view is ViewDrafting;
        }

        /// <summary>
        /// Profile records are keyed by GUID, and blank GUIDs get a new one. Then each non-template
        /// view whose metadata has a GUID replaces the record with that GUID and supplies the
        /// current view id and name. For example, profile link A named "Table 1" plus a view
        /// holding A, now named "Table X", gives one record "Table X". Among duplicate GUIDs the
        /// last one wins.
        /// </summary>
        private void MergeModelLinks(TableGenProfile profile)
        {
            var linksByGuid = new Dictionary<string, TableLinkRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in profile.Links ?? new List<TableLinkRecord>())
            {
                var guid = string.IsNullOrWhiteSpace(record.Guid) ? Guid.NewGuid().ToString() : record.Guid;
                record.Guid = guid;
                linksByGuid[guid] = record;
            }

            foreach (var view in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(view => !view.IsTemplate))
            {
                var record = ReadViewMetadata(view);
                if (record == null || string.IsNullOrWhiteSpace(record.Guid)) continue;
                record.ViewId = view.Id.IntegerValue;
                record.ViewName = view.Name;
                linksByGuid[record.Guid] = record;
            }

            // The result is sorted by view name, then worksheet.
            profile.Links = linksByGuid.Values.OrderBy(record => record.ViewName).ThenBy(record => record.Worksheet).ToList();
        }

        /// <summary>
        /// The GUID is stored in its own field alongside the full record JSON. A null GUID is
        /// stored as "", and SetEntity replaces any earlier entity of this schema on the view.
        /// </summary>
        private void SaveViewMetadata(View view, TableLinkRow row)
        {
            if (view == null || row == null)
            {
                return;
            }

            var schema = GetMetadataSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField(MetadataGuidField), row.Guid ?? "");
            entity.Set(schema.GetField(MetadataRecordField), SerializeRecord(row.ToRecord()));
            view.SetEntity(entity);
        }

        private void ClearViewMetadata(TableLinkRow row)
        {
            var view = GetView(row);
            // Only Lookup is used here, so clearing never creates the schema; if it was never
            // created there is nothing to remove.
            var schema = Schema.Lookup(MetadataSchemaGuid);
            if (view == null || schema == null)
            {
                return;
            }
            try { view.DeleteEntity(schema); }
            catch { }
        }

        private TableLinkRecord ReadViewMetadata(View view)
        {
            // Reading also uses Lookup rather than GetMetadataSchema, so scanning views never
            // registers the schema.
            var schema = Schema.Lookup(MetadataSchemaGuid);
            if (schema == null || view == null)
            {
                return null;
            }
            var entity = view.GetEntity(schema);
            if (entity == null || !entity.IsValid())
            {
                return null;
            }
            try
            {
                var record = DeserializeRecord(entity.Get<string>(schema.GetField(MetadataRecordField)));
                if (record == null) return null;
                var guid = entity.Get<string>(schema.GetField(MetadataGuidField));
                // A non-blank GUID field takes precedence over the GUID inside the JSON.
                if (!string.IsNullOrWhiteSpace(guid)) record.Guid = guid;
                return record;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the registered schema if present; otherwise builds it with two string fields and
        /// public read and write access.
        /// </summary>
        private static Schema GetMetadataSchema()
        {
            var schema = Schema.Lookup(MetadataSchemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(MetadataSchemaGuid);
            builder.SetSchemaName(MetadataSchemaName);
            builder.SetVendorId(MetadataVendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(MetadataGuidField, typeof(string));
            builder.AddSimpleField(MetadataRecordField, typeof(string));
            return builder.Finish();
        }

        private static string SerializeRecord(TableLinkRecord record)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TableLinkRecord)).WriteObject(stream, record);
                // The record is kept as UTF-8 JSON text so that it fits a simple string field.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static TableLinkRecord DeserializeRecord(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new DataContractJsonSerializer(typeof(TableLinkRecord)).ReadObject(stream) as TableLinkRecord;
            }
        }

        /// <summary>
        /// Creation falls back in order: a key schedule for the preferred category, then a schedule
        /// with InvalidElementId as category, then a regular schedule for the preferred category.
        /// The name is assigned only after the definition is prepared.
        /// </summary>
        private ViewSchedule CreateFreeFormSchedule(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "TG - Imported Schedule";
            ViewSchedule schedule;
            try
            {
                schedule = ViewSchedule.CreateKeySchedule(_doc, GetPreferredScheduleCategoryId());
            }
            catch
            {
                try { schedule = ViewSchedule.CreateSchedule(_doc, ElementId.InvalidElementId); }
                catch { schedule = ViewSchedule.CreateSchedule(_doc, GetPreferredScheduleCategoryId()); }
            }
            PrepareTableScheduleDefinition(schedule);
            schedule.Name = GetUniqueViewName(baseName);
            return schedule;
        }

        /// <summary>
        /// Generic Models is preferred; otherwise the first valid schedule category is used. If
        /// none exists, this throws.
        /// </summary>
        private ElementId GetPreferredScheduleCategoryId()
        {
            var knownCategory = new ElementId(BuiltInCategory.OST_GenericModel);
            if (ViewSchedule.IsValidCategoryForSchedule(knownCategory)) return knownCategory;
            foreach (var categoryId in ViewSchedule.GetValidCategoriesForSchedule())
            {
                if (categoryId != null && categoryId != ElementId.InvalidElementId) return categoryId;
            }
            throw new InvalidOperationException("No valid schedule category is available in this project.");
        }

        /// <summary>
        /// Reduces the definition to one visible host column, with the title and grid lines shown,
        /// no headers, no filters and no totals.
        /// </summary>
        private static void PrepareTableScheduleDefinition(ViewSchedule schedule)
        {
            var definition = schedule.Definition;
            definition.ShowTitle = true;
            definition.ShowHeaders = false;
            definition.ShowGridLines = true;
            DisableScheduleTotals(definition);

            // Host field choice: the accepted parameter already in the schedule or added now, else
            // the first existing field, else the first schedulable field that can be added.
            var hostFieldId = GetPreferredHostFieldId(definition);
            var fields = definition.GetFieldOrder();
            if (hostFieldId == ScheduleFieldId.InvalidScheduleFieldId && fields != null && fields.Count > 0)
            {
                hostFieldId = fields[0];
            }
            if (hostFieldId == ScheduleFieldId.InvalidScheduleFieldId)
            {
                foreach (var candidate in definition.GetSchedulableFields())
                {
                    try
                    {
                        hostFieldId = definition.AddField(candidate).FieldId;
                        break;
                    }
                    catch { }
                }
            }
            if (hostFieldId == ScheduleFieldId.InvalidScheduleFieldId)
            {
                throw new InvalidOperationException("Could not add a schedule field required to host the imported table.");
            }

            // Every field except the host field is removed, last first, so removal does not shift
            // the positions of fields not yet removed.
            foreach (var fieldId in definition.GetFieldOrder().Where(id => id != hostFieldId).Reverse().ToList())
            {
                try { definition.RemoveField(fieldId); }
                catch { }
            }

            try
            {
                var field = definition.GetField(hostFieldId);
                field.ColumnHeading = string.Empty;
                field.IsHidden = false;
            }
            catch { }

            // Filters are removed from the highest index down, because removing by index shifts
            // later filters. For example, a count of 3 removes 2, then 1, then 0.
            for (var i = definition.GetFilterCount() - 1; i >= 0; i--)
            {
                try { definition.RemoveFilter(i); }
                catch { }
            }
            DisableScheduleTotals(definition);
        }

        /// <summary>
        /// Looks for the accepted parameter among fields already in the schedule first, then among
        /// schedulable fields, adding it if found. Failing fields are skipped, and
        /// InvalidScheduleFieldId means no match.
        /// </summary>
        private static ScheduleFieldId GetPreferredHostFieldId(ScheduleDefinition definition)
        {
            var acceptedParameters = new[]
            {
                new ElementId((BuiltInParameter)TableHostParameterId),
            };
            foreach (var fieldId in definition.GetFieldOrder())
            {
                try
                {
                    var schedulable = definition.GetField(fieldId).GetSchedulableField();
                    if (schedulable != null && acceptedParameters.Contains(schedulable.ParameterId))
                    {
                        return fieldId;
                    }
                }
                catch { }
            }

            foreach (var schedulable in definition.GetSchedulableFields())
            {
                try
                {
                    if (acceptedParameters.Contains(schedulable.ParameterId))
                    {
                        return definition.AddField(schedulable).FieldId;
                    }
                }
                catch { }
            }
            return ScheduleFieldId.InvalidScheduleFieldId;
        }

        private ViewDrafting CreateDraftingView(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "TG - Imported Table";
            // Uses the first drafting ViewFamilyType found and throws if the project has none.
            var type = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            if (type == null) throw new InvalidOperationException("No drafting view type found in this project.");
            var view = ViewDrafting.Create(_doc, type.Id);
            view.Name = GetUniqueViewName(baseName);
            return view;
        }

        /// <summary>
        /// Requires an existing non-template legend. It is duplicated with the plain Duplicate
        /// option and renamed to a unique name.
        /// </summary>
        private View CreateLegendView(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "TG - Imported Legend Table";
            var template = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(view => view.ViewType == ViewType.Legend && !view.IsTemplate);
            if (template == null)
                throw new InvalidOperationException("No legend view exists in this project. Create one blank legend first, then try Table Legend mode again.");

            var duplicatedId = template.Duplicate(ViewDuplicateOption.Duplicate);
            var legend = _doc.GetElement(duplicatedId) as View;
            legend.Name = GetUniqueViewName(baseName);
            return legend;
        }
    }
}
