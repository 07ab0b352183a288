/*
 * Builds a fixed-size dialog entirely in code that collects the inputs for adding tables: a copy
 * count, a spreadsheet or delimited text file, a worksheet, a region on it and a target view type.
 * Choosing a file through the browse button asks TableGenService for that file's regions, fills
 * the worksheet list with their distinct worksheet names, and each worksheet change refilters the
 * region list from the cached regions. Pressing Add validates every input and copies them into the
 * public read-only properties, then closes with DialogResult true. Callers should read those
 * properties only after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace LookToolAddin
{
    internal class AddTableWindow : Window
    {
        /// <summary>
        /// Used only in LoadRegions, to read the region list of the chosen file.
        /// </summary>
        private readonly TableGenService _service;
        private readonly TextBox _copiesBox;
        private readonly TextBox _fileBox;
        private readonly ComboBox _worksheetBox;
        private readonly ComboBox _regionBox;
        private readonly ComboBox _viewTypeBox;
        /// <summary>
        /// Holds every region returned for the current file, and RefreshRegionList filters it by
        /// worksheet. It starts empty so filtering works before any file is loaded, and each
        /// successful load replaces it rather than merging.
        /// </summary>
        private List<ExcelRegionOption> _regions = new List<ExcelRegionOption>();

        /// <summary>
        /// These four properties keep their defaults unless OnAdd passes validation, so cancelling
        /// or closing the window leaves them unset.
        /// </summary>
        public int NumberOfCopies { get; private set; }
        public string FilePath { get; private set; }
        public ExcelRegionOption SelectedRegion { get; private set; }
        public string SelectedViewType { get; private set; }

        public AddTableWindow(TableGenService service)
        {
            _service = service;
            Title = "Add Tables";
            Width = 620;
            Height = 340;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new Grid { Margin = new Thickness(14) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            // Seven auto-height rows: 0 title, 1 copies, 2 file, 3 worksheet, 4 region, 5 view
            // type, 6 buttons. The row numbers passed to the helpers below must match this layout.
            for (int i = 0; i < 7; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var title = new TextBlock { Text = "LookTool", FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };
            Grid.SetColumnSpan(title, 3);
            root.Children.Add(title);

            _copiesBox = AddTextRow(root, 1, "Number of Copies", "1");
            // The file box is read-only, so a path can only arrive through the browse dialog, and
            // that dialog is also what triggers region loading.
            _fileBox = AddTextRow(root, 2, "Excel File", "", true);
            var browse = new Button
            {
                Content = "...",
                Width = 30,
                Height = 28,
                Margin = new Thickness(4, 4, 0, 4)
            };
            browse.Click += OnBrowse;
            // The browse button takes the narrow third column beside the file box. That is why
            // text rows span only column 1 while combo rows span columns 1 and 2.
            Grid.SetRow(browse, 2);
            Grid.SetColumn(browse, 2);
            root.Children.Add(browse);

            _worksheetBox = AddComboRow(root, 3, "WorkSheet");
            // Every worksheet selection change rebuilds the region list, so the offered regions
            // always belong to the selected worksheet.
            _worksheetBox.SelectionChanged += (s, e) => RefreshRegionList();
            _regionBox = AddComboRow(root, 4, "WorkSheet Region");
            _viewTypeBox = AddComboRow(root, 5, "View Type");
            _viewTypeBox.ItemsSource = new[] { "Legend View", "Schedule View", "Drafting View" };
            // Index 2 preselects Drafting View. These strings must match the ones tested in
            // MapViewType, or the choice falls back to Drafting.
            _viewTypeBox.SelectedIndex = 2;

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // IsDefault lets Enter trigger Add. IsCancel on the next button lets Escape close the
            // dialog without DialogResult becoming true.
            var add = new Button { Content = "Add", Width = 84, Height = 30, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 84, Height = 30, IsCancel = true };
            add.Click += OnAdd;
            actions.Children.Add(add);
            actions.Children.Add(cancel);
            Grid.SetRow(actions, 6);
            Grid.SetColumn(actions, 1);
            Grid.SetColumnSpan(actions, 2);
            root.Children.Add(actions);

            Content = root;
        }

        /// <summary>
        /// Adds a right-aligned label in column 0 and a 28-pixel text box in column 1 of the given
        /// row. It returns the box so the constructor can keep it as a field.
        /// </summary>
        private TextBox AddTextRow(Grid root, int row, string label, string value, bool readOnly = false)
        {
            root.Children.Add(MakeLabel(label, row));
            var tb = new TextBox { Text = value, IsReadOnly = readOnly, Height = 28, Margin = new Thickness(4) };
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, 1);
            root.Children.Add(tb);
            return tb;
        }

        private ComboBox AddComboRow(Grid root, int row, string label)
        {
            root.Children.Add(MakeLabel(label, row));
            var combo = new ComboBox { Height = 28, Margin = new Thickness(4), IsEditable = false };
            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, 1);
            Grid.SetColumnSpan(combo, 2);
            root.Children.Add(combo);
            return combo;
        }

        private TextBlock MakeLabel(string text, int row)
        {
            var label = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 8, 4)
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Excel/Text file",
                Filter = "Excel/Text files (*.xlsx;*.xlsm;*.tsv;*.csv)|*.xlsx;*.xlsm;*.tsv;*.csv|Excel files (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Text files (*.tsv;*.csv)|*.tsv;*.csv",
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves the
            // current file and both lists unchanged.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            _fileBox.Text = dialog.FileName;
            LoadRegions(dialog.FileName);
        }

        /// <summary>
        /// If GetRegions throws, the message is shown and _regions and both lists keep their
        /// previous contents, although the file box already shows the new path.
        /// </summary>
        private void LoadRegions(string path)
        {
            try
            {
                _regions = _service.GetRegions(path);
                // Each worksheet name appears once, even when several regions share it.
                var worksheets = _regions.Select(r => r.Worksheet).Distinct().ToList();
                _worksheetBox.ItemsSource = worksheets;
                // Selects the first worksheet, or none when the file yielded no regions, in which
                // case the region list ends up empty.
                _worksheetBox.SelectedIndex = _worksheetBox.Items.Count > 0 ? 0 : -1;
                RefreshRegionList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "LookTool Table");
            }
        }

        /// <summary>
        /// With no worksheet selected, worksheet is null and the filter keeps only regions whose
        /// Worksheet is null.
        /// </summary>
        private void RefreshRegionList()
        {
            var worksheet = _worksheetBox.SelectedItem as string;
            var regions = _regions.Where(r => r.Worksheet == worksheet).ToList();
            _regionBox.ItemsSource = regions.Select(r => r.Region).ToList();
            _regionBox.SelectedIndex = _regionBox.Items.Count > 0 ? 0 : -1;
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            int copies;
            // Rejects non-numeric text, zero, negatives and anything over 999. For example, "0"
            // and "1000" fail while "12" passes.
            if (!int.TryParse(_copiesBox.Text, out copies) || copies < 1 || copies > 999)
            {
                MessageBox.Show(this, "Number of Copies must be between 1 and 999.", "LookTool Table");
                return;
            }
            // Existence is checked again at Add time because the file may have been moved or
            // deleted since it was browsed.
            if (string.IsNullOrWhiteSpace(_fileBox.Text) || !System.IO.File.Exists(_fileBox.Text))
            {
                MessageBox.Show(this, "Please select a valid Excel/Text file.", "LookTool Table");
                return;
            }
            // Both values are read from the combo boxes rather than from _regions, so a new
            // ExcelRegionOption is built from the two strings below.
            var worksheet = _worksheetBox.SelectedItem as string;
            var region = _regionBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(worksheet) || string.IsNullOrWhiteSpace(region))
            {
                MessageBox.Show(this, "Please select worksheet and region.", "LookTool Table");
                return;
            }

            NumberOfCopies = copies;
            FilePath = _fileBox.Text;
            SelectedRegion = new ExcelRegionOption { Worksheet = worksheet, Region = region };
            // Turns the display label into a short name: Legend View gives Legend and Schedule
            // View gives Schedule. Anything else, including no selection, gives Drafting.
            SelectedViewType = MapViewType(_viewTypeBox.SelectedItem as string);
            // A true DialogResult is what tells the ShowDialog caller that the properties above
            // are filled.
            DialogResult = true;
            Close();
        }

        private string MapViewType(string value)
        {
            if (value == "Legend View") return "Legend";
            if (value == "Schedule View") return "Schedule";
            return "Drafting";
        }
    }
}
