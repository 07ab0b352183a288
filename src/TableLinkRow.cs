/*
 * Bindable row model for one table link, pairing the persisted link fields with screen-only state
 * (selection, generation state, status text) and converting to and from TableLinkRecord. Only text
 * size, Selected, AutoSync, State and Status raise PropertyChanged; the other properties change
 * silently. FromRecord starts every row as UpToDate with an empty status, and ToRecord leaves
 * Selected, State and Status out.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace LookToolAddin
{
    internal class TableLinkRow : INotifyPropertyChanged
    {
        private bool _selected;
        private bool _autoSync;
        private TableGenState _state;
        private string _status;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Guid { get; set; }
        public int ViewId { get; set; }
        public string ViewName { get; set; }
        public string ViewType { get; set; }
        public string FilePath { get; set; }
        public string Worksheet { get; set; }
        public string Region { get; set; }
        public string LastModified { get; set; }
        private double _textSizeMillimeters = 2.5;
        public double TextSizeMillimeters
        {
            get => _textSizeMillimeters;
            set
            {
                // Non-positive input falls back to the 2.5 default, and anything else is clamped
                // to 0.5 through 20: 0 gives 2.5, 0.2 gives 0.5, 35 gives 20.
                _textSizeMillimeters = value <= 0 ? 2.5 : System.Math.Max(0.5, System.Math.Min(20.0, value));
                OnChanged(nameof(TextSizeMillimeters));
            }
        }
        /// <summary>
        /// Starts as an empty list, but the setter accepts null, so ToRecord replaces a null list
        /// with a new empty one.
        /// </summary>
        public List<int> GeneratedElementIds { get; set; } = new List<int>();

        public bool Selected
        {
            get => _selected;
            set { _selected = value; OnChanged(nameof(Selected)); }
        }

        public bool AutoSync
        {
            get => _autoSync;
            set { _autoSync = value; OnChanged(nameof(AutoSync)); }
        }

        public TableGenState State
        {
            get => _state;
            set { _state = value; OnChanged(nameof(State)); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; OnChanged(nameof(Status)); }
        }

        /// <summary>
        /// The text size still passes through the property setter, so a stored 50 loads as 20. The
        /// row keeps the record's own id list instance rather than a copy.
        /// </summary>
        public static TableLinkRow FromRecord(TableLinkRecord record)
        {
            return new TableLinkRow
            {
                Guid = record.Guid,
                ViewId = record.ViewId,
                ViewName = record.ViewName,
                ViewType = record.ViewType,
                FilePath = record.FilePath,
                Worksheet = record.Worksheet,
                Region = record.Region,
                LastModified = record.LastModified,
                AutoSync = record.AutoSync,
                TextSizeMillimeters = record.TextSizeMillimeters <= 0 ? 2.5 : record.TextSizeMillimeters,
                GeneratedElementIds = record.GeneratedElementIds ?? new List<int>(),
                State = TableGenState.UpToDate,
                Status = "",
            };
        }

        /// <summary>
        /// The id list reference is handed to the new record, so the row and the record share one
        /// list.
        /// </summary>
        public TableLinkRecord ToRecord()
        {
            return new TableLinkRecord
            {
                Guid = Guid,
                ViewId = ViewId,
                ViewName = ViewName,
                ViewType = ViewType,
                FilePath = FilePath,
                Worksheet = Worksheet,
                Region = Region,
                LastModified = LastModified,
                AutoSync = AutoSync,
                TextSizeMillimeters = TextSizeMillimeters,
                GeneratedElementIds = GeneratedElementIds ?? new List<int>(),
            };
        }

        /// <summary>
        /// Fires on every set, even when the new value equals the old one.
        /// </summary>
        private void OnChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
