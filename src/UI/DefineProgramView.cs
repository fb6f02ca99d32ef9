/*
 * A side panel that shows each program definition as an editable card with a name, a FAR toggle,
 * the metric fields for its base type and a collapsible "Advanced" section holding cost per SF,
 * NSF % and custom metrics. Every edit writes straight into the shared `ProgramDefinition`
 * objects. `BroadcastMetrics` then copies the metrics onto the current design option's program
 * layers whose `Definition` has the same `Id`, and raises `MetricsChanged`. Changes to the
 * structure (duplicate, delete, adding or removing a custom metric, expanding or collapsing)
 * rebuild every card through `BuildCards`. Across that rebuild, only `_expandedCards` and the
 * definition objects carry state. Until `SetDesignOption` or `BroadcastMetricsForType` supplies a
 * design option, no layers are updated and no `MetricsChanged` is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Elreto.Core;

namespace Elreto.UI
{
    public class DefineProgramView : Panel
    {
        /// <summary>
        /// Null until `SetDesignOption` or `BroadcastMetricsForType` sets it. While it is null, the
        /// handlers skip updating layers and raising `MetricsChanged`.
        /// </summary>
        private DesignOption _currentDesignOption;
        /// <summary>
        /// The live list of definitions. It is handed out by reference through
        /// `ProgramDefinitions`, and `RestoreDefinitions` adopts the caller's list itself, so
        /// callers and cards share the same objects.
        /// </summary>
        private List<ProgramDefinition> _definitions;
        private StackLayout _cardLayout;
        /// <summary>
        /// Raised after a metric, the FAR flag, a custom metric or a deletion changes anything that
        /// the design option's results depend on.
        /// </summary>
        public event Action<DesignOption> MetricsChanged;
        /// <summary>
        /// Raised only by a committed NSF % edit, right after `MetricsChanged`.
        /// </summary>
        public event Action<DesignOption> AdvancedMetricsChanged;
        /// <summary>
        /// Raised when the list of definitions or a definition name changes, with or without a
        /// design option set.
        /// </summary>
        public event Action DefinitionsChanged;

        /// <summary>
        /// Returns the internal list itself, not a copy, so adding or removing through it skips
        /// `BuildCards` and the cards go stale.
        /// </summary>
        public List<ProgramDefinition> ProgramDefinitions => _definitions;

        /// <summary>
        /// Ids of cards whose Advanced section is open. The set lives outside the cards so that it
        /// survives every `BuildCards` rebuild. Delete removes the entry and `ResetToDefaults`
        /// clears the set.
        /// </summary>
        private HashSet<Guid> _expandedCards = new HashSet<Guid>();

        /// <summary>
        /// Seeds six default definitions, one per base type. `ResetToDefaults` repeats the same
        /// values, so a default changed here also needs changing there.
        /// </summary>
        public DefineProgramView()
        {
            // Initialize master program definitions
            _definitions = new List<ProgramDefinition>
            {
                new ProgramDefinition
                {
                    // Efficiencies are stored as fractions, so 0.85 appears on the card as "85" in
                    // the Efficiency (%) field.
                    Name = "Residential",
                    BaseType = ProgramType.Residential,
                    Metrics = new BuildingMetrics
                    {
                        ResidentialEfficiency = 0.85,
                        ResidentialSFPerUnit = 850,
                        ResidentialParkingPerUnit = 1.0
                    }
                },
                new ProgramDefinition
                {
                    Name = "Commercial",
                    BaseType = ProgramType.Commercial,
                    Metrics = new BuildingMetrics { CommercialSFPerStall = 1000 }
                },
                new ProgramDefinition
                {
                    Name = "Retail",
                    BaseType = ProgramType.Retail,
                    Metrics = new BuildingMetrics { RetailSFPerStall = 350 }
                },
                new ProgramDefinition
                {
                    Name = "Office",
                    BaseType = ProgramType.Office,
                    Metrics = new BuildingMetrics { OfficeSFPerStall = 1000 }
                },
                new ProgramDefinition
                {
                    Name = "Hotel",
                    BaseType = ProgramType.Hotel,
                    Metrics = new BuildingMetrics
                    {
                        HotelEfficiency = 0.70,
                        HotelSFPerRoom = 350,
                        HotelSFPerStall = 1000
                    }
                },
                new ProgramDefinition
                {
                    Name = "Parking",
                    BaseType = ProgramType.Parking,
                    Metrics = new BuildingMetrics
                    {
                        ParkingEfficiency = 0.50,
                        ParkingSFPerStall = 180
                    }
                }
            };

            // This layout becomes the panel's whole `Content`. `BuildCards` only swaps its items
            // and never replaces the layout.
            _cardLayout = new StackLayout
            {
                Spacing = 6,
                Padding = new Eto.Drawing.Padding(8, 4, 8, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            BuildCards();
            Content = _cardLayout;
        }

        /// <summary>
        /// Only stores the option. It pushes no metrics to layers and raises no event, so existing
        /// layers keep their metrics until the next edit.
        /// </summary>
        public void SetDesignOption(DesignOption designOption)
        {
            _currentDesignOption = designOption;
        }

        /// <summary>
        /// Discards every card and builds it again from `_definitions`. Text typed into a box that
        /// has not yet committed is lost, while the open or closed state is restored from
        /// `_expandedCards`.
        /// </summary>
        private void BuildCards()
        {
            _cardLayout.Items.Clear();

            foreach (var def in _definitions)
            {
                var card = BuildCard(def);
                // Passing `false` keeps each card at its own height instead of stretching it to
                // fill the panel.
                _cardLayout.Items.Add(new StackLayoutItem(card, false));
            }
        }

        /// <summary>
        /// Every handler in the card closes over this same `definition` object and mutates it
        /// directly. The card keeps no copy of its own.
        /// </summary>
        private Control BuildCard(ProgramDefinition definition)
        {
            // Editable name (click to rename)
            var nameLabel = new Label
            {
                Text = definition.Name,
                Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.IBeam
            };

            // Hidden until the label is clicked; `nameContainer` then swaps it in place of the
            // label.
            var nameBox = new TextBox
            {
                Text = definition.Name,
                Width = 120,
                TextAlignment = TextAlignment.Left
            };

            // Toggle for FAR inclusion
            var farBtn = new ImageButton
            {
                Image = definition.IncludeInFAR ? ElretoIcons.IconFarActive : ElretoIcons.IconFarInactive,
                Size = new Eto.Drawing.Size(35, 22),
                ToolTip = definition.IncludeInFAR ? "Included in FAR — click to exclude" : "Excluded from FAR — click to include"
            };
            // Flips `IncludeInFAR` and refreshes the icon and tooltip. It raises `MetricsChanged`
            // but does not call `BroadcastMetrics`, so no layer metrics are reassigned here.
            farBtn.Click += (s, e) =>
            {
                definition.IncludeInFAR = !definition.IncludeInFAR;
                farBtn.Image = definition.IncludeInFAR ? ElretoIcons.IconFarActive : ElretoIcons.IconFarInactive;
                farBtn.ToolTip = definition.IncludeInFAR ? "Included in FAR — click to exclude" : "Excluded from FAR — click to include";
                if (_currentDesignOption != null)
                {
                    MetricsChanged?.Invoke(_currentDesignOption);
                }
            };

            // Actions contextual menu button
            var actionsBtn = new ImageButton
            {
                Image = ElretoIcons.IconContextualMenu,
                Size = new Eto.Drawing.Size(22, 22),
                ToolTip = "Options"
            };
            // Builds a new context menu on each click, so its handlers always act on this card's
            // current definition.
            actionsBtn.Click += (s, e) =>
            {
                var contextMenu = new ContextMenu();

                var duplicateItem = new ButtonMenuItem { Text = "Duplicate" };
                duplicateItem.Click += (sender, args) =>
                {
                    // Copies every metric field listed here one by one. Any `BuildingMetrics`
                    // field not listed keeps whatever a new `BuildingMetrics` holds. Custom
                    // metrics get fresh `Guid`s, so edits to the copy's metrics never touch the
                    // source's list.
                    var duplicate = new ProgramDefinition
                    {
                        Name = definition.Name + " (copy)",
                        BaseType = definition.BaseType,
                        IsCustom = true,
                        IncludeInFAR = definition.IncludeInFAR,
                        Metrics = new BuildingMetrics
                        {
                            ResidentialEfficiency = definition.Metrics.ResidentialEfficiency,
                            ResidentialSFPerUnit = definition.Metrics.ResidentialSFPerUnit,
                            ResidentialParkingPerUnit = definition.Metrics.ResidentialParkingPerUnit,
                            CommercialSFPerStall = definition.Metrics.CommercialSFPerStall,
                            RetailSFPerStall = definition.Metrics.RetailSFPerStall,
                            OfficeSFPerStall = definition.Metrics.OfficeSFPerStall,
                            HotelEfficiency = definition.Metrics.HotelEfficiency,
                            HotelSFPerRoom = definition.Metrics.HotelSFPerRoom,
                            HotelSFPerStall = definition.Metrics.HotelSFPerStall,
                            ParkingEfficiency = definition.Metrics.ParkingEfficiency,
                            ParkingSFPerStall = definition.Metrics.ParkingSFPerStall,
                            CostPerSF = definition.Metrics.CostPerSF,
                            NSFPercent = definition.Metrics.NSFPercent
                        },
                        CustomMetrics = definition.CustomMetrics?.Select(cm => new CustomMetric
                        {
                            Id = Guid.NewGuid(),
                            Name = cm.Name,
                            Divisor = cm.Divisor
                        }).ToList() ?? new List<CustomMetric>()
                    };
                    // The copy is appended, so its card appears at the bottom after the rebuild.
                    _definitions.Add(duplicate);
                    BuildCards();
                    DefinitionsChanged?.Invoke();
                };

                var deleteItem = new ButtonMenuItem { Text = "Delete" };
                // Before the definition is removed, each layer of the current option that points
                // at it loses its `Definition` and becomes `Unassigned`. Without an option set, no
                // layers are touched, but the definition is still removed.
                deleteItem.Click += (sender, args) =>
                {
                    // Clear references from program layers using this definition
                    if (_currentDesignOption != null)
                    {
                        foreach (var pl in _currentDesignOption.Programs)
                        {
                            if (pl.Definition?.Id == definition.Id)
                            {
                                pl.Definition = null;
                                pl.Type = ProgramType.Unassigned;
                            }
                        }
                        MetricsChanged?.Invoke(_currentDesignOption);
                    }
                    // Removes the definition and its expanded entry, then rebuilds. Otherwise the
                    // stale card would stay and the set would keep an orphan id.
                    _definitions.Remove(definition);
                    _expandedCards.Remove(definition.Id);
                    BuildCards();
                    DefinitionsChanged?.Invoke();
                };

                contextMenu.Items.Add(duplicateItem);
                contextMenu.Items.Add(deleteItem);
                contextMenu.Show(actionsBtn);
            };

            var nameContainer = new Panel { Content = nameLabel };
            // A mouse press swaps the label for the text box and selects all of its text, so
            // typing replaces the whole name.
            nameLabel.MouseDown += (s, e) =>
            {
                nameContainer.Content = nameBox;
                nameBox.Focus();
                nameBox.SelectAll();
            };

            // Leaving the box commits its text as the name. No check is made, so an empty box
            // gives an empty name.
            nameBox.LostFocus += (s, e) =>
            {
                definition.Name = nameBox.Text;
                nameLabel.Text = nameBox.Text;
                nameContainer.Content = nameLabel;
                DefinitionsChanged?.Invoke();
            };

            // Enter commits the same way as losing focus, so the rename can end without clicking
            // elsewhere.
            nameBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    definition.Name = nameBox.Text;
                    nameLabel.Text = nameBox.Text;
                    nameContainer.Content = nameLabel;
                    DefinitionsChanged?.Invoke();
                }
            };

            // Name row: name | far button | actions button
            var nameRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Items =
                {
                    new StackLayoutItem(nameContainer, true),
                    farBtn,
                    actionsBtn
                }
            };

            // Metric fields for the program type
            var fields = new StackLayout { Spacing = 4, HorizontalContentAlignment = HorizontalAlignment.Stretch };

            // Only the fields for the definition's base type are shown, and any other type gets
            // none. Commercial, Retail and Office share the label "SF / Parking Stall" but write
            // to different properties.
            switch (definition.BaseType)
            {
                case ProgramType.Residential:
                    // Percent fields show the fraction times 100 and divide the input by 100
                    // before storing. Typing 90 stores 0.9, and `BroadcastMetrics` then pushes it
                    // to the matching layers.
                    fields.Items.Add(BuildField("Efficiency (%)", (definition.Metrics.ResidentialEfficiency * 100).ToString("F0"),
                        val => { definition.Metrics.ResidentialEfficiency = val / 100; BroadcastMetrics(definition); }));
                    fields.Items.Add(BuildField("SF / Unit", definition.Metrics.ResidentialSFPerUnit.ToString("F0"),
                        val => { definition.Metrics.ResidentialSFPerUnit = val; BroadcastMetrics(definition); }));
                    // Shown with one decimal, so the default 1.0 appears as "1.0" rather than "1".
                    fields.Items.Add(BuildField("Parking / Unit", definition.Metrics.ResidentialParkingPerUnit.ToString("F1"),
                        val => { definition.Metrics.ResidentialParkingPerUnit = val; BroadcastMetrics(definition); }));
                    break;
                case ProgramType.Commercial:
                    fields.Items.Add(BuildField("SF / Parking Stall", definition.Metrics.CommercialSFPerStall.ToString("F0"),
                        val => { definition.Metrics.CommercialSFPerStall = val; BroadcastMetrics(definition); }));
                    break;
                case ProgramType.Retail:
                    fields.Items.Add(BuildField("SF / Parking Stall", definition.Metrics.RetailSFPerStall.ToString("F0"),
                        val => { definition.Metrics.RetailSFPerStall = val; BroadcastMetrics(definition); }));
                    break;
                case ProgramType.Office:
                    fields.Items.Add(BuildField("SF / Parking Stall", definition.Metrics.OfficeSFPerStall.ToString("F0"),
                        val => { definition.Metrics.OfficeSFPerStall = val; BroadcastMetrics(definition); }));
                    break;
                case ProgramType.Hotel:
                    fields.Items.Add(BuildField("Efficiency (%)", (definition.Metrics.HotelEfficiency * 100).ToString("F0"),
                        val => { definition.Metrics.HotelEfficiency = val / 100; BroadcastMetrics(definition); }));
                    fields.Items.Add(BuildField("SF / Room", definition.Metrics.HotelSFPerRoom.ToString("F0"),
                        val => { definition.Metrics.HotelSFPerRoom = val; BroadcastMetrics(definition); }));
                    fields.Items.Add(BuildField("SF / Parking Stall", definition.Metrics.HotelSFPerStall.ToString("F0"),
                        val => { definition.Metrics.HotelSFPerStall = val; BroadcastMetrics(definition); }));
                    break;
                case ProgramType.Parking:
                    fields.Items.Add(BuildField("Efficiency (%)", (definition.Metrics.ParkingEfficiency * 100).ToString("F0"),
                        val => { definition.Metrics.ParkingEfficiency = val / 100; BroadcastMetrics(definition); }));
                    fields.Items.Add(BuildField("SF / Stall", definition.Metrics.ParkingSFPerStall.ToString("F0"),
                        val => { definition.Metrics.ParkingSFPerStall = val; BroadcastMetrics(definition); }));
                    break;
            }

            // Advanced section
            bool isExpanded = _expandedCards.Contains(definition.Id);

            // Draws the expand or collapse caret itself. `isExpanded` is a local captured both by
            // this paint handler and by the click handler below.
            var chevron = new Drawable { Width = 20, Height = 20, Cursor = Cursors.Pointer };
            chevron.Paint += (s, pe) =>
            {
                var gfx = pe.Graphics;
                // The caret is centred at x=8 and half the height. With sz=4 its tip sits 2.4 px
                // above centre when expanded, pointing up, or 2.4 px below it when collapsed,
                // pointing down.
                float cx = 8f, cy = pe.ClipRectangle.Height / 2f;
                float sz = 4f;
                using var path = new GraphicsPath();
                if (isExpanded)
                {
                    path.MoveTo(cx - sz, cy + sz * 0.6f);
                    path.LineTo(cx, cy - sz * 0.6f);
                    path.LineTo(cx + sz, cy + sz * 0.6f);
                }
                else
                {
                    path.MoveTo(cx - sz, cy - sz * 0.6f);
                    path.LineTo(cx, cy + sz * 0.6f);
                    path.LineTo(cx + sz, cy - sz * 0.6f);
                }
                using var pen = new Pen(UIColors.EmptyStateText, 1.5f);
                gfx.DrawPath(pen, path);
            };

            var chevronRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 4,
                Items =
                {
                    new StackLayoutItem(chevron, false),
                    new Label { Text = "Advanced", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Default, 8), TextColor = UIColors.EmptyStateText, VerticalAlignment = VerticalAlignment.Center },
                    new StackLayoutItem(new Panel { BackgroundColor = UIColors.Divider, Height = 1 }, true)
                }
            };

            // Starts hidden and empty for collapsed cards. Its rows are only built when the card
            // is expanded.
            var advancedLayout = new StackLayout { Spacing = 4, HorizontalContentAlignment = HorizontalAlignment.Stretch, Visible = isExpanded };

            if (isExpanded)
            {
                PopulateAdvanced(advancedLayout, definition);
            }

            // `_expandedCards` is updated first because the `BuildCards` call at the end replaces
            // this card. The new card reads its state from that set, so the local visibility
            // change and repaint only last until the rebuild.
            chevron.MouseDown += (s, e) =>
            {
                if (isExpanded) _expandedCards.Remove(definition.Id);
                else _expandedCards.Add(definition.Id);
                isExpanded = !isExpanded;
                advancedLayout.Visible = isExpanded;
                if (isExpanded)
                {
                    PopulateAdvanced(advancedLayout, definition);
                }
                chevron.Invalidate();
                BuildCards();
            };

            var cardContent = new StackLayout
            {
                Padding = new Eto.Drawing.Padding(8),
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    nameRow,
                    new StackLayoutItem(fields, true),
                    chevronRow,
                    advancedLayout
                }
            };

            // The card draws its own rounded background. The `SizeChanged` handler copies the
            // content's height onto the card so that the painted rectangle fits the content.
            var card = new Drawable();
            card.Content = cardContent;
            cardContent.SizeChanged += (s, e) =>
            {
                // Skips zero heights, which would otherwise collapse the card to nothing.
                if (cardContent.Height > 0)
                    card.Height = cardContent.Height;
            };
            card.Paint += (s, pe) =>
            {
                var gfx = pe.Graphics;
                var rect = new Eto.Drawing.RectangleF(0, 0, card.Width, card.Height);
                gfx.FillPath(UIColors.CardBackground, GraphicsPath.GetRoundRect(rect, 6f));
            };

            return card;
        }

        /// <summary>
        /// Builds a labelled numeric box that commits on losing focus or on Enter. Text that cannot
        /// be parsed reverts to `defaultValue`, which is the text at build time, not the last value
        /// committed. Parsing follows the current culture, and no range check is made, so zero or
        /// negative values pass through to the callback.
        /// </summary>
        private StackLayout BuildField(string label, string defaultValue, Action<double> onValueChanged)
        {
            var lbl = new Label { Text = label, VerticalAlignment = VerticalAlignment.Center };
            var textBox = new TextBox { Text = defaultValue, Width = 80 };

            textBox.LostFocus += (s, e) =>
            {
                if (double.TryParse(textBox.Text, out var val))
                    onValueChanged(val);
                else
                    textBox.Text = defaultValue;
            };

            textBox.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    if (double.TryParse(textBox.Text, out var val))
                        onValueChanged(val);
                    else
                        textBox.Text = defaultValue;
                }
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(lbl, true),
                    textBox
                }
            };
        }

        /// <summary>
        /// Unlike `SetDesignOption`, this also pushes the definition's metrics onto every matching
        /// layer and raises `MetricsChanged`. A null definition returns before the option is
        /// stored. `designOption` is dereferenced, so it must not be null.
        /// </summary>
        public void BroadcastMetricsForType(ProgramDefinition definition, DesignOption designOption)
        {
            if (definition == null) return;
            _currentDesignOption = designOption;
            foreach (var pl in designOption.Programs)
                if (pl.Definition?.Id == definition.Id)
                    ElretoEngine.AssignMetricsToProgramLayer(pl, definition);
            MetricsChanged?.Invoke(designOption);
        }

        /// <summary>
        /// Clears and rebuilds the Advanced rows each time, so calling it again never duplicates
        /// them.
        /// </summary>
        private void PopulateAdvanced(StackLayout layout, ProgramDefinition definition)
        {
            layout.Items.Clear();

            var costBox = new TextBox { PlaceholderText = "$", Width = 80 };
            // A cost of zero or less shows as an empty box so that the "$" placeholder appears.
            // Positive costs show with two decimals.
            costBox.Text = definition.Metrics.CostPerSF > 0 ? definition.Metrics.CostPerSF.ToString("F2") : "";
            costBox.LostFocus += (s, e) =>
            {
                // Only a positive cost is stored and announced. A blank box resets the cost to 0
                // without raising an event. Any other text leaves both the stored value and the
                // typed text as they are.
                if (double.TryParse(costBox.Text, out var cost) && cost > 0)
                {
                    definition.Metrics.CostPerSF = cost;
                    if (_currentDesignOption != null) MetricsChanged?.Invoke(_currentDesignOption);
                }
                else if (string.IsNullOrWhiteSpace(costBox.Text))
                {
                    definition.Metrics.CostPerSF = 0;
                }
            };
            layout.Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(new Label { Text = "Cost / SF", VerticalAlignment = VerticalAlignment.Center }, true), costBox }
            });

            var nsfBox = new TextBox { PlaceholderText = "%", Width = 80 };
            // Same display rule as cost, but shown as a whole number: 12.5 appears as a rounded
            // whole value.
            nsfBox.Text = definition.Metrics.NSFPercent > 0 ? definition.Metrics.NSFPercent.ToString("F0") : "";
            nsfBox.LostFocus += (s, e) =>
            {
                // Stores only positive values. A committed NSF change raises both `MetricsChanged`
                // and `AdvancedMetricsChanged`, while a blank box resets it to 0 silently.
                if (double.TryParse(nsfBox.Text, out var nsf) && nsf > 0)
                {
                    definition.Metrics.NSFPercent = nsf;
                    if (_currentDesignOption != null) { MetricsChanged?.Invoke(_currentDesignOption); AdvancedMetricsChanged?.Invoke(_currentDesignOption); }
                }
                else if (string.IsNullOrWhiteSpace(nsfBox.Text))
                {
                    definition.Metrics.NSFPercent = 0;
                }
            };
            layout.Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(new Label { Text = "NSF %", VerticalAlignment = VerticalAlignment.Center }, true), nsfBox }
            });

            // Custom metrics section
            foreach (var metric in definition.CustomMetrics)
            {
                var nameBox = new TextBox { Text = metric.Name, Width = 100 };
                // Commits the custom metric's name on losing focus, without any check.
                nameBox.LostFocus += (s, e) => { metric.Name = nameBox.Text; if (_currentDesignOption != null) MetricsChanged?.Invoke(_currentDesignOption); };
                var divisorBox = new TextBox { Text = metric.Divisor.ToString("F0"), Width = 60 };
                // The divisor must parse and be greater than 0, or the box reverts to the stored
                // divisor. A fractional divisor is stored but shown rounded to a whole number.
                divisorBox.LostFocus += (s, e) =>
                {
                    if (double.TryParse(divisorBox.Text, out var d) && d > 0) { metric.Divisor = d; if (_currentDesignOption != null) MetricsChanged?.Invoke(_currentDesignOption); }
                    else divisorBox.Text = metric.Divisor.ToString("F0");
                };
                var removeBtn = new ImageButton { Image = ElretoIcons.IconDelete, Size = new Eto.Drawing.Size(22, 22), ToolTip = "Remove this metric" };
                // Removes the metric from the definition's list and rebuilds. The card stays open
                // because its id remains in `_expandedCards`.
                removeBtn.Click += (s, e) =>
                {
                    definition.CustomMetrics.Remove(metric);
                    if (_currentDesignOption != null) MetricsChanged?.Invoke(_currentDesignOption);
                    BuildCards();
                };
                layout.Items.Add(new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 4, VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { new StackLayoutItem(nameBox, true), new Label { Text = "GFA /", VerticalAlignment = VerticalAlignment.Center }, divisorBox, removeBtn }
                });
            }

            // Appends a new `CustomMetric` built from its defaults and rebuilds, so its row
            // appears at once in the still-open section.
            var addBtn = new ImageButton { Image = ElretoIcons.IconDuplicate, Size = new Eto.Drawing.Size(22, 22), ToolTip = "Add custom metric" };
            addBtn.Click += (s, e) =>
            {
                definition.CustomMetrics.Add(new CustomMetric());
                if (_currentDesignOption != null) MetricsChanged?.Invoke(_currentDesignOption);
                BuildCards();
            };
            layout.Items.Add(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, Items = { addBtn } });

        }

        /// <summary>
        /// Reassigns metrics only to layers whose definition has this definition's `Id`. Layers
        /// without a definition are skipped by the null-conditional check. With no option set,
        /// nothing happens and no event is raised.
        /// </summary>
        private void BroadcastMetrics(ProgramDefinition definition)
        {
            if (_currentDesignOption == null) return;
            foreach (var pl in _currentDesignOption.Programs)
                if (pl.Definition?.Id == definition.Id)
                    ElretoEngine.AssignMetricsToProgramLayer(pl, definition);
            MetricsChanged?.Invoke(_currentDesignOption);
        }

        /// <summary>
        /// A null or empty list is ignored and the current definitions stay. Otherwise the caller's
        /// list is adopted by reference, and `_expandedCards` keeps its entries.
        /// </summary>
        public void RestoreDefinitions(List<ProgramDefinition> definitions)
        {
            if (definitions == null || definitions.Count == 0) return;
            _definitions = definitions;
            BuildCards();
            DefinitionsChanged?.Invoke();
        }

        /// <summary>
        /// Replaces the list rather than clearing it. A list obtained earlier through
        /// `ProgramDefinitions` still holds the old objects, and program layers are not updated
        /// here.
        /// </summary>
        public void ResetToDefaults()
        {
            _expandedCards.Clear();
            _definitions = new List<ProgramDefinition>
            {
                new ProgramDefinition { Name = "Residential", BaseType = ProgramType.Residential, Metrics = new BuildingMetrics { ResidentialEfficiency = 0.85, ResidentialSFPerUnit = 850, ResidentialParkingPerUnit = 1.0 } },
                new ProgramDefinition { Name = "Commercial", BaseType = ProgramType.Commercial, Metrics = new BuildingMetrics { CommercialSFPerStall = 1000 } },
                new ProgramDefinition { Name = "Retail", BaseType = ProgramType.Retail, Metrics = new BuildingMetrics { RetailSFPerStall = 350 } },
                new ProgramDefinition { Name = "Office", BaseType = ProgramType.Office, Metrics = new BuildingMetrics { OfficeSFPerStall = 1000 } },
                new ProgramDefinition { Name = "Hotel", BaseType = ProgramType.Hotel, Metrics = new BuildingMetrics { HotelEfficiency = 0.70, HotelSFPerRoom = 350, HotelSFPerStall = 1000 } },
                new ProgramDefinition { Name = "Parking", BaseType = ProgramType.Parking, Metrics = new BuildingMetrics { ParkingEfficiency = 0.50, ParkingSFPerStall = 180 } }
            };
            BuildCards();
            DefinitionsChanged?.Invoke();
        }
    }
}
