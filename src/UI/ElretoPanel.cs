/*
 * Analyses the Rhino geometry under one chosen layer with ElretoEngine.RunAnalysis and shows the
 * resulting DesignOption in three views (summary, site data, program types), which tab buttons
 * switch between. Alongside the base design option it holds named alternative options in three
 * parallel lists (_options, _optionDefinitions, _optionNames) that are added to and removed from
 * together; _activeOptionIndex picks one, and -1 means the base is shown. Document add, delete,
 * attribute and undo/redo events on the analysed layer tree restart a 250 ms one-shot timer, and
 * when it fires the analysis reruns on the UI thread, with earlier assignments carried over.
 * Events from each view are relayed to the other views. GetSaveData turns the state into DTOs, and
 * RestoreFromSaveData reruns the analysis and reapplies those DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Elreto.Core;
using System.Runtime.InteropServices;
using System.Timers;

namespace Elreto.UI
{
    /// <summary>
    /// PanelId reads this GUID through Type.GUID, so changing the attribute changes the id the
    /// panel is known by.
    /// </summary>
    [System.Runtime.InteropServices.Guid("BEAB1BAF-C02D-4312-A7BE-80D195675C86")]
    public class ElretoPanel : Panel, IPanel
    {
        /// <summary>
        /// The three views live as long as the panel; all sit in _contentArea, and SwitchView makes
        /// exactly one of them visible.
        /// </summary>
        private SummaryView _summaryView;
        private SiteDataView _siteDataView;
        private ProgramTypesView _programTypesView;
        /// <summary>
        /// Holds the view SwitchView last showed; it starts as the summary view, which matches the
        /// Summary tab being pressed at startup.
        /// </summary>
        private Panel _activeView;
        private Label _titleLabel;
        private CustomButton _summaryBtn;
        private CustomButton _siteDataBtn;
        private CustomButton _programTypesBtn;
        /// <summary>
        /// Full path of the analysed layer, for example "Site::Massing". While it is null or empty,
        /// every document event handler returns early and the refresh timer does no work.
        /// </summary>
        private string _currentLayerName;
        /// <summary>
        /// Result of the layer analysis that no option has replaced; CurrentOption returns it
        /// whenever _activeOptionIndex is -1.
        /// </summary>
        private DesignOption _baseDesignOption;
        /// <summary>
        /// One-shot debounce timer; document events restart it, so a burst of edits leads to a
        /// single reanalysis.
        /// </summary>
        private System.Timers.Timer _refreshTimer;
        private StackLayout _contentArea;
        /// <summary>
        /// When true, selection changes in Rhino narrow the summary and site views to the selected
        /// objects.
        /// </summary>
        private bool _selectionFilterActive = false;
        private ImageButton _selectionFilterBtn;
        private ImageButton _selectAllBtn;
        private ImageButton _contextualMenuBtn;
        private CustomButton _optionsDropdownBtn;
        private CustomButton _selectLayerBtn;
        private CustomButton _changeLayerBtn;
        private StackLayout _tabRow;
        private Panel _divider;
        private StackLayout _changeLayerContainer;

        /// <summary>
        /// Type.GUID returns the Guid attribute on this class.
        /// </summary>
        public static Guid PanelId => typeof(ElretoPanel).GUID;

        /// <summary>Returns the DesignOption currently displayed (base or option).</summary>
        private DesignOption CurrentOption => _activeOptionIndex < 0 ? _baseDesignOption : _options[_activeOptionIndex];

        /// <summary>
        /// Index of the analysed layer in the layer table, or -1 before a layer has been found;
        /// OnLayerTableChanged uses it to follow renames.
        /// </summary>
        private int _currentLayerIndex = -1;

        // ------------------------------------------------------------------ //
        //  Option system
        // ------------------------------------------------------------------ //

        private List<DesignOption> _options = new List<DesignOption>();
        /// <summary>
        /// Entry i holds the ProgramDefinition list for option i. The list for the active option
        /// can be stale, because the live copies sit in the program types view until GetSaveData,
        /// SwitchOption or CreateNewOption writes them back.
        /// </summary>
        private List<List<ProgramDefinition>> _optionDefinitions = new List<List<ProgramDefinition>>();
        /// <summary>
        /// -1 selects the base design option; otherwise the value indexes _options,
        /// _optionDefinitions and _optionNames alike.
        /// </summary>
        private int _activeOptionIndex = -1;
        /// <summary>
        /// Display names parallel to _options, shown in the dropdown and used as the dropdown
        /// button label.
        /// </summary>
        private List<string> _optionNames = new List<string>();
        // Guard: track object GUIDs being replaced by the metrics rebuild to suppress transient delete events
        private HashSet<Guid> _replacingObjects = new HashSet<Guid>();

        /// <summary>
        /// Builds every control, wires the views' events to each other, and subscribes to static
        /// RhinoDoc and Command events. Because those events are static, each handler looks up
        /// RhinoDoc.ActiveDoc itself and returns when there is none.
        /// </summary>
        public ElretoPanel(uint documentSerialNumber)
        {
            BackgroundColor = Eto.Drawing.Colors.White;
            Tag = "Elreto";

            // The summary view is built first because it is the initially active view.
            _summaryView = new SummaryView();
            _activeView = _summaryView;

            _titleLabel = new Label
            {
                Text = "ELRETO.PROJECT",
                Font = new Eto.Drawing.Font(SystemFont.Bold, 11),
                TextColor = Eto.Drawing.Colors.Black
            };

            // Opens a context menu with export and reset actions.
            _contextualMenuBtn = new ImageButton { Image = ElretoIcons.IconContextualMenu, Size = new Eto.Drawing.Size(22, 22), ToolTip = "Menu" };
            // The menu is rebuilt on every click, so the export items act on whichever option is
            // current when the menu opens.
            _contextualMenuBtn.Click += (s, e) =>
            {
                // Every menu action needs a loaded option, so the menu is not shown before a layer
                // has been analysed.
                if (CurrentOption == null)
                {
                    MessageBox.Show("No design option loaded. Select a layer first.", "Elreto", MessageBoxType.Information);
                    return;
                }

                var menu = new ContextMenu();

                var exportExcel = new ButtonMenuItem { Text = "Export to Excel" };
                exportExcel.Click += (es, ee) =>
                {
                    // A null Sites list is replaced by an empty one, so the exporter always
                    // receives a list.
                    ElretoExporter.ExportExcel(CurrentOption, CurrentOption.Sites ?? new List<SiteData>());
                };

                var exportJson = new ButtonMenuItem { Text = "Export to JSON" };
                exportJson.Click += (js, je) =>
                {
                    ElretoExporter.ExportJson(CurrentOption, CurrentOption.Sites ?? new List<SiteData>());
                };

                var sep = new SeparatorMenuItem();

                var resetDefault = new ButtonMenuItem { Text = "Restore to Default" };
                // Asks for a Yes before acting; any other answer leaves everything untouched.
                resetDefault.Click += (rs, re) =>
                {
                    var result = MessageBox.Show(
                        "Restore to Default? This will clear all site boundaries and program assignments.",
                        "Restore to Default",
                        MessageBoxButtons.YesNo,
                        MessageBoxType.Question);

                    if (result != DialogResult.Yes)
                        return;

                    // Clear all options
                    _options.Clear();
                    _optionDefinitions.Clear();
                    _optionNames.Clear();
                    _activeOptionIndex = -1;
                    _optionsDropdownBtn.Text = "Options ▾";

                    // Clear sites
                    _siteDataView.ClearAllSites();

                    // Clear program definitions
                    _programTypesView.ResetToDefaults();

                    // Clear program assignments from base design option
                    if (_baseDesignOption != null)
                    {
                        // Unassigns every program of the base option but keeps the programs and
                        // their masses, so the views can still be refreshed with the base option
                        // below.
                        foreach (var prog in _baseDesignOption.Programs)
                        {
                            prog.Definition = null;
                            prog.Type = ProgramType.Unassigned;
                        }
                        // A fresh empty list is assigned instead of the old one being cleared.
                        _baseDesignOption.Sites = new List<SiteData>();
                    }

                    // Refresh UI
                    Application.Instance.Invoke(() =>
                    {
                        // The option index was set to -1 above, so this is the base option, or
                        // null if no layer was ever analysed, in which case no view is refreshed.
                        var activeOption = CurrentOption;
                        if (activeOption != null)
                        {
                            _summaryView.Refresh(activeOption);
                            _siteDataView.SetDesignOption(activeOption);
                            _programTypesView.SetDesignOption(activeOption);
                        }
                    });
                };

                menu.Items.Add(exportExcel);
                menu.Items.Add(exportJson);
                menu.Items.Add(sep);
                menu.Items.Add(resetDefault);
                // The menu opens anchored to the button that was clicked.
                menu.Show(_contextualMenuBtn);
            };

            _selectionFilterBtn = new ImageButton { Image = ElretoIcons.IconSelectionFilter, Size = new Eto.Drawing.Size(22, 22), ToolTip = "Toggle selection filter" };
            // Flips the filter flag and mirrors it in the button's pressed state; switching it off
            // restores the views to show every object.
            _selectionFilterBtn.Click += (s, e) =>
            {
                _selectionFilterActive = !_selectionFilterActive;
                _selectionFilterBtn.Pressed = _selectionFilterActive;
                if (_selectionFilterActive)
                    ApplySelectionFilter();
                else
                    ClearSelectionFilter();
            };

            // Options dropdown
            _optionsDropdownBtn = new CustomButton
            {
                Text = "Options ▾",
                MinimumSize = new Eto.Drawing.Size(72, 22)
            };
            // Rebuilds the options menu on every click, so it lists the current option names and
            // marks the active one with a check mark.
            _optionsDropdownBtn.Click += (s, e) =>
            {
                var menu = new ContextMenu();

                // List existing options
                for (int i = 0; i < _options.Count; i++)
                {
                    // The copy gives each handler its own index; a C# for loop shares a single i
                    // across iterations, so without it every item would call SwitchOption with
                    // _options.Count once the loop ends.
                    int capturedIndex = i;
                    var item = new ButtonMenuItem { Text = (_activeOptionIndex == i ? "✓ " : "  ") + _optionNames[i] };
                    item.Click += (os, oe) => SwitchOption(capturedIndex);
                    menu.Items.Add(item);
                }

                // The separator appears only when there are option items above it to separate.
                if (_options.Count > 0)
                    menu.Items.Add(new SeparatorMenuItem());

                // Create new option
                var newItem = new ButtonMenuItem { Text = "Create New Option" };
                newItem.Click += (cs, ce) =>
                {
                    // CreateNewOption copies CurrentOption's programs, so it needs an analysed
                    // option to copy from.
                    if (CurrentOption == null)
                    {
                        MessageBox.Show("Run analysis first to load a design option.", "Elreto", MessageBoxType.Information);
                        return;
                    }
                    CreateNewOption();
                };
                menu.Items.Add(newItem);

                // Delete current
                if (_options.Count > 0)
                {
                    // Indexes _optionNames with _activeOptionIndex, so it relies on an option
                    // being active whenever any exist; CreateNewOption, SwitchOption and
                    // DeleteActiveOption keep it that way.
                    var deleteItem = new ButtonMenuItem { Text = $"Delete {_optionNames[_activeOptionIndex]}" };
                    deleteItem.Click += (ds, de) => DeleteActiveOption();
                    menu.Items.Add(deleteItem);
                }

                menu.Show(_optionsDropdownBtn);
            };

            _selectAllBtn = new ImageButton { Image = ElretoIcons.IconSelectAll, Size = new Eto.Drawing.Size(22, 22), ToolTip = "Select all Elreto geometry" };
            // Selects in Rhino every mass object that the current option's programs refer to.
            _selectAllBtn.Click += (s, e) =>
            {
                // Does nothing when no option is loaded or no document is active.
                var activeOption = CurrentOption;
                if (activeOption == null) return;

                var rhinoDoc = RhinoDoc.ActiveDoc;
                if (rhinoDoc == null) return;

                // Collect all mass GUIDs from current option
                var guids = activeOption.Programs
                    .SelectMany(p => p.Masses.Values)
                    .Select(m => m.RhinoObjectId)
                    .Where(id => id != Guid.Empty)
                    .ToList();

                // Returning before UnselectAll keeps the user's selection when the option has no
                // mass objects.
                if (guids.Count == 0) return;

                // Deselect all first, then select only Elreto objects
                rhinoDoc.Objects.UnselectAll();
                // Ids whose objects are no longer in the document are skipped.
                foreach (var id in guids)
                {
                    var rhinoObj = rhinoDoc.Objects.FindId(id);
                    if (rhinoObj != null)
                        rhinoObj.Select(true);
                }
                rhinoDoc.Views.Redraw();
            };

            _summaryBtn = new CustomButton
            {
                Text = "Summary",
                MinimumSize = new Eto.Drawing.Size(75, 28)
            };
            _siteDataBtn = new CustomButton
            {
                Text = "Site Data",
                MinimumSize = new Eto.Drawing.Size(80, 28)
            };
            _programTypesBtn = new CustomButton
            {
                Text = "Program Types",
                MinimumSize = new Eto.Drawing.Size(100, 28)
            };

            _siteDataView = new SiteDataView();
            _programTypesView = new ProgramTypesView();

            // Bidirectional metric sync — update UI panels directly
            _programTypesView.MetricsChanged += (designOption) =>
            {
                Application.Instance.Invoke(() =>
                {
                    _summaryView.RefreshBuildingMetrics(designOption);
                    _summaryView.RefreshSiteMetrics(designOption.Sites);
                    _siteDataView.SetDesignOption(designOption); // refresh Building Metrics tables
                });
            };

            // Advanced metric changes rebuild only the programs section of the summary.
            _programTypesView.AdvancedMetricsChanged += (designOption) =>
            {
                Application.Instance.Invoke(() =>
                {
                    _summaryView.RebuildProgramsSection(designOption);
                });
            };

            // When program definitions change (rename, add, delete divisor),
            // refresh the summary building metrics to reflect new definition names
            _programTypesView.DefinitionsChanged += () =>
            {
                // Refreshes building metrics only when an option is loaded, because the summary
                // needs an option to show them.
                Application.Instance.Invoke(() =>
                {
                    if (CurrentOption != null)
                        _summaryView.RefreshBuildingMetrics(CurrentOption);
                });
            };

            // With AutoReset false the timer fires once per start. ResetRefreshTimer restarts it
            // on each event, so events at 0, 100 and 200 ms lead to a single reanalysis at about
            // 450 ms.
            _refreshTimer = new System.Timers.Timer(250);
            _refreshTimer.AutoReset = false;
            // System.Timers.Timer raises Elapsed on a thread-pool thread. For that reason,
            // OnRefreshTimerElapsed runs through Application.Instance.Invoke, on the UI thread that
            // also changes the option lists.
            _refreshTimer.Elapsed += (s, e) => Application.Instance.Invoke(() => OnRefreshTimerElapsed(s, e));

            // Wire SummaryView — updates base design option only
            _summaryView.DesignOptionChanged += (designOption) =>
            {
                // Edits from the summary replace the base option only while the base is shown;
                // while an option is active, the option object is passed on to the other views and
                // the base stays as it is.
                if (_activeOptionIndex < 0) _baseDesignOption = designOption;
                _siteDataView.SetDesignOption(designOption);
                _programTypesView.SetDesignOption(designOption);
            };

            _siteDataView.SiteDataChanged += (sites) =>
            {
                Application.Instance.Invoke(() =>
                {
                    // Sites flagged as deleted are left out before the summary computes site
                    // metrics.
                    _summaryView.RefreshSiteMetrics(sites.Where(s => !s.IsDeleted).ToList());
                });
            };

            // Tab row — horizontal navigation buttons (Summary / Site Data / Program Types)
            _tabRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center,
                Spacing = 3,
                Visible = false,
                Items =
                {
                    _summaryBtn,
                    _siteDataBtn,
                    _programTypesBtn
                }
            };

            _divider = new Panel
            {
                BackgroundColor = Eto.Drawing.Colors.LightGrey,
                Height = 1,
                Visible = false
            };

            // Shown only until the first successful analysis or restore.
            _selectLayerBtn = new CustomButton
            {
                Text = "Select Layer to Start",
                MinimumSize = new Eto.Drawing.Size(150, 28)
            };
            _selectLayerBtn.Click += OnSelectLayerClicked;

            // Reruns the analysis on a new layer, after confirmation, and discards all options.
            _changeLayerBtn = new CustomButton
            {
                Text = "Change Analysis Layer",
                MinimumSize = new Eto.Drawing.Size(264, 28)
            };
            _changeLayerBtn.Click += OnChangeLayerClicked;

            _changeLayerContainer = new StackLayout
            {
                Visible = false,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center,
                Items = { new StackLayoutItem(_changeLayerBtn, expand: true) }
            };

            // All three views are stacked here, and only their Visible flags decide which one
            // shows.
            _contentArea = new StackLayout
            {
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(_summaryView, HorizontalAlignment.Stretch, false),
                    new StackLayoutItem(_siteDataView, HorizontalAlignment.Stretch, false),
                    new StackLayoutItem(_programTypesView, HorizontalAlignment.Stretch, false)
                }
            };

            // Hide non-active views
            _siteDataView.Visible = false;
            _programTypesView.Visible = false;

            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Items =
                {
                    new StackLayoutItem(_titleLabel, true),
                    _optionsDropdownBtn,
                    _selectAllBtn,
                    _selectionFilterBtn,
                    _contextualMenuBtn
                }
            };

            // The content is stretched to the panel's width but keeps its natural height, so tall
            // views scroll vertically.
            var scroll = new Scrollable
            {
                Content = _contentArea,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Border = BorderType.None
            };

            // Top to bottom: header, select-layer button, tabs with the change-layer button,
            // divider, then the scrolling views, which take the remaining height.
            var mainLayout = new StackLayout
            {
                Padding = new Eto.Drawing.Padding(12),
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    header,
                    new StackLayoutItem(_selectLayerBtn, HorizontalAlignment.Center, false),
                    new StackLayoutItem(new StackLayout
                    {
                        Spacing = 4,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Items =
                        {
                            new StackLayoutItem(_tabRow, HorizontalAlignment.Center, false),
                            _changeLayerContainer
                        }
                    }, HorizontalAlignment.Stretch, false),
                    _divider,
                    new StackLayoutItem(scroll, true)
                }
            };

            Content = mainLayout;

            _summaryBtn.Click += (s, e) => SwitchView(_summaryView);
            _siteDataBtn.Click += (s, e) => SwitchView(_siteDataView);
            _programTypesBtn.Click += (s, e) => SwitchView(_programTypesView);

            // Matches the initial _activeView, which is the summary view.
            _summaryBtn.Pressed = true;

            // The add, delete, attribute and undo/redo handlers feed the refresh timer; replace
            // events mark ids for the delete handler; the selection events drive the filter; layer
            // table events keep the title current.
            RhinoDoc.AddRhinoObject += OnDocumentObjectChanged;
            RhinoDoc.DeleteRhinoObject += OnDocumentObjectDeleted;
            RhinoDoc.ModifyObjectAttributes += OnDocumentAttributesChanged;
            Rhino.Commands.Command.UndoRedo += OnUndoRedo;
            RhinoDoc.ReplaceRhinoObject += OnDocumentObjectReplaced;
            RhinoDoc.SelectObjects += OnSelectionChanged;
            RhinoDoc.DeselectObjects += OnSelectionChanged;
            RhinoDoc.DeselectAllObjects += OnDeselectAll;
            RhinoDoc.LayerTableEvent += OnLayerTableChanged;
        }

        /// <summary>
        /// Analyses the document's current layer by its full path. When the analysis returns null,
        /// a message goes to the command line and the panel is left as it was. On success it stores
        /// the layer, reveals the tabs and pushes the new base option to all three views.
        /// </summary>
        private void OnSelectLayerClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var layerIndex = doc.Layers.CurrentLayerIndex;
            var layerName = doc.Layers[layerIndex].FullPath;
            var designOption = ElretoEngine.RunAnalysis(doc, layerName);

            if (designOption == null)
            {
                RhinoApp.WriteLine("Elreto: No data found on layer '{0}'.", layerName);
                return;
            }

            _currentLayerName = layerName;
            UpdateTitleFromLayerName(layerName);
            // The stored index changes only when the path is found, so a failed lookup keeps the
            // previous index.
            int idx = doc.Layers.FindByFullPath(layerName, -1);
            if (idx >= 0) _currentLayerIndex = idx;
            _selectLayerBtn.Visible = false;
            _tabRow.Visible = true;
            _changeLayerContainer.Visible = true;
            _divider.Visible = true;
            _baseDesignOption = designOption;
            _summaryView.Refresh(designOption);
            _siteDataView.SetDesignOption(designOption);
            _programTypesView.SetDesignOption(designOption);
        }

        private void OnChangeLayerClicked(object sender, EventArgs e)
        {
            // Anything other than Yes leaves the current state as it is.
            var result = MessageBox.Show(
                "Change analysis layer? This will clear all sites, program assignments, and options.",
                "Change Analysis Layer",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question);

            if (result != DialogResult.Yes)
                return;

            // Clear all state
            _options.Clear();
            _optionDefinitions.Clear();
            _optionNames.Clear();
            _activeOptionIndex = -1;
            _optionsDropdownBtn.Text = "Options ▾";
            _baseDesignOption = null;
            _siteDataView.ClearAllSites();
            _programTypesView.ResetToDefaults();

            // Re-run analysis on the current layer
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var layerIndex = doc.Layers.CurrentLayerIndex;
            var layerName = doc.Layers[layerIndex].FullPath;
            // Analyses the layer that is current in Rhino now, which may differ from the previous
            // analysis layer.
            var designOption = ElretoEngine.RunAnalysis(doc, layerName);

            if (designOption == null)
            {
                RhinoApp.WriteLine("Elreto: No data found on layer '{0}'.", layerName);
                return;
            }

            _currentLayerName = layerName;
            UpdateTitleFromLayerName(layerName);
            int idx = doc.Layers.FindByFullPath(layerName, -1);
            if (idx >= 0) _currentLayerIndex = idx;
            _baseDesignOption = designOption;
            _summaryView.Refresh(designOption);
            _siteDataView.SetDesignOption(designOption);
            _programTypesView.SetDesignOption(designOption);
        }



        /// <summary>
        /// Shows the last segment of a "::" layer path in upper case; for example "Project::Block A
        /// " becomes "BLOCK A". A null or empty path leaves the title unchanged.
        /// </summary>
        private void UpdateTitleFromLayerName(string fullLayerPath)
        {
            if (string.IsNullOrEmpty(fullLayerPath)) return;
            var parts = fullLayerPath.Split(new[] { "::" }, System.StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries can leave no parts, for example for "::", and then the whole path
            // is used.
            var leafName = parts.Length > 0 ? parts[parts.Length - 1].Trim() : fullLayerPath;
            // Marshalled to the UI thread, because timer and document callbacks can reach this
            // method.
            Application.Instance.Invoke(() => _titleLabel.Text = leafName.ToUpper());
        }

        /// <summary>
        /// Tracks the analysed layer by index rather than by name, so renaming it or one of its
        /// parents changes its FullPath, and the stored name and the title follow.
        /// </summary>
        private void OnLayerTableChanged(object sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
        {
            if (_currentLayerIndex < 0) return;
            // Only Modified events can rename a layer, so every other layer table event is
            // ignored.
            if (e.EventType != Rhino.DocObjects.Tables.LayerTableEventType.Modified) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var layer = doc.Layers.FindIndex(_currentLayerIndex);
            if (layer == null) return;

            var newName = layer.FullPath;
            if (newName != _currentLayerName)
            {
                _currentLayerName = newName;
                UpdateTitleFromLayerName(newName);
            }
        }

        /// <summary>
        /// Records the id of the object being replaced, so that a later delete event for the same
        /// id is handled as part of the replacement rather than as a real deletion.
        /// </summary>
        private void OnDocumentObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            _replacingObjects.Add(e.OldRhinoObject.Id);
        }

        /// <summary>
        /// Sets visibility and the pressed state from the same comparison, so when view is one of
        /// the three, exactly one view and its tab are active.
        /// </summary>
        private void SwitchView(Panel view)
        {
            _activeView = view;
            _summaryView.Visible = view == _summaryView;
            _siteDataView.Visible = view == _siteDataView;
            _programTypesView.Visible = view == _programTypesView;
            _summaryBtn.Pressed = view == _summaryView;
            _siteDataBtn.Pressed = view == _siteDataView;
            _programTypesBtn.Pressed = view == _programTypesView;
        }

        /// <summary>
        /// Restarts the refresh timer when an added object lies on the analysed layer or any layer
        /// that GetChildLayers returns for it; objects elsewhere are ignored.
        /// </summary>
        private void OnDocumentObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentLayerName)) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Layers are compared by Guid, so the set is rebuilt from the current layer table on
            // every event.
            var layerGuids = new HashSet<Guid>(
                ElretoEngine.GetChildLayers(doc, _currentLayerName).Select(l => l.Id));

            // Resolve the event object's layer id from its LayerIndex
            int eventLayerIndex = e.TheObject.Attributes.LayerIndex;
            Guid eventLayerId = doc.Layers[eventLayerIndex].Id;

            if (!layerGuids.Contains(eventLayerId)) return;

            ResetRefreshTimer();
        }

        /// <summary>
        /// Handles deletions in two ways. A deletion that is part of a replacement consumes its
        /// recorded id and may restart the timer but never removes a site. Any other deletion
        /// restarts the timer when the object lay on the analysed layers, and also removes the
        /// matching site when the object is a site's parcel.
        /// </summary>
        private void OnDocumentObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (_replacingObjects.Contains(e.TheObject.Id))
            {
                // Each replacement removes its id once, so the set only holds ids whose delete
                // event has not arrived yet.
                _replacingObjects.Remove(e.TheObject.Id);
                // Still process the regen, just skip site removal
                if (string.IsNullOrEmpty(_currentLayerName)) return;
                var docReplaced = RhinoDoc.ActiveDoc;
                if (docReplaced == null) return;
                var replacedLayerGuids = new HashSet<Guid>(ElretoEngine.GetChildLayers(docReplaced, _currentLayerName).Select(l => l.Id));
                int replacedLayerIndex = e.TheObject.Attributes.LayerIndex;
                Guid replacedLayerId = docReplaced.Layers[replacedLayerIndex].Id;
                if (replacedLayerGuids.Contains(replacedLayerId))
                    ResetRefreshTimer();
                return;
            }

            if (string.IsNullOrEmpty(_currentLayerName)) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var layerGuids = new HashSet<Guid>(
                ElretoEngine.GetChildLayers(doc, _currentLayerName).Select(l => l.Id));

            // Resolve the event object's layer id from its LayerIndex
            int layerIndex = e.TheObject.Attributes.LayerIndex;
            Guid layerId = doc.Layers[layerIndex].Id;

            if (layerGuids.Contains(layerId))
                ResetRefreshTimer();

            // This test does not depend on the layer test above, so a parcel object on any layer
            // removes its site.
            if (_siteDataView.ParcelObjectIds.Contains(e.TheObject.Id))
            {
                Application.Instance.Invoke(() =>
                    _siteDataView.RemoveSiteIfDeleted(e.TheObject.Id));
            }
        }

        /// <summary>
        /// Restarts the timer when an object's old or new layer belongs to the analysed tree; for
        /// example, moving a mass from an analysed child layer to an unrelated layer still triggers
        /// reanalysis because the old layer matches.
        /// </summary>
        private void OnDocumentAttributesChanged(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentLayerName)) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var layerGuids = new HashSet<Guid>(
                ElretoEngine.GetChildLayers(doc, _currentLayerName).Select(l => l.Id));

            var oldLayerId = doc.Layers[e.OldAttributes.LayerIndex].Id;
            var newLayerId = doc.Layers[e.NewAttributes.LayerIndex].Id;

            if (!layerGuids.Contains(oldLayerId) && !layerGuids.Contains(newLayerId)) return;

            ResetRefreshTimer();
        }

        private void OnUndoRedo(object sender, Rhino.Commands.UndoRedoEventArgs e)
        {
            // Only the end of an undo or redo is handled, once the document has settled.
            if (e.IsBeginUndo || e.IsBeginRedo) return;
            if (string.IsNullOrEmpty(_currentLayerName)) return;

            // Check if any sites reference Rhino objects that no longer exist
            ResetRefreshTimer();

            Application.Instance.Invoke(() =>
            {
                // Undo or redo can remove parcel objects without the usual delete handling, so
                // sites are checked against the document here.
                _siteDataView.SyncDeletedSites();
            });
        }

        /// <summary>
        /// Stop followed by Start restarts the full 250 ms interval instead of letting an earlier
        /// countdown run out.
        /// </summary>
        private void ResetRefreshTimer()
        {
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. Reanalyses the layer, copies assignments from the
        /// shown option onto the fresh result, fills remaining gaps from the program types view,
        /// then stores the result in place of the shown option and refreshes the summary and site
        /// views.
        /// </summary>
        private void OnRefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrEmpty(_currentLayerName)) return;

            DesignOption designOption = ElretoEngine.RunAnalysis(doc, _currentLayerName);
            // A null analysis leaves the stored option and the views as they were.
            if (designOption == null) return;

            // Preserve metrics, definitions, and object IDs from current design option
            ElretoEngine.PreserveAssignments(CurrentOption, designOption);

            // Re-apply current ProgramDefinitions
            var defs = _programTypesView.GetProgramDefinitions();
            foreach (var program in designOption.Programs)
            {
                // Only programs that PreserveAssignments left unassigned are matched: a layer
                // named "Retail" gets the definition named "retail", since names are compared
                // without regard to case.
                if (program.Definition == null)
                {
                    var def = defs.FirstOrDefault(d =>
                        string.Equals(d.Name, program.Name, System.StringComparison.OrdinalIgnoreCase));
                    if (def != null)
                    {
                        program.Definition = def;
                        program.Type = def.BaseType;
                        ElretoEngine.AssignMetricsToProgramLayer(program, def);
                    }
                }
            }

            // Store back into _options[_activeOptionIndex], or into base if no active option
            if (_activeOptionIndex < 0)
            {
                _baseDesignOption = designOption;
            }
            else
            {
                _options[_activeOptionIndex] = designOption;
            }

            // Restore program layer colors across ALL options from the fresh analysis
            foreach (var option in _options)
            {
                foreach (var program in option.Programs)
                {
                    var oldProgram = designOption.Programs.FirstOrDefault(p =>
                        string.Equals(p.Name, program.Name, System.StringComparison.OrdinalIgnoreCase));
                    if (oldProgram != null)
                        program.LayerColor = oldProgram.LayerColor;
                }
            }

            Application.Instance.Invoke(() =>
            {
                _summaryView.Refresh(designOption);
                _siteDataView.SetDesignOption(designOption);
                _summaryView.RefreshSiteMetrics(designOption.Sites);
            });
        }

        /// <summary>
        /// Reapplies the filter on each selection or deselection, but only while the filter toggle
        /// is on.
        /// </summary>
        private void OnSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (!_selectionFilterActive) return;
            ApplySelectionFilter();
        }

        /// <summary>
        /// Clears the filter in both views without recomputing the site metrics.
        /// </summary>
        private void OnDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (!_selectionFilterActive) return;
            Application.Instance.Invoke(() =>
            {
                _summaryView.SetSelectionFilter(null);
                _siteDataView.SetSelectionFilter(null);
            });
        }

        /// <summary>
        /// Collects the ids of the selected objects; GetSelectedObjects(false, false) leaves out
        /// lights and grips. An empty selection falls back to ClearSelectionFilter, so the views
        /// show everything again rather than nothing.
        /// </summary>
        private void ApplySelectionFilter()
        {
            var activeOption = CurrentOption;
            if (activeOption == null) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var selectedIds = new HashSet<Guid>(
                doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));

            if (selectedIds.Count == 0)
            {
                ClearSelectionFilter();
                return;
            }

            Application.Instance.Invoke(() =>
            {
                _summaryView.SetSelectionFilter(selectedIds);
                _siteDataView.SetSelectionFilter(selectedIds);
                // Site metrics are recomputed only for the selected ids, and only when the current
                // option has a Sites list.
                if (CurrentOption?.Sites != null)
                    _summaryView.RefreshSiteMetrics(CurrentOption.Sites, selectedIds);
            });
        }

        /// <summary>
        /// Removes the filter from both views and recomputes site metrics over all sites.
        /// </summary>
        private void ClearSelectionFilter()
        {
            Application.Instance.Invoke(() =>
            {
                _summaryView.SetSelectionFilter(null);
                _siteDataView.SetSelectionFilter(null);
                if (CurrentOption?.Sites != null)
                    _summaryView.RefreshSiteMetrics(CurrentOption.Sites, null);
            });
        }

        /// <summary>Serialize current Elreto state for persistence across save/reload.</summary>
        public ElretoSaveData GetSaveData()
        {
            // Sites and layer-to-definition assignments come from the base option; an unassigned
            // program is written with Guid.Empty, which ApplyAssignments skips on restore.
            var defs = _programTypesView?.GetProgramDefinitions() ?? new List<ProgramDefinition>();
            var design = _baseDesignOption;
            var sites = design?.Sites ?? new List<SiteData>();
            var assignments = design?.Programs.Select(p => new ProgramAssignmentDto
            {
                LayerName = p.Name,
                DefinitionId = p.Definition?.Id ?? Guid.Empty
            }).ToList() ?? new List<ProgramAssignmentDto>();

            // Serialize the base option's definitions. While an option is shown the view holds that
            // option's copies, so the base's are taken from its layers, where its assignments find
            // them again on restore.
            var baseDefs = _activeOptionIndex >= 0 && _optionDefinitions.Count > 0
                ? design?.Programs.Select(p => p.Definition).Where(d => d != null).Distinct().ToList() ?? defs
                : defs;

            var saveData = new ElretoSaveData
            {
                DesignOptionName = _currentLayerName ?? design?.Name ?? string.Empty,
                ProgramDefinitions = baseDefs.Select(ElretoSerializer.MapDefinition).ToList(),
                Sites = sites.Select(ElretoSerializer.MapSite).ToList(),
                ProgramAssignments = assignments,
                ActiveOptionIndex = _activeOptionIndex,
                Options = new List<OptionSaveData>()
            };

            // Save current active option definitions first
            if (_activeOptionIndex >= 0 && _activeOptionIndex < _optionDefinitions.Count)
            {
                // Copies the view's live definitions into the active slot, so the saved option
                // includes edits not yet written back; this also updates the panel's own list.
                _optionDefinitions[_activeOptionIndex] = defs;
            }

            for (int i = 0; i < _options.Count; i++)
            {
                var option = _options[i];
                // If the parallel lists are out of step, missing definitions become an empty list
                // and missing names become "Option n", counted from 1.
                var optionDefs = i < _optionDefinitions.Count ? _optionDefinitions[i] : new List<ProgramDefinition>();
                saveData.Options.Add(new OptionSaveData
                {
                    Name = i < _optionNames.Count ? _optionNames[i] : $"Option {i + 1}",
                    OptionName = i < _optionNames.Count ? _optionNames[i] : $"Option {i + 1}",
                    ProgramDefinitions = optionDefs.Select(ElretoSerializer.MapDefinition).ToList(),
                    ProgramAssignments = option.Programs.Select(p => new ProgramAssignmentDto
                    {
                        LayerName = p.Name,
                        DefinitionId = p.Definition?.Id ?? Guid.Empty
                    }).ToList()
                });
            }
            return saveData;
        }

        /// <summary>Restore Elreto state after panel reload from saved document data.</summary>
        public void RestoreFromSaveData(ElretoSaveData saveData)
        {
            // Inner helper: rebuild definitions from DTO
            List<ProgramDefinition> BuildDefinitions(List<ProgramDefinitionDto> dtos)
            {
                // Rebuilds definitions with their saved ids, so the assignments can find them. A
                // null DTO list gives an empty list, null metrics become new objects, and a
                // BaseType string that is not a ProgramType name makes Enum.Parse throw.
                return dtos?.Select(dto => new ProgramDefinition
                {
                    Id = dto.Id,
                    Name = dto.Name,
                    BaseType = (ProgramType)Enum.Parse(typeof(ProgramType), dto.BaseType),
                    IncludeInFAR = dto.IncludeInFAR,
                    IsCustom = dto.IsCustom,
                    Metrics = dto.Metrics ?? new BuildingMetrics(),
                    CustomMetrics = dto.CustomMetrics ?? new List<CustomMetric>()
                }).ToList() ?? new List<ProgramDefinition>();
            }

            // Inner helper: apply stored assignments to a design option
            void ApplyAssignments(List<ProgramLayer> programs, List<ProgramDefinition> defs, List<ProgramAssignmentDto> assignments)
            {
                // Each program takes the first assignment with the same layer name, ignoring case.
                // A missing assignment, a Guid.Empty id, or an id with no matching definition
                // leaves the program as the analysis produced it.
                foreach (var program in programs)
                {
                    var assignment = assignments?.FirstOrDefault(a =>
                        string.Equals(a.LayerName, program.Name, StringComparison.OrdinalIgnoreCase));
                    if (assignment == null || assignment.DefinitionId == Guid.Empty)
                        continue;
                    var def = defs.FirstOrDefault(d => d.Id == assignment.DefinitionId);
                    if (def != null)
                    {
                        program.Definition = def;
                        program.Type = def.BaseType;
                        ElretoEngine.AssignMetricsToProgramLayer(program, def);
                    }
                }
            }

            // Returns with no change when there is no save data or no layer name to reanalyse.
            if (saveData == null || string.IsNullOrEmpty(saveData.DesignOptionName))
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Step 1: Re-run Design Option analysis on the persisted layer
            var designOption = ElretoEngine.RunAnalysis(doc, saveData.DesignOptionName);
            if (designOption == null)
                return;

            // Step 2: Restore program definitions
            var defs = BuildDefinitions(saveData.ProgramDefinitions);

            // Step 3: Re-apply program assignments to the fresh design option
            ApplyAssignments(designOption.Programs, defs, saveData.ProgramAssignments);

            // Step 4: Rebuild restored Site wrappers from persisted DTOs
            var restoredSites = new List<SiteData>();
            foreach (var dto in saveData.Sites ?? new List<SiteDataDto>())
            {
                // Sites whose parcel object is no longer in the document are dropped.
                var obj = doc.Objects.FindId(dto.ParcelCurveRhinoId);
                if (obj == null) continue;

                // Extract curve directly: handle both Curve and Brep (multi-planar parcels)
                Curve rhinoCurve = null;
                // A curve is used as it is; for a Brep, the outer naked edges are joined and the
                // first joined curve is used. Any other geometry, or a Brep with no naked edges,
                // leaves ParcelCurve null while the site is still added.
                if (obj.Geometry is Curve curve)
                    rhinoCurve = curve;
                else if (obj.Geometry is Brep brep)
                {
                    var edges = brep.DuplicateNakedEdgeCurves(true, false);
                    if (edges.Length > 0)
                        rhinoCurve = Curve.JoinCurves(edges).FirstOrDefault();
                }

                var site = new SiteData
                {
                    Id = dto.Id,
                    Name = dto.Name,
                    SiteArea = dto.SiteArea,
                    ParcelCurve = rhinoCurve,
                    ParcelCurveRhinoId = dto.ParcelCurveRhinoId,
                    DesignOption = designOption
                };
                restoredSites.Add(site);
            }
            designOption.Sites = restoredSites;

            // Step 5: Reassociate mass objects with the restored sites
            ElretoEngine.AssignMassesToSites(designOption);

            _baseDesignOption = designOption;
            _currentLayerName = saveData.DesignOptionName;
            UpdateTitleFromLayerName(saveData.DesignOptionName);
            int layerIdx = doc.Layers.FindByFullPath(saveData.DesignOptionName, -1);
            if (layerIdx >= 0) _currentLayerIndex = layerIdx;

            // Step 6: Restore options from save data
            _options.Clear();
            _optionDefinitions.Clear();
            _optionNames.Clear();
            foreach (var optSave in saveData.Options ?? new List<OptionSaveData>())
            {
                var optDefs = BuildDefinitions(optSave.ProgramDefinitions);

                var optPrograms = designOption.Programs.Select(p => new ProgramLayer
                {
                    Name = p.Name,
                    LayerColor = p.LayerColor,
                    Masses = p.Masses
                }).ToList();

                // Because the masses are shared, each call overwrites the metrics of the previous
                // option, so the last option restored wins until ReapplyMetrics below.
                ApplyAssignments(optPrograms, optDefs, optSave.ProgramAssignments);

                var opt = new DesignOption
                {
                    Name = designOption.Name,
                    Programs = optPrograms,
                    Sites = restoredSites
                };
                _options.Add(opt);
                _optionDefinitions.Add(optDefs);
                // An unnamed option is named after its position; for example, the third option
                // restored becomes "Option 3".
                _optionNames.Add(!string.IsNullOrEmpty(optSave.OptionName)
                    ? optSave.OptionName
                    : $"Option {_options.Count}");
            }

            // Step 7: Restore active option index
            _activeOptionIndex = saveData.ActiveOptionIndex;
            // An index past the end is clamped; a saved 5 with two options becomes 1, and with no
            // options it becomes -1.
            if (_activeOptionIndex >= _options.Count)
                _activeOptionIndex = _options.Count > 0 ? _options.Count - 1 : -1;

            // Step 8: Push restored state to all views
            var activeDesignOption = CurrentOption ?? designOption;
            // Writes the active option's metrics back onto the shared masses, undoing the last
            // option applied in the loop.
            ReapplyMetrics(activeDesignOption);
            // The base definitions come from step 2, because the base has no slot in
            // _optionDefinitions.
            var activeDefs = _activeOptionIndex >= 0 ? _optionDefinitions[_activeOptionIndex] : defs;
            var activeOptionName = _activeOptionIndex >= 0 && _activeOptionIndex < _optionNames.Count
                ? _optionNames[_activeOptionIndex]
                : "Options";

            Application.Instance.Invoke(() =>
            {
                _programTypesView?.RestoreDefinitions(activeDefs);
                _summaryView.Refresh(activeDesignOption);
                _siteDataView.RestoreSites(restoredSites, activeDesignOption);
                _programTypesView.SetDesignOption(activeDesignOption);
                _summaryView.RefreshSiteMetrics(restoredSites);

                // Restore options dropdown button label
                _optionsDropdownBtn.Text = activeOptionName == "Options" ? "Options ▾" : activeOptionName + " ▾";

                // Restore tab row and divider visibility
                _selectLayerBtn.Visible = false;
                _tabRow.Visible = true;
                _changeLayerContainer.Visible = true;
                _divider.Visible = true;
            });
        }

        // ------------------------------------------------------------------ //
        //  Option management methods
        // ------------------------------------------------------------------ //

        private void CreateNewOption()
        {
            // Take the view's current definitions first
            var currentDefinitions = _programTypesView.GetProgramDefinitions();

            // Deep copy programs and definitions
            var newDefinitions = DeepCopyDefinitions(currentDefinitions);
            // Definitions are matched by position, so newDefinitions must be built from
            // currentDefinitions in the same order.
            var newPrograms = DeepCopyPrograms(CurrentOption.Programs, newDefinitions, currentDefinitions);

            // Copies the view's definitions with new ids and the shown option's programs with
            // their definitions remapped, reusing the same sites and masses, then appends the copy
            // and activates it. Names come from the count; with two options the new one is "Option
            // 3".
            var optionName = $"Option {_options.Count + 1}";

            var newOption = new DesignOption
            {
                Name = CurrentOption.Name,
                Programs = newPrograms,
                Sites = CurrentOption.Sites
            };

            // The name is added first, but all three lists grow by one before the method returns,
            // keeping them parallel.
            _optionNames.Add(optionName);

            // Save current options definitions before switching
            if (_activeOptionIndex >= 0)
            {
                // The outgoing option's live definitions are saved before the index moves. When
                // the base is shown nothing is saved, because the base's definitions stay on its
                // programs.
                _optionDefinitions[_activeOptionIndex] = currentDefinitions;
            }

            _options.Add(newOption);
            _optionDefinitions.Add(newDefinitions); // New option gets its own definitions
            _activeOptionIndex = _options.Count - 1;

            _optionsDropdownBtn.Text = optionName + " ▾";

            // Refresh UI
            Application.Instance.Invoke(() =>
            {
                _programTypesView.RestoreDefinitions(newDefinitions);
                _summaryView.Refresh(newOption);
                _siteDataView.SetDesignOption(newOption);
                _summaryView.RefreshSiteMetrics(newOption.Sites);
                _programTypesView.SetDesignOption(newOption);
            });
        }

        private void SwitchOption(int index)
        {
            // Selecting the option that is already active does nothing.
            if (index == _activeOptionIndex) return;

            // Update current options list with current program definitions before switching
            if (_activeOptionIndex >= 0)
            {
                // The view still holds the outgoing option's definitions, so they are written back
                // before the incoming option's definitions replace them.
                _optionDefinitions[_activeOptionIndex] = _programTypesView.GetProgramDefinitions();
            }

            _activeOptionIndex = index;
            var incoming = _options[index];
            var incomingDefinitions = _optionDefinitions[index];
            // The masses are shared between options, so the incoming option's metrics must be
            // written back onto them before anything is shown.
            ReapplyMetrics(incoming);

            _optionsDropdownBtn.Text = _optionNames[index] + " ▾";

            // Refresh UI with the incoming option and its definitions
            Application.Instance.Invoke(() =>
            {
                _programTypesView.RestoreDefinitions(incomingDefinitions);
                _summaryView.Refresh(incoming);
                _siteDataView.SetDesignOption(incoming);
                _summaryView.RefreshSiteMetrics(incoming.Sites);
                _programTypesView.SetDesignOption(incoming);
            });
        }

        /// <summary>
        /// Removes the active entry from all three lists. When none remain, the base option is
        /// shown again with its metrics reapplied; otherwise the previous option is shown, or the
        /// new first one.
        /// </summary>
        private void DeleteActiveOption()
        {
            // Nothing to delete when no options exist
            if (_options.Count == 0) return;

            _options.RemoveAt(_activeOptionIndex);
            _optionDefinitions.RemoveAt(_activeOptionIndex);
            _optionNames.RemoveAt(_activeOptionIndex);

            if (_options.Count == 0)
            {
                _activeOptionIndex = -1;
                _optionsDropdownBtn.Text = "Options ▾";
                Application.Instance.Invoke(() =>
                {
                    if (_baseDesignOption != null)
                    {
                        ReapplyMetrics(_baseDesignOption);
                        _summaryView.Refresh(_baseDesignOption);
                        _siteDataView.SetDesignOption(_baseDesignOption);
                        _summaryView.RefreshSiteMetrics(_baseDesignOption.Sites);
                        _programTypesView.SetDesignOption(_baseDesignOption);
                    }
                });
            }
            else
            {
                // Deleting index 2 of 3 shows index 1; deleting index 0 of 2 shows the new index
                // 0, which was the former index 1.
                int newIndex = Math.Max(0, _activeOptionIndex - 1);
                // Setting -1 first makes SwitchOption skip writing the view's definitions, which
                // belong to the deleted option, into the slot now held by another option, and
                // stops its same-index check from returning early.
                _activeOptionIndex = -1;
                SwitchOption(newIndex); // force full refresh
            }
        }

        /// <summary>
        /// Options share their masses, so the shown option's definitions are written back onto them
        /// before its figures are computed.
        /// </summary>
        private static void ReapplyMetrics(DesignOption option)
        {
            // Programs without a definition are skipped, so their layers get nothing from this
            // call.
            foreach (var program in option.Programs.Where(p => p.Definition != null))
                ElretoEngine.AssignMetricsToProgramLayer(program, program.Definition);
        }

        /// <summary>
        /// Makes new definitions and custom metrics with new ids, keeping names, types, flags and
        /// divisors. Null metrics become all-zero metrics, and source order is kept because
        /// DeepCopyPrograms pairs definitions by position.
        /// </summary>
        private List<ProgramDefinition> DeepCopyDefinitions(List<ProgramDefinition> source)
        {
            var copy = new List<ProgramDefinition>();
            foreach (var def in source)
            {
                copy.Add(new ProgramDefinition
                {
                    Id = Guid.NewGuid(),
                    Name = def.Name,
                    BaseType = def.BaseType,
                    IncludeInFAR = def.IncludeInFAR,
                    IsCustom = def.IsCustom,
                    Metrics = new BuildingMetrics
                    {
                        ResidentialEfficiency = def.Metrics?.ResidentialEfficiency ?? 0,
                        ResidentialSFPerUnit = def.Metrics?.ResidentialSFPerUnit ?? 0,
                        ResidentialParkingPerUnit = def.Metrics?.ResidentialParkingPerUnit ?? 0,
                        CommercialSFPerStall = def.Metrics?.CommercialSFPerStall ?? 0,
                        RetailSFPerStall = def.Metrics?.RetailSFPerStall ?? 0,
                        OfficeSFPerStall = def.Metrics?.OfficeSFPerStall ?? 0,
                        HotelEfficiency = def.Metrics?.HotelEfficiency ?? 0,
                        HotelSFPerRoom = def.Metrics?.HotelSFPerRoom ?? 0,
                        HotelSFPerStall = def.Metrics?.HotelSFPerStall ?? 0,
                        ParkingEfficiency = def.Metrics?.ParkingEfficiency ?? 0,
                        ParkingSFPerStall = def.Metrics?.ParkingSFPerStall ?? 0,
                        CostPerSF = def.Metrics?.CostPerSF ?? 0,
                        NSFPercent = def.Metrics?.NSFPercent ?? 0
                    },
                    CustomMetrics = def.CustomMetrics?.Select(cm => new CustomMetric
                    {
                        Id = Guid.NewGuid(),
                        Name = cm.Name,
                        Divisor = cm.Divisor
                    }).ToList() ?? new List<CustomMetric>()
                });
            }
            return copy;
        }

        /// <summary>
        /// Pairs each program's definition with the copy at the same position: a definition at
        /// position 2 of sourceDefs maps to newDefinitions[2]. A program whose definition is not
        /// found keeps its Type but gets no definition.
        /// </summary>
        private List<ProgramLayer> DeepCopyPrograms(List<ProgramLayer> source, List<ProgramDefinition> newDefinitions, List<ProgramDefinition> sourceDefs)
        {
            var copy = new List<ProgramLayer>();
            foreach (var prog in source)
            {
                ProgramDefinition matchedDefinition = null;
                if (prog.Definition != null)
                {
                    // IndexOf compares with ProgramDefinition's Equals.
                    int index = sourceDefs.IndexOf(prog.Definition);
                    if (index >= 0 && index < newDefinitions.Count)
                        matchedDefinition = newDefinitions[index];
                }

                copy.Add(new ProgramLayer
                {
                    Name = prog.Name,
                    Type = prog.Type,
                    LayerColor = prog.LayerColor,
                    Definition = matchedDefinition,
                    Masses = prog.Masses // Shared masses — metrics computed via AssignMetricsToProgramLayer
                });
            }
            return copy;
        }

        /// <summary>Registers this panel with Rhino's panel system.</summary>
        public static void RegisterPanel()
        {
            // The panel is registered under the caption "Elreto", with no icon passed.
            Rhino.UI.Panels.RegisterPanel(
                ElretoPlugin.Instance,
                typeof(ElretoPanel),
                "Elreto",
                null);
        }

        // IPanel implementation
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason) { }
        /// <summary>
        /// The panel takes no action on these IPanel notifications.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) { }
    }
}
