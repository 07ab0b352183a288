// A stand-in for Revit's API, not Revit: schedules, their definition, fields and filters.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        private readonly TableData _tableData = new TableData();

        private ViewSchedule() : base(ViewType.Schedule)
        {
        }

        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();

        public TableData GetTableData() => _tableData;

        /// <summary>
        /// Only the generic model category is valid here; Revit accepts many categories.
        /// </summary>
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => categoryId == new ElementId(BuiltInCategory.OST_GenericModel);

        public static ICollection<ElementId> GetValidCategoriesForSchedule() => new List<ElementId> { new ElementId(BuiltInCategory.OST_GenericModel) };

        public static ViewSchedule CreateKeySchedule(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryForSchedule(categoryId)) throw new ArgumentException("The category cannot be scheduled.", nameof(categoryId));
            return Create(document, "Key Schedule");
        }

        /// <summary>An invalid category id makes a multi-category schedule.</summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            if (categoryId != ElementId.InvalidElementId && !IsValidCategoryForSchedule(categoryId))
                throw new ArgumentException("The category cannot be scheduled.", nameof(categoryId));
            return Create(document, "Schedule");
        }

        private static ViewSchedule Create(Document document, string baseName)
        {
            document.RequireTransaction();
            return document.Add(new ViewSchedule { Name = UniqueName(document, baseName) });
        }
    }

    /// <summary>
    /// A new definition holds one field and offers it and one more (parameter -1002500, which a
    /// key schedule can be hosted on) as schedulable fields.
    /// </summary>
    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<SchedulableField> _schedulableFields = new List<SchedulableField>
        {
            new SchedulableField(new ElementId(-1000002)),
            new SchedulableField(new ElementId(-1002500))
        };
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private int _nextFieldId;

        internal ScheduleDefinition()
        {
            AddField(_schedulableFields[0]);
        }

        public bool ShowTitle { get; set; }
        public bool ShowHeaders { get; set; } = true;
        public bool ShowGridLines { get; set; } = true;
        public bool ShowGrandTotalCount { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotal { get; set; }
        public bool IsItemized { get; set; } = true;

        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

        public IList<SchedulableField> GetSchedulableFields() => _schedulableFields.ToList();

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            // No transaction is required here, unlike Revit, which throws when a schedule is
            // changed outside one.
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField);
            _fields.Add(field);
            return field;
        }

        public void RemoveField(ScheduleFieldId fieldId)
        {
            _fields.Remove(GetField(fieldId));
        }

        public ScheduleField GetField(ScheduleFieldId fieldId)
        {
            ScheduleField field = _fields.FirstOrDefault(f => f.FieldId == fieldId);
            if (field == null) throw new ArgumentException("The field is not in this schedule.", nameof(fieldId));
            return field;
        }

        public void AddFilter(ScheduleFilter filter)
        {
            // This only checks that the field is in the schedule. Revit also refuses a field or
            // filter type it cannot filter by.
            GetField(filter.FieldId);
            _filters.Add(filter);
        }

        public void RemoveFilter(int index)
        {
            _filters.RemoveAt(index);
        }

        public int GetFilterCount() => _filters.Count;
    }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public static readonly ScheduleFieldId InvalidScheduleFieldId = new ScheduleFieldId(-1);

        public ScheduleFieldId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public bool Equals(ScheduleFieldId other) => !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public class SchedulableField
    {
        public SchedulableField(ElementId parameterId)
        {
            ParameterId = parameterId;
        }

        public ElementId ParameterId { get; }
    }

    public class ScheduleField
    {
        private readonly SchedulableField _schedulableField;

        internal ScheduleField(ScheduleFieldId fieldId, SchedulableField schedulableField)
        {
            FieldId = fieldId;
            _schedulableField = schedulableField;
        }

        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; } = "";
        public bool IsHidden { get; set; }

        public SchedulableField GetSchedulableField() => _schedulableField;
    }

    public enum ScheduleFilterType
    {
        Equal
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            Value = value;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        public string Value { get; }
    }
}
