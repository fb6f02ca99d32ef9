/*
 * Lets the user pick Rhino curves, surfaces or meshes as site boundaries and shows one card per
 * site with its area, its FAR and an expandable per-program floor-area breakdown. Sites live in
 * `_sites` as pairs of the boundary's Rhino object id and its SiteData. Adding, replacing,
 * deleting, removing or syncing a site pushes the non-deleted sites into the current
 * DesignOption's Sites and calls ElretoEngine.AssignMassesToSites. After that the cards are
 * rebuilt and SiteDataChanged fires. SetDesignOption or RestoreSites binds the option; while it is
 * null, sites are still listed but no masses are assigned and breakdowns stay empty.
 */
using Elreto.Core;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Elreto.UI;

public class SiteDataView : Panel
{
    /// <summary>
    /// Null until SetDesignOption or RestoreSites runs, and again after ClearAllSites; while null,
    /// site changes skip the option update and mass assignment.
    /// </summary>
    private DesignOption? _currentDesignOption;
    /// <summary>
    /// Deleted boundaries stay in this list with IsDeleted set, so positions here are the indices
    /// cards capture; only the remove button and ClearAllSites take entries out.
    /// </summary>
    private List<(Guid id, SiteData site)> _sites = new();
    private StackLayout _cardLayout;
    private Drawable _emptyCard;
    /// <summary>
    /// Keyed by SiteData.Id, not by the Rhino object id, and kept across RebuildCards so a card
    /// reopens expanded after every rebuild.
    /// </summary>
    private HashSet<Guid> _expandedSites = new();
    /// <summary>
    /// Null means no filter, so all masses count; otherwise only masses whose RhinoObjectId is in
    /// the set count toward FAR and the breakdown.
    /// </summary>
    private HashSet<Guid>? _selectionFilter;

    /// <summary>
    /// Receives every site, including those marked deleted, as a fresh list.
    /// </summary>
    public event Action<List<SiteData>>? SiteDataChanged;

    /// <summary>
    /// Includes the ids of boundaries currently marked deleted.
    /// </summary>
    public IEnumerable<Guid> ParcelObjectIds => _sites.Select(s => s.id);

    public SiteDataView()
    {
        // Header
        var descLabel = new Label
        {
            Text = "Select a Site Boundary",
            TextAlignment = TextAlignment.Center,
        };

        // Select buttons
        var btnCurve = new CustomButton { Text = "Curve", MinimumSize = new Size(84, 28) };
        var btnSurface = new CustomButton { Text = "Surface", MinimumSize = new Size(84, 28) };
        var btnMesh = new CustomButton { Text = "Mesh", MinimumSize = new Size(84, 28) };

        btnCurve.Click += (s, e) => SelectSiteBoundary(GeometryType.Curve);
        btnSurface.Click += (s, e) => SelectSiteBoundary(GeometryType.Surface);
        btnMesh.Click += (s, e) => SelectSiteBoundary(GeometryType.Mesh);

        var buttonRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items = { btnCurve, btnSurface, btnMesh }
        };

        // Empty state card
        _emptyCard = new Drawable
        {
            MinimumSize = new Size(0, 80),
        };
        _emptyCard.Paint += (s, pe) =>
        {
            // Inset by one pixel so the one-pixel dashed stroke is not clipped at the control's
            // edges.
            var rect = new RectangleF(1, 1, pe.ClipRectangle.Width - 2, pe.ClipRectangle.Height - 2);
            // Background
            pe.Graphics.FillPath(BackgroundColor, GraphicsPath.GetRoundRect(rect, 6));

            // Dashed border
            var pen = new Pen(UIColors.Border, 1) { DashStyle = DashStyles.Dash };
            pe.Graphics.DrawPath(pen, GraphicsPath.GetRoundRect(rect, 6));

            // Center text
            var font = new Font(SystemFont.Default, 9);
            string text = "Select Site Boundary to\nPopulate Site Data";
            var size = pe.Graphics.MeasureString(font, text);
            // Centres the text block, e.g. a 200-wide area with 120-wide text gives x = 40.
            float x = (pe.ClipRectangle.Width - size.Width) / 2;
            float y = (pe.ClipRectangle.Height - size.Height) / 2;
            pe.Graphics.DrawText(font, UIColors.EmptyStateText, x, y, text);
        };

        // Holds one card per non-deleted site; RebuildCards empties and refills it.
        _cardLayout = new StackLayout { Spacing = 8, HorizontalContentAlignment = HorizontalAlignment.Stretch };

        Content = new StackLayout
        {
            Padding = new Padding(12),
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                descLabel,
                new StackLayoutItem(buttonRow, HorizontalAlignment.Center),
                _emptyCard,
                new StackLayoutItem(_cardLayout, true)
            }
        };
    }

    /// <summary>
    /// Runs an interactive Rhino pick, computes the area, then appends a new SiteData, updates the
    /// design option, rebuilds the cards and notifies listeners, in that order.
    /// </summary>
    private void SelectSiteBoundary(GeometryType geomType)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var go = new GetObject();
        go.SetCommandPrompt("Select site boundary");
        switch (geomType)
        {
            case GeometryType.Mesh:
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
                break;
            case GeometryType.Surface:
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface;
                break;
            case GeometryType.Curve:
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                break;
        }
        // Single-object pick; a cancelled or failed pick leaves CommandResult not Success and the
        // method returns with nothing changed.
        go.Get();

        if (go.CommandResult() != Rhino.Commands.Result.Success) return;

        var objRef = go.Object(0);
        var selectedId = objRef.ObjectId;

        // One Rhino object can back only one site; this also matches entries marked deleted, since
        // they stay in the list.
        if (_sites.Any(s => s.id == selectedId))
        {
            RhinoApp.WriteLine("Elreto: This boundary is already assigned to a site.");
            return;
        }

        // Only Brep, Mesh and Curve geometry is handled; anything else leaves area at 0 and is
        // rejected below.
        var geom = objRef.Geometry();
        double area = 0;
        Curve? parcelCurve = null;
        switch (geom)
        {
            case Brep brep:
                {
                    var amp = AreaMassProperties.Compute(brep);
                    if (amp != null) area = amp.Area;
                    // Takes only the outer naked edges; if joining gives several curves, only the
                    // first becomes the parcel curve. Meshes never get a parcel curve.
                    var edges = brep.DuplicateNakedEdgeCurves(true, false);
                    if (edges.Length > 0)
                        parcelCurve = Curve.JoinCurves(edges).FirstOrDefault();
                    break;
                }
            case Mesh mesh:
                {
                    var amp = AreaMassProperties.Compute(mesh);
                    if (amp != null) area = amp.Area;
                    break;
                }
            case Curve curve:
                {
                    var amp = AreaMassProperties.Compute(curve);
                    if (amp != null) area = amp.Area;
                    parcelCurve = curve;
                    break;
                }
        }

        // Zero means the area could not be computed, e.g. Compute returned null; nothing is added
        // in that case.
        if (area == 0)
        {
            RhinoApp.WriteLine("Elreto: Could not compute site area.");
            return;
        }

        // The default name counts on from the sites there are, deleted ones included, past any
        // number a site already uses, so the first site is "Site 1" and no name is given twice.
        int number = _sites.Count + 1;
        while (_sites.Any(s => s.site.Name == $"Site {number}")) number++;
        // DesignOption may be null here when no option is bound yet.
        var site = new SiteData
        {
            Name = $"Site {number}",
            SiteArea = area,
            ParcelCurve = parcelCurve,
            DesignOption = _currentDesignOption,
            ParcelCurveRhinoId = selectedId,
        };

        _sites.Add((selectedId, site));

        if (_currentDesignOption != null)
        {
            // The design option's site list is replaced by the sites not deleted, and masses are
            // reassigned so the new boundary can claim them.
            _currentDesignOption.Sites = _sites.Where(s => !s.site.IsDeleted).Select(s => s.site).ToList();
            ElretoEngine.AssignMassesToSites(_currentDesignOption);
            site.DesignOption = _currentDesignOption;
        }

        // Invoke runs the rebuild on the Eto UI thread.
        Application.Instance.Invoke(() => RebuildCards());

        // Fires after the option's Sites and mass assignment are updated, so listeners see the new
        // state.
        FireSiteDataChanged();
    }

    /// <summary>
    /// Same pick-and-measure flow as SelectSiteBoundary, but it updates the existing SiteData in
    /// place, so its Id, Name and expanded state carry over. siteIndex is a position in `_sites`
    /// captured when the card was built.
    /// </summary>
    private void ReplaceSiteBoundary(GeometryType geomType, int siteIndex)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var go = new GetObject();
        go.SetCommandPrompt("Select replacement site boundary");
        switch (geomType)
        {
            case GeometryType.Mesh:
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
                break;
            case GeometryType.Surface:
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface;
                break;
            case GeometryType.Curve:
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                break;
        }
        go.Get();

        if (go.CommandResult() != Rhino.Commands.Result.Success) return;

        var objRef = go.Object(0);
        var selectedId = objRef.ObjectId;

        // Skips the site's own entry, so picking its current boundary again is allowed and just
        // refreshes the area.
        if (_sites.Where((s, i) => i != siteIndex).Any(s => s.id == selectedId))
        {
            RhinoApp.WriteLine("Elreto: This boundary is already assigned to another site.");
            return;
        }

        var geom = objRef.Geometry();
        double area = 0;
        Curve? parcelCurve = null;
        switch (geom)
        {
            case Brep brep:
                {
                    var amp = AreaMassProperties.Compute(brep);
                    if (amp != null) area = amp.Area;
                    var edges = brep.DuplicateNakedEdgeCurves(true, false);
                    if (edges.Length > 0)
                        parcelCurve = Curve.JoinCurves(edges).FirstOrDefault();
                    break;
                }
            case Mesh mesh:
                {
                    var amp = AreaMassProperties.Compute(mesh);
                    if (amp != null) area = amp.Area;
                    break;
                }
            case Curve curve:
                {
                    var amp = AreaMassProperties.Compute(curve);
                    if (amp != null) area = amp.Area;
                    parcelCurve = curve;
                    break;
                }
        }

        if (area == 0)
        {
            RhinoApp.WriteLine("Elreto: Could not compute site area.");
            return;
        }

        var site = _sites[siteIndex].site;
        site.SiteArea = area;
        site.ParcelCurve = parcelCurve;
        site.ParcelCurveRhinoId = selectedId;

        // The pair is a tuple value held in the list, so the new Rhino id only takes effect when
        // the whole pair is written back.
        _sites[siteIndex] = (selectedId, site);

        if (_currentDesignOption != null)
        {
            _currentDesignOption.Sites = _sites.Where(s => !s.site.IsDeleted).Select(s => s.site).ToList();
            ElretoEngine.AssignMassesToSites(_currentDesignOption);
        }

        Application.Instance.Invoke(() => RebuildCards());

        FireSiteDataChanged();
    }

    /// <summary>
    /// Called with a Rhino object id; a matching site is flagged deleted rather than removed, so
    /// SyncDeletedSites can clear the flag later if the object exists again.
    /// </summary>
    public void RemoveSiteIfDeleted(Guid deletedObjectId)
    {
        var entry = _sites.FirstOrDefault(s => s.id == deletedObjectId);
        // FirstOrDefault on a tuple list yields (Guid.Empty, null) when nothing matches, so ids
        // not backing any site end here.
        if (entry.id == default && entry.site == null) return;

        entry.site.IsDeleted = true;

        if (_currentDesignOption != null)
        {
            _currentDesignOption.Sites = _sites.Where(s => !s.site.IsDeleted).Select(s => s.site).ToList();
            ElretoEngine.AssignMassesToSites(_currentDesignOption);
        }

        Application.Instance.Invoke(() => RebuildCards());

        FireSiteDataChanged();
    }

    private void RebuildCards()
    {
        _cardLayout.Items.Clear();

        var activeSites = _sites.Where(s => !s.site.IsDeleted).ToList();
        // The dashed placeholder shows only when no site is active, e.g. when every entry is
        // flagged deleted.
        _emptyCard.Visible = activeSites.Count == 0;

        foreach (var entry in _sites)
        {
            if (entry.site.IsDeleted) continue;
            // The index is into the full list, deleted entries included, which is what
            // ReplaceSiteBoundary and the remove button index with.
            int idx = _sites.IndexOf(entry);
            _cardLayout.Items.Add(new StackLayoutItem(BuildSiteCard(entry.site, idx)));
        }
    }

    /// <summary>
    /// Builds one card; its handlers close over site, index and the local isExpanded flag, so a
    /// card is tied to the list position it was built for.
    /// </summary>
    private Control BuildSiteCard(SiteData site, int index)
    {
        bool isExpanded = _expandedSites.Contains(site.Id);

        // Site name (inline editable)
        var nameLabel = new Label
        {
            Text = site.Name,
            Font = new Font(SystemFont.Bold, 10),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.IBeam,
        };

        var nameBox = new TextBox
        {
            Text = site.Name,
            Width = 120,
            TextAlignment = TextAlignment.Left,
        };

        // The panel swaps between the label and the text box to give inline renaming.
        var nameContainer = new Panel { Content = nameLabel };

        nameLabel.MouseDown += (s, e) =>
        {
            nameContainer.Content = nameBox;
            nameBox.Focus();
            nameBox.SelectAll();
        };

        // Renames update only this card's label and fire SiteDataChanged; masses are not
        // reassigned and the cards are not rebuilt.
        nameBox.LostFocus += (s, e) =>
        {
            site.Name = nameBox.Text;
            nameLabel.Text = nameBox.Text;
            nameContainer.Content = nameLabel;
            FireSiteDataChanged();
        };

        nameBox.KeyDown += (s, e) =>
        {
            // Both Enter and Escape commit the typed text.
            if (e.Key == Keys.Enter || e.Key == Keys.Escape)
            {
                site.Name = nameBox.Text;
                nameLabel.Text = nameBox.Text;
                nameContainer.Content = nameLabel;
                FireSiteDataChanged();
            }
        };

        // Replace button
        var replaceBtn = new ImageButton
        {
            Image = ElretoIcons.IconReplace,
            Size = new Size(32, 22),
            ToolTip = "Replace site boundary",
        };

        // Opens a modal type chooser; each button closes the dialog and then runs
        // ReplaceSiteBoundary for this card's index.
        replaceBtn.Click += (s, e) =>
        {
            var dialog = new Dialog { Title = "Replace Site Boundary", Padding = new Padding(12) };

            var btnCurve = new Button { Text = "Curve" };
            var btnSurface = new Button { Text = "Surface" };
            var btnMesh = new Button { Text = "Mesh" };

            btnCurve.Click += (s2, e2) => { dialog.Close(); ReplaceSiteBoundary(GeometryType.Curve, index); };
            btnSurface.Click += (s2, e2) => { dialog.Close(); ReplaceSiteBoundary(GeometryType.Surface, index); };
            btnMesh.Click += (s2, e2) => { dialog.Close(); ReplaceSiteBoundary(GeometryType.Mesh, index); };

            dialog.Content = new StackLayout
            {
                Padding = new Padding(8),
                Spacing = 8,
                Items =
                {
                    new Label { Text = "Select geometry type:" },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Items = { btnCurve, btnSurface, btnMesh }
                    }
                }
            };

            dialog.ShowModal(RhinoEtoApp.MainWindow);
        };

        // Remove button
        var removeBtn = new ImageButton
        {
            Image = ElretoIcons.IconDelete,
            Size = new Size(32, 22),
            ToolTip = "Remove this site from Elreto",
        };

        // Unlike a Rhino deletion, this drops the entry from the list and forgets its expanded
        // state, then re-binds every remaining site to the current option.
        removeBtn.Click += (s, e) =>
        {
            _sites.RemoveAt(index);
            _expandedSites.Remove(site.Id);

            if (_currentDesignOption != null)
            {
                _currentDesignOption.Sites = _sites.Where(s => !s.site.IsDeleted).Select(s => s.site).ToList();
                ElretoEngine.AssignMassesToSites(_currentDesignOption);

                foreach (var entry in _sites)
                    entry.site.DesignOption = _currentDesignOption;
            }

            RebuildCards();
            FireSiteDataChanged();
        };

        // Name row
        var nameRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Items = { new StackLayoutItem(nameContainer, true), new StackLayoutItem(replaceBtn, VerticalAlignment.Center), new StackLayoutItem(removeBtn, VerticalAlignment.Center) }
        };

        // Site area section
        var areaAcres = site.SiteArea / 43560.0;
        var areaSection = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Items =
            {
                new StackLayoutItem(new Label { Text = "Site Area" }, true),
                new StackLayoutItem(new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    Items =
                    {
                        new Label { Text = $"{areaAcres:F2} Acres" },
                        new Label
                        {
                            Text = $"{site.SiteArea:N0} SF",
                            Font = new Font(SystemFont.Default, 8),
                            TextColor = UIColors.TextHint,
                        }
                    }
                })
            }
        };

        // Stays 0 when the site has no option, and 0 is displayed as "--".
        var far = 0.0;
        if (site.DesignOption != null)
        {
            if (_selectionFilter is null)
            {
                far = site.FAR(site.DesignOption.Programs);
            }
            else
            {
                // Sums the floor plates of only the selected masses on this site, e.g. 20,000 +
                // 10,000 on a 15,000 site gives a FAR of 2.00.
                var selectedFloorPlate = site.DesignOption.Programs.Sum(p =>
                    p.Masses.Values.Where(m =>
                        m.SiteId == site.Id && _selectionFilter.Contains(m.RhinoObjectId)
                    ).Sum(m => m.FloorPlateArea)
                );
                // Guards the division; a zero site area shows "--".
                far = site.SiteArea > 0 ? selectedFloorPlate / site.SiteArea : 0;
            }
        }

        var farRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Items =
            {
                new StackLayoutItem(new Label { Text = "FAR" }, true),
                new StackLayoutItem(new Label { Text = far > 0 ? far.ToString("F2") : "--" }),
            }
        };

        // Expand/collapse chevron — placed on the divider row
        var chevron = new Drawable
        {
            Width = 20,
            Height = 20,
            Cursor = Cursors.Pointer,
        };
        chevron.Paint += (s, pe) =>
        {
            // Draws an 8-wide caret centred at x = 8; the apex is at cy - 2.4 when expanded
            // (pointing up) and at cy + 2.4 when collapsed (pointing down).
            float cx = 8, cy = pe.ClipRectangle.Height / 2f, sz = 4f;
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
            pe.Graphics.DrawPath(pen, path);
        };

        var breakdownLayout = new StackLayout
        {
            Spacing = 6,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Visible = isExpanded,
        };

        // Collapsed cards skip the program scan; the chevron handler fills the breakdown when the
        // card opens.
        if (isExpanded)
            PopulateBreakdown(breakdownLayout, site);

        var dividerRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            VerticalContentAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Items =
            {
                new StackLayoutItem(chevron, false),
                new StackLayoutItem(new Panel { BackgroundColor = UIColors.Divider, Height = 1 }, true),
            }
        };

        // Card layout
        var cardContent = new StackLayout
        {
            Padding = new Padding(10),
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                nameRow,
                areaSection,
                farRow,
                dividerRow,
                breakdownLayout,
            }
        };

        // Card wrapper
        var card = new Drawable
        {
            Content = cardContent,
        };

        // Keeps the drawable's height equal to its content so the painted rounded background
        // covers the whole card.
        cardContent.SizeChanged += (s, e) =>
        {
            if (cardContent.Height > 0)
            {
                card.Height = cardContent.Height;
            }
        };

        card.Paint += (s, pe) =>
        {
            var rect = new RectangleF(0, 0, card.Width, card.Height);
            pe.Graphics.FillPath(UIColors.CardBackground, GraphicsPath.GetRoundRect(rect, 6));
        };

        // Wire chevron paint refresh and click toggle
        chevron.MouseDown += (s, e) =>
        {
            // Updates both the shared set, which survives rebuilds, and the captured flag, which
            // this card's paint handler reads.
            if (isExpanded)
            {
                _expandedSites.Remove(site.Id);
            }
            else
            {
                _expandedSites.Add(site.Id);
            }
            isExpanded = !isExpanded;
            breakdownLayout.Visible = isExpanded;

            if (isExpanded)
            {
                breakdownLayout.Items.Clear();
                PopulateBreakdown(breakdownLayout, site);
            }

            // -1 returns the height to automatic sizing so the content can be measured again with
            // the breakdown shown or hidden.
            cardContent.Height = -1;
            // Deferred to the UI queue; its final RebuildCards replaces every card, this one
            // included, with new cards built from `_expandedSites`.
            Application.Instance.Invoke(() =>
            {
                if (cardContent.Height > 0)
                {
                    card.Height = cardContent.Height;
                }
                card.Invalidate();
                chevron.Invalidate();
                RebuildCards();
            });
        };

        return card;
    }

    /// <summary>
    /// Adds one row per program with masses on this site, then a divider and a total row; it adds
    /// nothing when no option is bound.
    /// </summary>
    private void PopulateBreakdown(StackLayout layout, SiteData site)
    {
        if (_currentDesignOption == null) return;

        // Programs are picked by whether any mass is on this site, ignoring the selection filter,
        // so under a filter a listed program can show 0.
        var layers = _currentDesignOption.Programs
            .Where(p => p.Masses.Values.Any(m => m.SiteId == site.Id))
            .ToList();

        if (layers.Count == 0)
        {
            layout.Items.Add(new Label
            {
                Text = "No program assigned to this site",
                Font = new Font(SystemFont.Default, 9),
                TextColor = UIColors.TextHint,
            });
            return;
        }

        foreach (var layer in layers)
        {
            var floorPlate = layer.Masses.Values
                .Where(m => m.SiteId == site.Id && (_selectionFilter == null || _selectionFilter.Contains(m.RhinoObjectId)))
                .Sum(m => m.FloorPlateArea);
            // Rebuilds the layer colour from its RGB parts, so the Eto colour is fully opaque.
            var layerColor = Color.FromArgb(layer.LayerColor.R, layer.LayerColor.G, layer.LayerColor.B);

            layout.Items.Add(ElretoUIHelpers.BuildProgramRow(layerColor, layer.Name, floorPlate));
        }

        layout.Items.Add(new Panel { BackgroundColor = UIColors.Divider, Height = 1 });
        // Uses the same site and filter test as the rows, so the total equals the sum of the rows
        // shown.
        double totalFloor = layers.Sum(p => p.Masses.Values.Where(m => m.SiteId == site.Id && (_selectionFilter == null || _selectionFilter.Contains(m.RhinoObjectId))).Sum(m => m.FloorPlateArea));
        layout.Items.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new StackLayoutItem(new Label
                {
                    Text = "Total Area",
                    Font = new Font(SystemFont.Bold, 9),
                }, true),
                new StackLayoutItem(new Label
                {
                    Text = $"{totalFloor:N0} GFA",
                    Font = new Font(SystemFont.Bold, 9),
                })
            }
        });
    }

    private void FireSiteDataChanged()
    {
        // The list is a new copy and includes sites marked deleted.
        SiteDataChanged?.Invoke(_sites.Select(s => s.site).ToList());
    }

    /// <summary>
    /// Reconciles each IsDeleted flag with whether the boundary object is still in the active
    /// document; the option, masses, cards and listeners are refreshed only if a flag changed.
    /// </summary>
    public void SyncDeletedSites()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null) return;

        bool changed = false;
        for (int i = 0; i < _sites.Count; i++)
        {
            bool exists = doc.Objects.FindId(_sites[i].id) != null;
            // E.g. a site flagged deleted whose object is found again gets IsDeleted = false and
            // counts as a change.
            if (_sites[i].site.IsDeleted != !exists)
            {
                _sites[i].site.IsDeleted = !exists;
                changed = true;
            }
        }

        if (changed)
        {
            if (_currentDesignOption != null)
            {
                _currentDesignOption.Sites = _sites.Where(s => !s.site.IsDeleted).Select(s => s.site).ToList();
                ElretoEngine.AssignMassesToSites(_currentDesignOption);
            }
            RebuildCards();
            FireSiteDataChanged();
        }
    }


    /// <summary>
    /// Binds the view to an option and re-measures each boundary still found in the document before
    /// handing the option the non-deleted sites.
    /// </summary>
    public void SetDesignOption(DesignOption designOption)
    {
        _currentDesignOption = designOption;

        if (_sites.Count > 0)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                for (int i = 0; i < _sites.Count; i++)
                {
                    // Entries whose object is not found are left as they are, keeping their area,
                    // flag and option.
                    var obj = doc.Objects.FindId(_sites[i].id);
                    if (obj != null)
                    {
                        var parcelSite = _sites[i].site;
                        parcelSite.IsDeleted = obj == null;
                        var geom = obj.Geometry;
                        double area = 0;
                        Curve? parcelCurve = null;

                        switch (geom)
                        {
                            case Curve crv:
                                {
                                    var amp = AreaMassProperties.Compute(crv);
                                    if (amp != null) area = amp.Area;
                                    parcelCurve = crv;
                                    break;
                                }
                            case Brep brep:
                                {
                                    var amp = AreaMassProperties.Compute(brep);
                                    if (amp != null) area = amp.Area;
                                    var edges = brep.DuplicateNakedEdgeCurves(true, false);
                                    if (edges.Length > 0)
                                        parcelCurve = Curve.JoinCurves(edges).FirstOrDefault();
                                    break;
                                }
                            case Mesh mesh:
                                {
                                    var amp = AreaMassProperties.Compute(mesh);
                                    if (amp != null) area = amp.Area;
                                    break;
                                }
                        }

                        // Area and curve are replaced only when the new area is positive, so a
                        // failed compute keeps the previous values.
                        if (area > 0)
                        {
                            _sites[i].site.SiteArea = area;
                            _sites[i].site.ParcelCurve = parcelCurve;
                        }

                        _sites[i].site.DesignOption = designOption;
                    }
                }
            }

            // This runs even when no document is open, so the new option always receives the
            // current sites, less the deleted ones, and mass assignment.
            designOption.Sites = _sites.Where(s => !s.site.IsDeleted).Select(s => s.site).ToList();
            ElretoEngine.AssignMassesToSites(designOption);
            Application.Instance.Invoke(() => RebuildCards());
        }
    }

    public void SetSelectionFilter(HashSet<Guid> selectedIds)
    {
        // Stores the caller's set itself, and every card is rebuilt at once to apply the new
        // filter.
        _selectionFilter = selectedIds;
        RebuildCards();
    }

    /// <summary>
    /// Replaces the list with the given sites, keyed by their stored ParcelCurveRhinoId. It does
    /// not touch the option's Sites, reassign masses or clear the expanded set.
    /// </summary>
    public void RestoreSites(List<SiteData> sites, DesignOption designOption)
    {
        _currentDesignOption = designOption;
        _sites.Clear();
        foreach (var site in sites)
        {
            site.DesignOption = designOption;
            _sites.Add((site.ParcelCurveRhinoId, site));
        }
        RebuildCards();
        FireSiteDataChanged();
    }

    public void ClearAllSites()
    {
        // Also unbinds the option, so later picks are not assigned to masses until SetDesignOption
        // or RestoreSites runs.
        _sites.Clear();
        _expandedSites.Clear();
        _currentDesignOption = null;
        Application.Instance.Invoke(() => RebuildCards());
        FireSiteDataChanged();
    }

    /// <summary>
    /// Chooses the GetObject geometry filter for a pick; only these three values are used.
    /// </summary>
    private enum GeometryType
    {
        Curve,
        Surface,
        Mesh
    }
}
