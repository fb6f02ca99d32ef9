/*
 * Shows three stacked sections for a design option: total floor areas by program, site metrics,
 * and building metrics such as units, cost and parking. Refresh stores the option, rebuilds the
 * areas and building sections without a filter, puts a placeholder in the site section, and then
 * raises DesignOptionChanged. SetSelectionFilter stores a set of Rhino object ids and, once an
 * option has been shown, rebuilds the areas and building sections so they count only masses whose
 * ids are in that set. RefreshSiteMetrics fills the site section separately from a list of sites.
 * The last option, the filter and the Advanced toggle are kept in fields, and every rebuild clears
 * its section and creates its controls again from them.
 */
using Elreto.Core;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elreto.UI
{
    public class SummaryView : Panel
    {
        /// <summary>
        /// Last option passed to Refresh. It stays null until then, so SetSelectionFilter does
        /// nothing before the first Refresh, and the Advanced button rebuilds from it.
        /// </summary>
        Core.DesignOption _currentDesignOption;

        /// <summary>
        /// Holds the three section layouts in a fixed order: areas, site, building. Each section is
        /// cleared and filled again on its own.
        /// </summary>
        StackLayout _mainLayout;
        StackLayout _programsLayout;
        StackLayout _siteMetricsLayout;
        StackLayout _buildingMetricsLayout;
        /// <summary>
        /// Null means no filter, and every mass counts. A non-null but empty set drops every
        /// program from the areas card and makes the building section show its placeholder.
        /// </summary>
        HashSet<Guid> _selectionFilter;
        /// <summary>
        /// Whether the Advanced (NSF) lines are shown under each program row. Each rebuilt header
        /// reads it for the button's Pressed state, so the choice survives rebuilds.
        /// </summary>
        bool _nsfExpanded;

        /// <summary>
        /// Raised only at the end of Refresh, after all three sections are rebuilt.
        /// SetSelectionFilter and RefreshSiteMetrics do not raise it.
        /// </summary>
        public event Action<Core.DesignOption> DesignOptionChanged;

        public SummaryView()
        {
            // Each section starts hidden and is made visible the first time it is filled.
            _programsLayout = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 4,
                Visible = false
            };

            _siteMetricsLayout = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 4,
                Visible = false
            };

            _buildingMetricsLayout = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 4,
                Visible = false
            };

            _mainLayout = new StackLayout
            {
                Padding = new Padding(12),
                Spacing = 12,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _programsLayout,
                    _siteMetricsLayout,
                    _buildingMetricsLayout
                }
            };

            Content = _mainLayout;
        }

        /// <summary>
        /// Runs the engine on the current layer of the active Rhino document. The returned option
        /// is not shown here; a null result only writes a message to the Rhino command line.
        /// </summary>
        void OnSelectLayerClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            int layerIndex = doc.Layers.CurrentLayerIndex;
            // FullPath gives the layer name with its parent layers, so nested layers with the same
            // short name are not mixed up.
            string layerName = doc.Layers[layerIndex].FullPath;

            var option = ElretoEngine.RunAnalysis(doc, layerName);

            if (option == null)
            {
                RhinoApp.WriteLine("Elreto: No data found on layer '{0}'.", layerName);
            }
        }

        /// <summary>
        /// Pass null to clear the filter. The site section is left as it is; RefreshSiteMetrics
        /// takes its own filter argument.
        /// </summary>
        public void SetSelectionFilter(HashSet<Guid> selectedIds)
        {
            _selectionFilter = selectedIds;
            if (_currentDesignOption != null)
            {
                RefreshWithFilter(_currentDesignOption);
                RefreshBuildingMetrics(_currentDesignOption, selectedIds);
            }
        }

        /// <summary>
        /// With a filter, the area is the sum of FloorPlateArea over the selected masses only. For
        /// example, masses of 5,000 and 3,000 with only the first selected give 5,000. Without a
        /// filter it uses the program's TotalGFA.
        /// </summary>
        double GetFilteredGFA(ProgramLayer program)
        {
            if (_selectionFilter == null) return program.TotalGFA;
            return program.Masses.Values
                .Where(m => _selectionFilter.Contains(m.RhinoObjectId))
                .Sum(m => m.FloorPlateArea);
        }

        /// <summary>
        /// Always rebuilds without a filter, even when _selectionFilter is set. SetSelectionFilter
        /// is needed again to show the filtered view.
        /// </summary>
        public void Refresh(DesignOption designOption)
        {
            _currentDesignOption = designOption;
            RebuildProgramsSection(designOption);

            // The site section is always reset to the placeholder here. A card built earlier by
            // RefreshSiteMetrics is replaced until that method is called again.
            _siteMetricsLayout.Items.Clear();
            var siteLabel = new Label
            {
                Text = "Site Metrics",
                Font = new Eto.Drawing.Font(SystemFont.Bold, 10, Eto.Drawing.FontDecoration.None),
                TextColor = Colors.Black
            };
            _siteMetricsLayout.Items.Add(siteLabel);

            var drawable = new Eto.Forms.Drawable
            {
                MinimumSize = new Size(0, 60)
            };
            drawable.Paint += (s, pe) =>
            {
                // The rectangle is inset by one pixel on every side so the 1-pixel outline is not
                // cut off at the control edge.
                var rect = new RectangleF(1, 1, pe.ClipRectangle.Width - 2, pe.ClipRectangle.Height - 2);
                pe.Graphics.FillPath(BackgroundColor, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
                // A dashed light grey outline marks the card as an empty state.
                var pen = new Eto.Drawing.Pen(new Color(0.75f, 0.75f, 0.75f, 1f), 1);
                pen.DashStyle = DashStyles.Dash;
                pe.Graphics.DrawPath(pen, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));

                var font = new Eto.Drawing.Font(SystemFont.Default, 9);
                string msg = "Select a site boundary\non the Site Data tab";
                var size = pe.Graphics.MeasureString(font, msg);
                // Centres the message. For example, a 200-wide area and 120-wide text give tx =
                // 40; ty is worked out the same way from the heights.
                float tx = (pe.ClipRectangle.Width - size.Width) / 2;
                float ty = (pe.ClipRectangle.Height - size.Height) / 2;
                pe.Graphics.DrawText(font, UIColors.EmptyStateText, tx, ty, msg);
            };

            var placeholderCardContent = new Eto.Forms.Panel
            {
                Content = drawable,
                Padding = new Padding(10)
            };
            // Only the drawable is added, and expand lets it fill the section width. Its height is
            // at least 60.
            _siteMetricsLayout.Items.Add(new StackLayoutItem(drawable, expand: true));
            _siteMetricsLayout.Visible = true;

            // No filter is passed here, so building metrics count all masses of the option.
            RefreshBuildingMetrics(designOption);

            // Raised last, so listeners run after the three sections have been rebuilt.
            DesignOptionChanged?.Invoke(designOption);
        }

        /// <summary>
        /// Same as RebuildProgramsSection but passes the stored filter to the card. With a null
        /// filter the two give the same result.
        /// </summary>
        void RefreshWithFilter(DesignOption designOption)
        {
            _programsLayout.Items.Clear();
            var headerLayout = BuildTotalAreasHeader();
            _programsLayout.Items.Add(headerLayout);
            _programsLayout.Items.Add(BuildTotalAreasCard(designOption, _selectionFilter));
            _programsLayout.Visible = true;
        }

        /// <summary>
        /// Builds the "Total Areas" title with the Advanced toggle on the right. A new button is
        /// made on every rebuild.
        /// </summary>
        StackLayout BuildTotalAreasHeader()
        {
            var headerLabel = new Label
            {
                Text = "Total Areas",
                Font = new Eto.Drawing.Font(SystemFont.Bold, 10, Eto.Drawing.FontDecoration.None),
                TextColor = Colors.Black,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Pressed is set from _nsfExpanded so the new button shows the current toggle state.
            var advancedBtn = new CustomButton
            {
                Text = "Advanced",
                Toggle = true,
                Persistent = true,
                Pressed = _nsfExpanded,
                MinimumSize = new Size(70, 18),
            };
            // Flips the flag and then rebuilds the whole areas section, including this header. It
            // uses the filtered path when a filter is set, so the NSF toggle does not drop the
            // current selection.
            advancedBtn.Click += (s, e) =>
            {
                _nsfExpanded = !_nsfExpanded;
                if (_selectionFilter != null)
                { RefreshWithFilter(_currentDesignOption); }
                else
                { RebuildProgramsSection(_currentDesignOption); }
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                    {
                        new StackLayoutItem(headerLabel, expand: true),
                        new StackLayoutItem(advancedBtn, HorizontalAlignment.Right, expand: false)
                    }
            };
        }

        /// <summary>
        /// Builds one row per program, optional NSF lines, a divider and a total row, all inside a
        /// card with a rounded border. A null selectionFilter means all masses count.
        /// </summary>
        Eto.Forms.Drawable BuildTotalAreasCard(DesignOption designOption, HashSet<Guid> selectionFilter)
        {
            var content = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            foreach (var program in designOption.Programs)
            {
                // Same rule as GetFilteredGFA, but it uses the filter passed in, not the field.
                double gfa = selectionFilter == null
                    ? program.TotalGFA
                    : program.Masses.Values.Where(m => selectionFilter.Contains(m.RhinoObjectId)).Sum(m => m.FloorPlateArea);

                // With a filter, programs with no selected area are left out. Without a filter
                // every program is listed, even one with zero area.
                if (selectionFilter != null && gfa == 0) continue;

                // Alpha is forced to 255, so the swatch is opaque whatever the layer colour's
                // alpha.
                var progColor = Color.FromArgb(
                    program.LayerColor.R, program.LayerColor.G,
                    program.LayerColor.B, 255);

                var progRow = ElretoUIHelpers.BuildProgramRow(progColor, program.Name, gfa);
                content.Items.Add(progRow);

                // Added under every row, even when NSF is collapsed. Its bottom padding of 8
                // spaces the rows apart.
                var nsfContainer = new StackLayout
                {
                    Spacing = 0,
                    Padding = new Padding(0, 0, 0, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };

                content.Items.Add(nsfContainer);

                if (_nsfExpanded)
                {
                    // NSF is the share of the row's GFA given by NSFPercent. For example, 10,000
                    // GFA at 85 percent shows "8,500 NSF". A missing definition or a zero percent
                    // shows "-- NSF".
                    double nsfPercent = program.Definition?.Metrics.NSFPercent ?? 0;
                    string nsfText = nsfPercent == 0
                        ? "-- NSF"
                        : $"{gfa * (nsfPercent / 100.0):N0} NSF";

                    var nsfRow = new StackLayout { Orientation = Orientation.Horizontal };
                    // The empty expanding label takes the spare width, which pushes the NSF text
                    // to the right edge.
                    nsfRow.Items.Add(new StackLayoutItem(new Label { Text = "" }, true));
                    nsfRow.Items.Add(new StackLayoutItem(new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        Items =
                        {
                            new StackLayoutItem(new Label
                            {
                                Text      = nsfText,
                                Font      = new Eto.Drawing.Font(SystemFont.Default, 8),
                                TextColor = UIColors.TextHint
                            })
                        }
                    }));
                    nsfContainer.Items.Add(nsfRow);
                }
            }

            var divider = new Panel
            {
                BackgroundColor = UIColors.Divider,
                Height = 1
            };

            content.Items.Add(divider);

            // Without a filter, the option's own TotalGFA is used. With a filter, the selected
            // floor plate areas are summed again over all programs, which matches the sum of the
            // rows shown.
            double totalGfa = selectionFilter == null
                ? designOption.TotalGFA
                : designOption.Programs.Sum(p => p.Masses.Values.Where(m => selectionFilter.Contains(m.RhinoObjectId)).Sum(m => m.FloorPlateArea));

            var totalRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(0, 6, 0, 0),
                Spacing = 8,
                Items =
                {
                    new StackLayoutItem(new Label
                    {
                        Text = "Total GFA",
                        Font = new Eto.Drawing.Font(SystemFont.Bold, 9, Eto.Drawing.FontDecoration.None),
                    }, true),
                    new StackLayoutItem(new Label
                    {
                        Text = $"{totalGfa:N0} GFA",
                        Font = new Eto.Drawing.Font(SystemFont.Bold, 9, Eto.Drawing.FontDecoration.None),
                    })
                }
            };
            content.Items.Add(totalRow);

            // The Drawable only paints the rounded frame; its transparent background lets the
            // painted fill show.
            var card = new Eto.Forms.Drawable
            {
                MinimumSize = new Size(0, 0),
                BackgroundColor = Colors.Transparent
            };

            var cardContent = new Eto.Forms.Panel
            {
                Content = content,
                Padding = new Padding(0)
            };

            card.Paint += (s, pe) =>
            {
                var rect = new RectangleF(
                    1, 1,
                    pe.ClipRectangle.Width - 2,
                    pe.ClipRectangle.Height - 2);
                // BackgroundColor here is the SummaryView's own colour, not the card's, so the
                // fill matches the surrounding panel and the outline uses UIColors.Border.
                pe.Graphics.FillPath(BackgroundColor, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
                pe.Graphics.DrawPath(UIColors.Border, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
            };

            card.Content = cardContent;
            // The card takes the height of its inner panel whenever that changes. Zero heights
            // during layout are ignored, so the card is not collapsed.
            cardContent.SizeChanged += (s, e) =>
            {
                if (cardContent.Height > 0)
                    card.Height = cardContent.Height;
            };

            return card;
        }

        /// <summary>
        /// Public entry point that rebuilds the areas section without a filter, whatever
        /// _selectionFilter holds.
        /// </summary>
        public void RebuildProgramsSection(DesignOption designOption)
        {
            _programsLayout.Items.Clear();

            var headerLayout = BuildTotalAreasHeader();
            _programsLayout.Items.Add(headerLayout);
            _programsLayout.Items.Add(BuildTotalAreasCard(designOption, null));
            _programsLayout.Visible = true;
        }

        /// <summary>
        /// Rebuilds the site section from a list of sites. Without a filter, FAR is the mean of
        /// each site's own FAR; with a filter, it is selected floor area over total site area.
        /// </summary>
        public void RefreshSiteMetrics(List<SiteData> sites, HashSet<Guid> selectionFilter = null)
        {
            _siteMetricsLayout.Items.Clear();

            var header = new Label
            {
                Text = "Site Metrics",
                Font = new Eto.Drawing.Font(SystemFont.Bold, 10, Eto.Drawing.FontDecoration.None),
                TextColor = Colors.Black
            };
            _siteMetricsLayout.Items.Add(header);

            // A null or empty list shows the same placeholder that Refresh shows, but drawn with
            // UIColors.Border instead of a fixed grey.
            if (sites == null || sites.Count == 0)
            {
                var placeholderDrawable = new Eto.Forms.Drawable
                {
                    MinimumSize = new Size(0, 60)
                };
                placeholderDrawable.Paint += (s, pe) =>
                {
                    var rect = new RectangleF(1, 1, pe.ClipRectangle.Width - 2, pe.ClipRectangle.Height - 2);
                    pe.Graphics.FillPath(BackgroundColor, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
                    var pen = new Eto.Drawing.Pen(UIColors.Border, 1);
                    pen.DashStyle = DashStyles.Dash;
                    pe.Graphics.DrawPath(pen, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));

                    var font = new Eto.Drawing.Font(SystemFont.Default, 9);
                    string msg = "Select a site boundary\non the Site Data tab";
                    var size = pe.Graphics.MeasureString(font, msg);
                    float tx = (pe.ClipRectangle.Width - size.Width) / 2;
                    float ty = (pe.ClipRectangle.Height - size.Height) / 2;
                    pe.Graphics.DrawText(font, UIColors.EmptyStateText, tx, ty, msg);
                };
                _siteMetricsLayout.Items.Add(new StackLayoutItem(placeholderDrawable, expand: true));
                _siteMetricsLayout.Visible = true;
                return;
            }

            // Sites with a zero area still add nothing here, but they still count in the
            // unfiltered mean below.
            double totalArea = sites.Sum(s => s.SiteArea);
            double avgFAR = 0;
            // Stops a division by zero when every site has zero area; FAR then stays 0. The early
            // return above already makes the count positive.
            if (totalArea > 0 && sites.Count > 0)
            {
                if (selectionFilter == null)
                {
                    // Unweighted mean over all sites; a site without a design option adds 0 but
                    // still counts in the divisor. For example, FARs of 2.0 and a site with no
                    // option give 1.00.
                    avgFAR = sites.Sum(s => s.DesignOption != null ? s.FAR(s.DesignOption.Programs) : 0) / sites.Count;
                }
                else
                {
                    // Sums only masses that are selected and whose SiteId matches the site. Masses
                    // belonging to another site in the same option are not counted twice.
                    double filteredGFA = sites
                        .Where(s => s.DesignOption != null)
                        .Sum(s => s.DesignOption.Programs
                            .Sum(p => p.Masses.Values
                                .Where(m => m.SiteId == s.Id && selectionFilter.Contains(m.RhinoObjectId))
                                .Sum(m => m.FloorPlateArea)));
                    // Weighted by area, not a mean of per-site values. For example, 20,000
                    // selected square feet over 40,000 square feet of sites gives 0.50.
                    avgFAR = totalArea > 0 ? filteredGFA / totalArea : 0;
                }
            }
            // 43,560 square feet make one acre. For example, 87,120 SF shows as "2.00 Acres".
            double acres = totalArea / 43560.0;

            var metricsLayout = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            // The value column stacks acres above the square-foot figure, both right-aligned.
            var siteAreaRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items =
                {
                    new StackLayoutItem(new Label { Text = "Total Site Area" }, true),
                    new StackLayoutItem(new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        Items =
                        {
                            new StackLayoutItem(new Label { Text = $"{acres:F2} Acres" }),
                            new StackLayoutItem(new Label
                            {
                                Text = $"{totalArea:N0} SF",
                                Font = new Eto.Drawing.Font(SystemFont.Default, 8),
                                TextColor = UIColors.TextHint
                            })
                        }
                    })
                }
            };
            metricsLayout.Items.Add(siteAreaRow);

            var farRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items =
                {
                    new StackLayoutItem(new Label { Text = "FAR" }, true),
                    new StackLayoutItem(new Label { Text = $"{avgFAR:F2}" })
                }
            };
            metricsLayout.Items.Add(farRow);

            // Same card pattern as the areas card: a rounded frame painted on a Drawable, with its
            // height following the inner panel.
            var card = new Eto.Forms.Drawable
            {
                MinimumSize = new Size(0, 0),
                BackgroundColor = Colors.Transparent
            };

            var cardContent = new Eto.Forms.Panel
            {
                Content = metricsLayout,
                Padding = new Padding(0)
            };

            card.Paint += (s, pe) =>
            {
                var rect = new RectangleF(1, 1, pe.ClipRectangle.Width - 2, pe.ClipRectangle.Height - 2);
                pe.Graphics.FillPath(BackgroundColor, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
                pe.Graphics.DrawPath(UIColors.Border, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
            };

            card.Content = cardContent;
            cardContent.SizeChanged += (s, e) =>
            {
                if (cardContent.Height > 0)
                    card.Height = cardContent.Height;
            };

            _siteMetricsLayout.Items.Add(card);
            _siteMetricsLayout.Visible = true;
        }

        /// <summary>
        /// Maps a provision percentage to a colour band; each upper bound is inclusive. For
        /// example, 70 gives Parking51to70 and 70.5 gives Parking71to85. Any value above 95,
        /// including over 100, gives the last band, and negative values give the first.
        /// </summary>
        Color GetParkingRatioColor(double ratio)
        {
            if (ratio <= 50) return UIColors.Parking0to50;
            if (ratio <= 70) return UIColors.Parking51to70;
            if (ratio <= 85) return UIColors.Parking71to85;
            if (ratio <= 95) return UIColors.Parking86to95;
            return UIColors.Parking96to100;
        }

        /// <summary>
        /// Per-program counts, custom metrics, cost and parking, followed by parking and cost
        /// totals. Programs of type Unassigned are always skipped, so an option with only such programs,
        /// or with no selected masses, shows the placeholder.
        /// </summary>
        public void RefreshBuildingMetrics(DesignOption designOption, HashSet<Guid> selectionFilter = null)
        {
            // The section title is always added first, so the placeholder and the card both appear
            // under it.
            _buildingMetricsLayout.Items.Clear();

            _buildingMetricsLayout.Items.Add(new Label
            {
                Text = "Building Metrics",
                Font = new Eto.Drawing.Font(SystemFont.Bold, 10, Eto.Drawing.FontDecoration.None),
                TextColor = Colors.Black
            });

            // Uses the same skip rules as the loop below, so when this is true at least one
            // program block is built.
            bool hasPrograms = designOption.Programs.Any(p =>
                p.Type != ProgramType.Unassigned &&
                (selectionFilter == null || p.Masses.Values.Any(m => selectionFilter.Contains(m.RhinoObjectId))));

            if (!hasPrograms)
            {
                var placeholderDrawable = new Eto.Forms.Drawable
                {
                    MinimumSize = new Size(0, 60)
                };
                placeholderDrawable.Paint += (s, pe) =>
                {
                    var rect = new RectangleF(1, 1, pe.ClipRectangle.Width - 2, pe.ClipRectangle.Height - 2);
                    pe.Graphics.FillPath(BackgroundColor, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
                    var pen = new Eto.Drawing.Pen(UIColors.Border, 1);
                    pen.DashStyle = DashStyles.Dash;
                    pe.Graphics.DrawPath(pen, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));

                    var font = new Eto.Drawing.Font(SystemFont.Default, 9);
                    string msg = "Assign program types to see metrics";
                    var size = pe.Graphics.MeasureString(font, msg);
                    float tx = (pe.ClipRectangle.Width - size.Width) / 2;
                    float ty = (pe.ClipRectangle.Height - size.Height) / 2;
                    pe.Graphics.DrawText(font, UIColors.EmptyStateText, tx, ty, msg);
                };
                _buildingMetricsLayout.Items.Add(new StackLayoutItem(placeholderDrawable, expand: true));
                _buildingMetricsLayout.Visible = true;
                return;
            }

            var content = new StackLayout
            {
                Padding = new Padding(10, 10, 10, 0),
                Spacing = 16,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Running totals filled in by the loop. Parking demand and parking provided are kept
            // apart so their ratio can be worked out afterwards.
            double totalParkingDemand = 0;
            double totalEstCost = 0;
            double totalParkingProvided = 0;

            foreach (var program in designOption.Programs)
            {
                if (program.Type == ProgramType.Unassigned) continue;

                if (selectionFilter != null)
                {
                    bool hasSelectedMass = program.Masses.Values
                        .Any(m => selectionFilter.Contains(m.RhinoObjectId));
                    if (!hasSelectedMass) continue;
                }

                // With a filter, a copy holding only the selected masses is built, so
                // CalculateOutputs and TotalGFA reflect the selection. The original program's mass
                // dictionary is not changed.
                var filteredProgram = program;
                if (selectionFilter != null)
                {
                    var filteredMasses = program.Masses
                        .Where(kvp => selectionFilter.Contains(kvp.Value.RhinoObjectId))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    filteredProgram = new ProgramLayer
                    {
                        Name = program.Name,
                        Type = program.Type,
                        Definition = program.Definition,
                        LayerColor = program.LayerColor,
                        Masses = filteredMasses
                    };
                }

                // Units, rooms and parking come from the engine for the filtered program. Only the
                // ones that apply to the program's type are shown below.
                var (units, rooms, parking) = ElretoEngine.CalculateOutputs(filteredProgram);

                // Parking-type programs supply stalls; every other type, including ones with no
                // parking line below, adds to demand.
                if (program.Type != ProgramType.Parking)
                    totalParkingDemand += parking;
                else
                    totalParkingProvided += parking;

                // The first value goes beside the program name in the header row; the rest are
                // stacked right-aligned below it. They are added in this order: units or rooms,
                // custom metrics, cost, then parking.
                var rowValues = new List<string>();
                switch (program.Type)
                {
                    case ProgramType.Residential: rowValues.Add($"Units - {units:N0}"); break;
                    case ProgramType.Hotel: rowValues.Add($"Rooms - {rooms:N0}"); break;
                }

                if (program.Definition?.CustomMetrics != null)
                {
                    foreach (var metric in program.Definition.CustomMetrics)
                    {
                        // Divisors of zero or less are skipped, which avoids dividing by zero. For
                        // example, 12,000 GFA with a divisor of 1,200 shows "10".
                        if (metric.Divisor <= 0) continue;
                        double result = filteredProgram.TotalGFA / metric.Divisor;
                        rowValues.Add($"{metric.Name} - {result:N0}");
                    }
                }

                double progGfa = filteredProgram.TotalGFA;
                // The cost rate comes from the definition, which is shared by the copy and the
                // original. For example, 10,000 SF at 250 per SF gives 2,500,000, formatted as
                // currency for the current culture.
                double progCost = filteredProgram.Definition?.Metrics.CostPerSF ?? 0;
                if (progCost > 0)
                {
                    double progTotalCost = progGfa * progCost;
                    totalEstCost += progTotalCost;
                    rowValues.Add($"Est. Cost - {progTotalCost:C0}");
                }

                switch (program.Type)
                {
                    case ProgramType.Residential:
                    case ProgramType.Hotel:
                    case ProgramType.Retail:
                    case ProgramType.Office:
                    case ProgramType.Commercial:
                        // The cast drops the fraction, so 12.7 stalls show as 12. The totals below
                        // keep the full values until their own cast.
                        rowValues.Add($"Parking Stalls - {(int)parking:N0}");
                        break;
                    case ProgramType.Parking:
                        rowValues.Add($"Stalls Provided - {(int)parking:N0}");
                        break;
                }

                // The definition's name is preferred; the layer name is used only when there is no
                // definition or it has no name.
                string progName = program.Definition?.Name ?? program.Name;
                // Expects a non-empty name and upper-cases only its first character, so "retail"
                // becomes "Retail".
                string displayName = char.ToUpper(progName[0]) + progName.Substring(1);

                var headerRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items =
                    {
                        new StackLayoutItem(new Label
                            {
                                Text = displayName,
                                Font = new Eto.Drawing.Font("Arial", 9, Eto.Drawing.FontStyle.Bold)
                            },
                            expand: true
                        ),
                        new StackLayoutItem(new Label
                        {
                            Text = rowValues.Count > 0 ? rowValues[0] : "",
                            TextAlignment = TextAlignment.Right
                        })
                    }
                };

                var rowsContainer = new StackLayout
                {
                    Spacing = 1,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items = { headerRow }
                };

                // Starts at index 1 because rowValues[0] is already shown in the header row.
                for (int i = 1; i < rowValues.Count; i++)
                {
                    rowsContainer.Items.Add(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            new StackLayoutItem(new Label { Text = "" }, true),
                            new StackLayoutItem(new Label
                            {
                                Text = rowValues[i],
                                TextAlignment = TextAlignment.Right,
                                Height = 16
                            })
                        }
                    });
                }

                content.Items.Add(rowsContainer);
            }

            // Separates the program blocks from the totals below.
            var divider = new Panel
			{
				BackgroundColor = Colors.LightGrey,
				Height = 1
			};
            content.Items.Add(divider);

            var footerSection = new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            // The required count is truncated to an integer only here, after all programs have
            // been summed.
            var parkingDemandRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    new StackLayoutItem(new Label
                    {
                        Text = "Parking Stalls Required",
                        Font = new Eto.Drawing.Font(SystemFont.Bold, 9, Eto.Drawing.FontDecoration.None)
                    }, true),
                    new StackLayoutItem(new Label { Text = ((int)totalParkingDemand).ToString("N0") })
                }
            };
            footerSection.Items.Add(parkingDemandRow);
            content.Items.Add(footerSection);

            // Provided stalls as a percentage of required ones. For example, 45 provided against
            // 60 required gives 75 percent and the Parking71to85 colour. With no demand the ratio
            // is 0, so the first band is used even when stalls are provided.
            double provisionRatio = totalParkingDemand > 0
                ? (totalParkingProvided / totalParkingDemand) * 100.0
                : 0;

            // The label, the count and the percentage line all take the same band colour from
            // provisionRatio.
            var parkingCard = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items =
                        {
                            new StackLayoutItem(new Label
                            {
                                Text = "Parking Stalls Provided",
                                Font = new Eto.Drawing.Font(SystemFont.Bold, 9, Eto.Drawing.FontDecoration.None),
                                TextColor = GetParkingRatioColor(provisionRatio)
                            }, true),
                            new StackLayoutItem(new Label
                            {
                                Text = ((int)totalParkingProvided).ToString("N0"),
                                TextColor = GetParkingRatioColor(provisionRatio)
                            })
                        }
                    },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            new StackLayoutItem(new Label
                            {
                                Text = $"{provisionRatio:F0}% of required",
                                Font = new Eto.Drawing.Font(SystemFont.Bold, 8),
                                TextColor = GetParkingRatioColor(provisionRatio)
                            }, true)
                        }
                    }
                }
            };
            footerSection.Items.Add(parkingCard);

            // The cost total is added only when at least one program had a positive cost rate. It
            // is appended after the parking footer.
            if (totalEstCost > 0)
            {
                var totalRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items =
                    {
                        new StackLayoutItem(new Label
                        {
                            Text = "Total Est. Cost",
                            Font = new Eto.Drawing.Font(SystemFont.Bold, 9, Eto.Drawing.FontDecoration.None)
                        }, true),
                        new StackLayoutItem(new Label { Text = totalEstCost.ToString("C0") })
                    }
                };
                content.Items.Add(totalRow);
            }

            var card = new Eto.Forms.Drawable
            {
                MinimumSize = new Size(0, 0),
                BackgroundColor = Colors.Transparent
            };

            // Unlike the other cards, there is no bottom padding here, and the content above adds
            // its own padding on the other three sides.
            var cardContent = new Eto.Forms.Panel
            {
                Content = content,
                Padding = new Padding(10, 10, 10, 0)
            };

            card.Paint += (s, pe) =>
            {
                var rect = new RectangleF(1, 1, pe.ClipRectangle.Width - 2, pe.ClipRectangle.Height - 2);
                pe.Graphics.FillPath(BackgroundColor, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
                pe.Graphics.DrawPath(UIColors.Border, Eto.Drawing.GraphicsPath.GetRoundRect(rect, 6));
            };

            card.Content = cardContent;
            cardContent.SizeChanged += (s, e) =>
            {
                if (cardContent.Height > 0)
                    card.Height = cardContent.Height;
            };

            _buildingMetricsLayout.Items.Add(card);
            _buildingMetricsLayout.Visible = true;
            // Asks for a repaint so the newly added card frame is drawn.
            _buildingMetricsLayout.Invalidate();
        }

        /// <summary>
        /// Builds a label and value row with the label indented by two spaces and expanding, which
        /// pushes the value to the right.
        /// </summary>
        StackLayout BuildMetricRow(string label, string value)
        {
            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    new StackLayoutItem(new Label { Text = "  " + label }, true),
                    new StackLayoutItem(new Label { Text = value })
                }
            };
            return row;
        }
    }
}
