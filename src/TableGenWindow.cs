/*
 * Shows a window inside Revit that keeps a list of links between spreadsheet regions and Revit
 * views, built entirely in code rather than XAML. Every row lives in one observable collection. A
 * DataGrid shows it through a filtered collection view, so the search box narrows the list without
 * removing rows. The constructor builds the UI, loads the stored profile through TableGenService,
 * refreshes each row's state, and then auto-syncs eligible rows. Most actions follow the same
 * pattern: change rows through the service, save the whole list with SaveProfile, then call
 * RefreshView to re-filter the grid and recount the footer. Actions work on rows whose Selected
 * checkbox is ticked, not on the grid's highlighted rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace LookToolAddin
{
    internal class TableGenWindow : Window
    {
        /// <summary>
        /// Picks the colour set that BuildButtonStyle gives a button.
        /// </summary>
        private enum ButtonKind
        {
            Accent,
            Secondary,
            Danger
        }

        /// <summary>
        /// A shared static palette: every window instance and every generated style reuses these
        /// same brush objects.
        /// </summary>
        private static readonly Brush AppBackground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 247, 250));
        private static readonly Brush Surface = Brushes.White;
        private static readonly Brush BorderBrushSoft = new SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 224, 232));
        private static readonly Brush TextPrimary = new SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 36, 48));
        private static readonly Brush TextMuted = new SolidColorBrush(System.Windows.Media.Color.FromRgb(92, 103, 118));
        private static readonly Brush Accent = new SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 99, 235));
        private static readonly Brush AccentHover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 78, 216));
        private static readonly Brush Danger = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));

        private readonly UIDocument _uiDoc;
        private readonly TableGenService _service;
        /// <summary>
        /// The single list of links that the window edits; SaveProfile and ExportProfile write out
        /// exactly this collection.
        /// </summary>
        private readonly ObservableCollection<TableLinkRow> _links = new ObservableCollection<TableLinkRow>();
        /// <summary>
        /// The default view over _links; the grid binds to it, so calling Refresh re-runs
        /// FilterLink over every row.
        /// </summary>
        private readonly ICollectionView _view;
        private DataGrid _grid;
        private TextBox _searchBox;
        private TextBlock _statusText;
        private TextBlock _progressText;

        public TableGenWindow(UIDocument uiDoc)
        {
            _uiDoc = uiDoc;
            _service = new TableGenService(uiDoc.Document);
            _view = CollectionViewSource.GetDefaultView(_links);
            // The filter is installed before the search box exists, which is why FilterLink
            // handles a null _searchBox.
            _view.Filter = FilterLink;

            Title = "LookTool Table";
            Width = 1240;
            Height = 650;
            MinWidth = 960;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = AppBackground;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 12.5;
            // The UI has to be built before LoadProfile runs, because LoadProfile ends in
            // UpdateStatus, which writes to _statusText without a null check.
            Content = BuildUi();

            LoadProfile();
            // Runs after loading so that auto-sync sees the freshly refreshed row states.
            RunAutoSync();
        }

        private UIElement BuildUi()
        {
            // The DockPanel fills its last child by default, so the grid host, added after the
            // header, toolbar and footer, takes the remaining space.
            var root = new DockPanel
            {
                Margin = new Thickness(18)
            };

            Grid header = BuildHeader();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            Border toolbar = BuildToolbar();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);

            // The footer is docked to the bottom before the grid host is added, which keeps it
            // below the grid rather than letting the grid push it off.
            Grid footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var gridHost = new Border
            {
                Background = Surface,
                BorderBrush = BorderBrushSoft,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = BuildGrid()
            };
            // The grid is kept so that UpdateSelected can commit pending edits before it reads row
            // values.
            _grid = (DataGrid)gridHost.Child;
            root.Children.Add(gridHost);

            return root;
        }

        private Grid BuildHeader()
        {
            // Three columns, Auto, Star and Auto: the title centres in the stretching middle
            // column while the brand text and the button hug the edges.
            var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            header.Children.Add(new TextBlock
            {
                Text = "LookTool",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            });

            var title = new TextBlock
            {
                Text = "Table",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextPrimary,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);

            var profileButton = MakeButton("Save Profile", (s, e) => SaveProfile(), ButtonKind.Secondary);
            Grid.SetColumn(profileButton, 2);
            header.Children.Add(profileButton);

            return header;
        }

        private Border BuildToolbar()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
            panel.Children.Add(MakeButton("+ Add Tables", OnAddTables, ButtonKind.Accent));
            panel.Children.Add(MakeButton("Import", OnImportProfile));
            panel.Children.Add(MakeButton("Export", OnExportProfile));
            panel.Children.Add(MakeButton("Update Views", OnUpdateSelected));
            panel.Children.Add(MakeButton("Relink", OnRelinkSelected));
            panel.Children.Add(MakeButton("Duplicate", OnDuplicateSelected));
            panel.Children.Add(MakeButton("Delete", OnDeleteSelected, ButtonKind.Danger));
            panel.Children.Add(MakeButton("Open View", OnOpenView));
            panel.Children.Add(MakeButton("Open Files", OnOpenFiles));
            panel.Children.Add(MakeButton("Open Folders", OnOpenFolders));
            panel.Children.Add(MakeButton("Refresh", (s, e) => RefreshStates(), ButtonKind.Secondary));

            _searchBox = new TextBox
            {
                Width = 220,
                Margin = new Thickness(12, 0, 0, 0),
                Height = 32,
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = BorderBrushSoft,
                Foreground = TextPrimary,
                ToolTip = "Search"
            };
            // Re-filters on every keystroke, so the visible rows and the footer counts always
            // match the current text.
            _searchBox.TextChanged += (s, e) => RefreshView();
            panel.Children.Add(_searchBox);

            return new Border
            {
                Background = Surface,
                BorderBrush = BorderBrushSoft,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 12),
                Child = panel
            };
        }

        private Grid BuildFooter()
        {
            // A two-by-two layout: status text at top left, Apply and Close at top right, and
            // progress text beneath the status.
            var footer = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _statusText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TextPrimary,
                FontSize = 13,
                FontWeight = FontWeights.Medium
            };
            footer.Children.Add(_statusText);

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var apply = MakeButton("Apply", OnApply, ButtonKind.Accent);
            var close = MakeButton("Close", (s, e) => Close(), ButtonKind.Secondary);
            actions.Children.Add(apply);
            actions.Children.Add(close);
            Grid.SetRow(actions, 0);
            Grid.SetColumn(actions, 1);
            footer.Children.Add(actions);

            // This starting text is replaced as soon as UpdateStatus runs during construction.
            _progressText = new TextBlock
            {
                Text = "Completed 0%",
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = TextMuted,
                FontSize = 12.5
            };
            Grid.SetRow(_progressText, 1);
            footer.Children.Add(_progressText);

            return footer;
        }

        private DataGrid BuildGrid()
        {
            // SelectionMode Extended only affects highlighting; the toolbar actions read each
            // row's Selected checkbox instead.
            var grid = new DataGrid
            {
                ItemsSource = _view,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                BorderThickness = new Thickness(0),
                Background = Surface,
                RowBackground = Surface,
                AlternatingRowBackground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 251, 253)),
                HorizontalGridLinesBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 236, 242)),
                VerticalGridLinesBrush = Brushes.Transparent,
                RowHeight = 30,
                ColumnHeaderHeight = 34,
                CanUserResizeRows = false
            };
            grid.ColumnHeaderStyle = BuildColumnHeaderStyle();
            // This checkbox is the selection that SelectedRows, the action handlers and the status
            // count all use.
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "", Binding = new Binding("Selected"), Width = 34 });
            grid.Columns.Add(new DataGridTextColumn { Header = "View Name", Binding = new Binding("ViewName"), Width = 190 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Auto Sync", Binding = new Binding("AutoSync"), Width = 90 });
            // Last Modified, Region, State and Status are read-only; Region changes only through
            // relinking.
            grid.Columns.Add(new DataGridTextColumn { Header = "Last Modified", Binding = new Binding("LastModified"), IsReadOnly = true, Width = 170 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Worksheet", Binding = new Binding("Worksheet"), Width = 150 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Region", Binding = new Binding("Region"), IsReadOnly = true, Width = 130 });
            // PropertyChanged pushes the text size into the row on each keystroke, rather than
            // only when the cell loses focus.
            grid.Columns.Add(new DataGridTextColumn { Header = "Text mm", Binding = new Binding("TextSizeMillimeters") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 80 });
            // The combo box offers only these three strings; SelectedItemBinding writes the chosen
            // item into the row's ViewType.
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "View Type",
                SelectedItemBinding = new Binding("ViewType"),
                ItemsSource = new[] { "Drafting", "Legend", "Schedule" },
                Width = 110
            });
            grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new Binding("State"), IsReadOnly = true, Width = 110 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), IsReadOnly = true, Width = 180 });
            grid.Columns.Add(new DataGridTextColumn { Header = "File Path", Binding = new Binding("FilePath"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.RowStyle = BuildRowStyle();
            return grid;
        }

        private Style BuildRowStyle()
        {
            var style = new Style(typeof(DataGridRow));
            // Hovering a row shows its Status text, which carries full error messages that may be
            // truncated in the Status column.
            style.Setters.Add(new Setter(ToolTipProperty, new Binding("Status")));

            // Each trigger compares State with one enum value. Error and MissingFile share the
            // same tint, and any state without a trigger keeps the normal or alternating
            // background.
            var modifiedTrigger = new DataTrigger { Binding = new Binding("State"), Value = TableGenState.Modified };
            modifiedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 244, 210))));
            style.Triggers.Add(modifiedTrigger);

            var createTrigger = new DataTrigger { Binding = new Binding("State"), Value = TableGenState.ToCreate };
            createTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 245, 225))));
            style.Triggers.Add(createTrigger);

            var errorTrigger = new DataTrigger { Binding = new Binding("State"), Value = TableGenState.Error };
            errorTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 220, 220))));
            style.Triggers.Add(errorTrigger);

            var missingFileTrigger = new DataTrigger { Binding = new Binding("State"), Value = TableGenState.MissingFile };
            missingFileTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 220, 220))));
            style.Triggers.Add(missingFileTrigger);

            var missingViewTrigger = new DataTrigger { Binding = new Binding("State"), Value = TableGenState.MissingView };
            missingViewTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 232, 210))));
            style.Triggers.Add(missingViewTrigger);

            return style;
        }

        /// <summary>
        /// Every button gets its own Style instance from BuildButtonStyle; kind defaults to
        /// Secondary when omitted.
        /// </summary>
        private Button MakeButton(string text, RoutedEventHandler handler, ButtonKind kind = ButtonKind.Secondary)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 92,
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(10, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = BuildButtonStyle(kind)
            };
            button.Click += handler;
            return button;
        }

        private Style BuildColumnHeaderStyle()
        {
            return new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 242, 247))),
                    new Setter(Control.ForegroundProperty, TextMuted),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
                    new Setter(Control.BorderBrushProperty, BorderBrushSoft),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(Control.PaddingProperty, new Thickness(8, 0, 8, 0))
                }
            };
        }

        private Style BuildButtonStyle(ButtonKind kind)
        {
            // Accent and Danger buttons get a coloured fill with white text. Secondary buttons get
            // the surface fill, primary text and the soft border.
            var background = kind == ButtonKind.Accent ? Accent : kind == ButtonKind.Danger ? Danger : Surface;
            var foreground = kind == ButtonKind.Secondary ? TextPrimary : Brushes.White;
            // For the filled kinds the border takes the fill colour, so no separate edge shows.
            var borderBrush = kind == ButtonKind.Secondary ? BorderBrushSoft : background;
            var hover = kind == ButtonKind.Accent
                ? AccentHover
                : kind == ButtonKind.Danger
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28))
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 246, 250));

            var style = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, background),
                    new Setter(Control.ForegroundProperty, foreground),
                    new Setter(Control.BorderBrushProperty, borderBrush),
                    new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold)
                }
            };

            // A custom template replaces the default button chrome, so the hover trigger's
            // Background change is actually drawn. The Border takes Background, BorderBrush and
            // BorderThickness from the button through TemplatedParent bindings.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            style.Setters.Add(new Setter(Control.TemplateProperty, template));

            // Style triggers override the style's Background setter while the mouse is over the
            // button, and the template binding carries the change to the Border.
            var hoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, hover));
            style.Triggers.Add(hoverTrigger);

            // Disabled buttons are only faded to 0.55 opacity; nothing else about their look
            // changes.
            var disabledTrigger = new Trigger { Property = IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(OpacityProperty, 0.55));
            style.Triggers.Add(disabledTrigger);

            return style;
        }

        private void LoadProfile()
        {
            // Loads the profile that the service keeps for the current document.
            LoadProfile(_service.LoadProfile());
        }

        private void LoadProfile(TableGenProfile profile)
        {
            // Replaces all rows at once. A null profile or a null Links list gives an empty grid
            // rather than an exception.
            _links.Clear();
            foreach (TableLinkRecord record in profile?.Links ?? Enumerable.Empty<TableLinkRecord>())
            {
                TableLinkRow row = TableLinkRow.FromRecord(record);
                // Each row's state is refreshed before it is added, so the colours and counts
                // reflect the current file and view on first display.
                _service.RefreshState(row);
                _links.Add(row);
            }

            RefreshView();
        }

        private void SaveProfile()
        {
            // Persists the whole collection, not just changed rows; only the counts are refreshed
            // here, not the filter.
            _service.SaveProfile(_links);
            UpdateStatus();
        }

        private void OnAddTables(object sender, RoutedEventArgs e)
        {
            var dialog = new AddTableWindow(_service) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // For example, if the dialog asks for 3 copies, three rows are built, and each view
            // name gets a suffix: " 1", " 2", " 3". A single copy keeps the name unchanged, and 0
            // copies adds nothing but still saves.
            for (int i = 0; i < dialog.NumberOfCopies; i++)
            {
                TableLinkRow row = _service.BuildNewLink(dialog.FilePath, dialog.SelectedRegion);
                row.ViewType = dialog.SelectedViewType;
                if (dialog.NumberOfCopies > 1)
                {
                    row.ViewName = row.ViewName + " " + (i + 1);
                }

                // New rows are only marked for creation here; no Revit view exists until Apply or
                // Update Views runs CreateOrUpdate.
                row.State = TableGenState.ToCreate;
                row.Status = "Ready to create";
                _links.Add(row);
            }

            SaveProfile();
            RefreshView();
        }

        private void OnImportProfile(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Table Profile",
                Filter = "LookTool profile (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // If ImportProfile throws, LoadProfile is never reached, so the current rows stay
                // untouched and the error is shown in a message box.
                TableGenProfile profile = _service.ImportProfile(dialog.FileName);
                LoadProfile(profile);
                // The imported links become the document's stored profile, replacing what was
                // saved before.
                SaveProfile();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, BuildErrorStatus(ex), "LookTool Table", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnExportProfile(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Table Profile",
                Filter = "LookTool profile (*.json)|*.json|All files (*.*)|*.*",
                FileName = "LookTool-Table-Profile.json",
                AddExtension = true,
                DefaultExt = ".json"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Export only writes the chosen file; the stored profile and the rows are left
                // unchanged.
                _service.ExportProfile(dialog.FileName, _links);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, BuildErrorStatus(ex), "LookTool Table", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Apply and Update Views do the same thing: ticked rows, or every Modified and
            // ToCreate row when nothing is ticked.
            UpdateSelected(SelectedOrAllChanged());
        }

        private void OnUpdateSelected(object sender, RoutedEventArgs e)
        {
            UpdateSelected(SelectedOrAllChanged());
        }

        private void UpdateSelected(IEnumerable<TableLinkRow> rows)
        {
            // Commits the cell edit first and then the row edit, so a value still being typed
            // reaches its row before CreateOrUpdate reads it.
            _grid?.CommitEdit(DataGridEditingUnit.Cell, true);
            _grid?.CommitEdit(DataGridEditingUnit.Row, true);

            // The row set is fixed before processing starts, so state changes made by
            // CreateOrUpdate cannot alter which rows are handled.
            foreach (TableLinkRow row in rows.ToList())
            {
                try
                {
                    _service.CreateOrUpdate(row);
                }
                catch (Exception ex)
                {
                    row.State = TableGenState.Error;
                    row.Status = BuildErrorStatus(ex);
                }
            }

            SaveProfile();
            RefreshView();
        }

        private void OnDuplicateSelected(object sender, RoutedEventArgs e)
        {
            // A snapshot is needed because adding to _links while enumerating a live query over it
            // would throw.
            foreach (TableLinkRow row in SelectedRows().ToList())
            {
                TableLinkRow duplicate = _service.Duplicate(row);
                _links.Add(duplicate);
            }

            // No save happens here, so the duplicates are only stored when a later action calls
            // SaveProfile.
            RefreshView();
        }

        private void OnRelinkSelected(object sender, RoutedEventArgs e)
        {
            List<TableLinkRow> selected = SelectedRows().ToList();
            if (!selected.Any())
            {
                MessageBox.Show(this, "Select at least one table first.", "LookTool Table");
                return;
            }

            // Only the first ticked row's path is used, both to prefill the dialog and to look for
            // rows that share its source.
            TableLinkRow source = selected.First();
            var dialog = new OpenFileDialog
            {
                Title = "Relink Table Source",
                Filter = "Excel files (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*",
                CheckFileExists = true,
                FileName = Path.GetFileName(source.FilePath)
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            string oldPath = source.FilePath ?? "";
            // Matches every row in the list, ticked or not, whose path equals the old one ignoring
            // case; a null path counts as an empty string.
            List<TableLinkRow> targets = _links.Where(row =>
                string.Equals(row.FilePath ?? "", oldPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The question is asked only when exactly one row is ticked and other rows share its
            // path. For example, one ticked row whose path is used by 4 rows asks about 4 links:
            // Yes relinks all 4, and No relinks only the ticked row. With two or more ticked rows,
            // each of them is relinked without asking, even if their old paths differ.
            if (selected.Count == 1
                && targets.Count > 1
                && MessageBox.Show(
                    this,
                    string.Format("Found {0} links using this same source.\n\nApply the new path to all of them?", targets.Count),
                    "LookTool Table",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (TableLinkRow row in targets)
                {
                    row.FilePath = dialog.FileName;
                    // The region is corrected before RefreshState, so the refreshed state is
                    // computed against a worksheet and region the new file has.
                    NormalizeRegionForRelink(row);
                    _service.RefreshState(row);
                }
            }
            else
            {
                foreach (TableLinkRow row in selected)
                {
                    row.FilePath = dialog.FileName;
                    NormalizeRegionForRelink(row);
                    _service.RefreshState(row);
                }
            }

            SaveProfile();
            RefreshView();
        }

        private void OnDeleteSelected(object sender, RoutedEventArgs e)
        {
            List<TableLinkRow> selected = SelectedRows().ToList();
            if (!selected.Any())
            {
                MessageBox.Show(this, "Select at least one table first.", "LookTool Table");
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                this,
                "Delete selected Revit views too?\n\nYes: delete views.\nNo: delete generated table graphics only.",
                "LookTool Table",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Yes deletes the Revit views as well; No removes only the generated table graphics.
            // Cancel has already returned.
            bool deleteViews = result == MessageBoxResult.Yes;
            foreach (TableLinkRow row in selected)
            {
                try
                {
                    _service.Delete(row, deleteViews);
                    // A row leaves the list only if Delete succeeded; rows that fail stay in the
                    // list, marked as Error.
                    _links.Remove(row);
                }
                catch (Exception ex)
                {
                    row.State = TableGenState.Error;
                    row.Status = BuildErrorStatus(ex);
                }
            }

            SaveProfile();
            RefreshView();
        }

        private void OnOpenView(object sender, RoutedEventArgs e)
        {
            // Uses the first ticked row in list order; if nothing is ticked, nothing happens.
            TableLinkRow row = SelectedRows().FirstOrDefault();
            if (row == null)
            {
                return;
            }

            // Returns silently when the service finds no view for the row.
            Autodesk.Revit.DB.View view = _service.GetView(row);
            if (view != null)
            {
                _uiDoc.ActiveView = view;
            }
        }

        private void OnOpenFiles(object sender, RoutedEventArgs e)
        {
            // Opens the source file of every ticked row, one service call per row.
            foreach (TableLinkRow row in SelectedRows())
            {
                _service.OpenFile(row);
            }
        }

        private void OnOpenFolders(object sender, RoutedEventArgs e)
        {
            foreach (TableLinkRow row in SelectedRows())
            {
                _service.OpenFolder(row);
            }
        }

        private void RunAutoSync()
        {
            // Only rows opted into Auto Sync and currently Modified are updated on open; ToCreate
            // rows still wait for an explicit Apply.
            List<TableLinkRow> rows = _links.Where(row => row.AutoSync && row.State == TableGenState.Modified).ToList();
            if (rows.Any())
            {
                UpdateSelected(rows);
            }
        }

        private void RefreshStates()
        {
            // Re-checks every row against its file and view, including rows hidden by the search
            // filter.
            foreach (TableLinkRow row in _links)
            {
                _service.RefreshState(row);
            }

            RefreshView();
        }

        private void RefreshView()
        {
            // Re-applies the search filter and then recomputes the footer counts.
            _view.Refresh();
            UpdateStatus();
        }

        private bool FilterLink(object item)
        {
            // The search is trimmed, and an empty search shows every row.
            string search = _searchBox == null ? "" : _searchBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            var row = (TableLinkRow)item;
            // State is matched by its enum name, so typing "missing" shows both MissingFile and
            // MissingView rows.
            return Contains(row.ViewName, search)
                   || Contains(row.FilePath, search)
                   || Contains(row.Worksheet, search)
                   || Contains(row.Region, search)
                   || Contains(row.State.ToString(), search);
        }

        private IEnumerable<TableLinkRow> SelectedRows()
        {
            // A live query: each enumeration reads the checkboxes as they are at that moment.
            return _links.Where(row => row.Selected);
        }

        private IEnumerable<TableLinkRow> SelectedOrAllChanged()
        {
            List<TableLinkRow> selected = SelectedRows().ToList();
            if (selected.Any())
            {
                return selected;
            }

            // The fallback is returned as a lazy query; UpdateSelected takes a snapshot of it
            // before changing any state.
            return _links.Where(row => row.State == TableGenState.Modified || row.State == TableGenState.ToCreate);
        }

        private void UpdateStatus()
        {
            int selected = _links.Count(row => row.Selected);
            int modified = _links.Count(row => row.State == TableGenState.Modified);
            int toCreate = _links.Count(row => row.State == TableGenState.ToCreate);
            // Error, MissingFile and MissingView all count together as issues.
            int issues = _links.Count(row => row.State == TableGenState.Error || row.State == TableGenState.MissingFile || row.State == TableGenState.MissingView);
            _statusText.Text = string.Format("Total {0} | selected {1} | modified {2} | to create {3} | issues {4}", _links.Count, selected, modified, toCreate, issues);
            if (_progressText != null)
            {
                // Progress has only two values. For example, 5 rows with one Modified shows
                // "Completed 0% - pending changes"; 100% appears only when modified, to create and
                // issues are all zero.
                _progressText.Text = modified + toCreate + issues == 0 ? "Completed 100%" : "Completed 0% - pending changes";
            }
        }

        private void NormalizeRegionForRelink(TableLinkRow row)
        {
            // Reads the worksheet and region choices offered by the row's new file.
            List<ExcelRegionOption> options = _service.GetRegions(row.FilePath);
            // If the new file still has the same worksheet and region pair, compared ignoring
            // case, the row is kept as it is.
            if (options.Any(option => string.Equals(option.Worksheet, row.Worksheet, StringComparison.OrdinalIgnoreCase)
                                      && string.Equals(option.Region, row.Region, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Otherwise the first region found in the new file is used. If the file offers no
            // regions, the row keeps its old worksheet and region.
            ExcelRegionOption replacement = options.FirstOrDefault();
            if (replacement != null)
            {
                row.Worksheet = replacement.Worksheet;
                row.Region = replacement.Region;
                row.Status = "Relinked with fallback worksheet/range";
            }
        }

        private static bool Contains(string value, string search)
        {
            // A null value is treated as empty, so it never matches the non-empty searches that
            // reach this method.
            return (value ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Produces the short text shown in a row's Status or in an error box: the exception
        /// message, or its type name when the message is blank.
        /// </summary>
        private static string BuildErrorStatus(Exception ex)
        {
            if (ex == null)
            {
                return "Unknown error.";
            }

            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                return ex.Message;
            }

            return ex.GetType().Name;
        }
    }
}
