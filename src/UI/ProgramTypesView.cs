/*
 * Panel with a segmented bar that switches between two sub-views. The assign view shows one card
 * per program layer of the current design option, and each card has a dropdown of program
 * definitions. The define view edits those definitions. Its metrics events are forwarded
 * unchanged, while a change to the definitions first rebuilds the cards. Cards appear only after
 * SetDesignOption, which also hands the option to the define view. A dropdown choice writes Type
 * and Definition back onto the program layer and then triggers a metrics broadcast.
 */
using System;
using System.Collections.Generic;
using Elreto.Core;
using Eto.Drawing;
using Eto.Forms;

namespace Elreto.UI;

public class ProgramTypesView : Panel
{
    /// <summary>
    /// Null until SetDesignOption is called. While it is null, RebuildCards leaves the card list
    /// empty.
    /// </summary>
    private DesignOption _currentDesignOption;
    private StackLayout _cardLayout;
    private DefineProgramView _defineProgramView;
    private Panel _assignView;
    private Panel _activeSubView;
    private StackLayout _subViewContainer;
    private CustomButton _assignBtn;
    private CustomButton _defineBtn;

    /// <summary>
    /// Raised with the current option when a card is set back to unassigned, and also relayed from
    /// the define view.
    /// </summary>
    public event Action<DesignOption> MetricsChanged;

    public event Action<DesignOption> AdvancedMetricsChanged;

    public event Action DefinitionsChanged;

    public ProgramTypesView()
    {
        // Segmented sub-tab bar
        _assignBtn = new CustomButton { Text = "Assign Program", MinimumSize = new Size(132, 28) };
        _defineBtn = new CustomButton { Text = "Define Program", MinimumSize = new Size(132, 28) };

        StackLayout segmentBar = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Spacing = 4,
            Padding = new Padding(8, 8, 8, 16),
            Items = { _assignBtn, _defineBtn }
        };

        // Header Row — "Assign Program Types" label
        var headerLabel = new Label { Text = "Assign Program Types", Font = new Font(SystemFont.Bold, 10) };
        StackLayout headerLayout = new StackLayout 
        { 
            Padding = new Padding(8, 8, 8, 4),
            Items = { headerLabel }
        };

        // Cards Container
        _cardLayout = new StackLayout
        {
            Spacing = 2,
            Padding = new Padding(8, 4, 8, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        // Assign view
        _assignView = new Panel
        {
            Content = new StackLayout 
            { 
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { headerLayout, new StackLayoutItem(_cardLayout, expand: true) }
            }
        };

        _defineProgramView = new DefineProgramView();
        _defineProgramView.MetricsChanged += designOption => { MetricsChanged?.Invoke(designOption); };
        _defineProgramView.AdvancedMetricsChanged += designOption => { AdvancedMetricsChanged?.Invoke(designOption); };
        // Cards are rebuilt before DefinitionsChanged is raised, so listeners already see
        // dropdowns that list the new definition names.
        _defineProgramView.DefinitionsChanged += () =>
        {
            RebuildCards();
            DefinitionsChanged?.Invoke();
        };

        _subViewContainer = new StackLayout
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { new StackLayoutItem(_assignView, expand: true) }
        };
        _activeSubView = _assignView;

        Content = new StackLayout
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { new StackLayoutItem(segmentBar, HorizontalAlignment.Center), new StackLayoutItem(_subViewContainer, expand: true) }
        };

        _assignBtn.Click += (s, e) => SwitchSubView(_assignView);
        _defineBtn.Click += (s, e) => SwitchSubView(_defineProgramView);
        // This only highlights the button; the container already holds the assign view.
        _assignBtn.Pressed = true; // Assign Program is active by default
    }

    /// <summary>
    /// Replaces the container's single item instead of toggling visibility, so only one sub-view is
    /// in the layout at a time. The pressed states of the two buttons follow the active view.
    /// </summary>
    private void SwitchSubView(Panel view)
    {
        _activeSubView = view;
        _subViewContainer.Items.Clear();
        _subViewContainer.Items.Add(new StackLayoutItem(view, expand: true));
        _assignBtn.Pressed = view == _assignView;
        _defineBtn.Pressed = view == _defineProgramView;
    }

    public void SetDesignOption(DesignOption designOption)
    {
        _currentDesignOption = designOption;
        _defineProgramView.SetDesignOption(designOption);
        RebuildCards();
    }

    /// <summary>
    /// Throws away every card and builds new ones, so each dropdown is recreated from its program's
    /// stored Definition.
    /// </summary>
    private void RebuildCards()
    {
        _cardLayout.Items.Clear();

        if (_currentDesignOption == null)
        {
            return;
        }

        foreach (ProgramLayer program in _currentDesignOption.Programs)
        {
            var card = BuildCard(program);
            var cardItem = new StackLayoutItem(card, HorizontalAlignment.Stretch, expand: false);
            _cardLayout.Items.Add(cardItem);
        }
    }

    public void RefreshDropdowns()
    {
        if (_currentDesignOption == null)
        {
            return;
        }

        RebuildCards();
    }

    private Control BuildCard(ProgramLayer program)
    {
        // LayerColor channels are divided by 255 into Eto's 0–1 range, so R=255 gives 1. Alpha is
        // forced opaque.
        var swatchColor = new Color(
            program.LayerColor.R / 255f,
            program.LayerColor.G / 255f,
            program.LayerColor.B / 255f,
            1f);

        var swatch = new Drawable { Size = new Size(16, 16) };
        swatch.Paint += (s, e) =>
        {
            // The 1-pixel inset leaves a 14x14 rounded square inside the 16x16 drawable.
            var rect = new RectangleF(1f, 1f, 14f, 14f);
            e.Graphics.FillPath(swatchColor, GraphicsPath.GetRoundRect(rect, 3f));
        };

        var swatchPanel = new Panel { Content = swatch, Width = 16, Height = 16 };

        // Only the first character is uppercased, so "office" becomes "Office".
        var nameLabel = new Label
        {
            Text = char.ToUpper(program.Name[0]) + program.Name.Substring(1),
            VerticalAlignment = VerticalAlignment.Center
        };

        var dropdown = new DropDown();
        // Index 0 is the unassigned placeholder, so the definition at list position i sits at
        // dropdown index i+1.
        dropdown.Items.Add("Assign Program");

        var definitions = _defineProgramView.ProgramDefinitions;
        foreach (var def in definitions)
        {
            dropdown.Items.Add(def.Name);
        }

        int selectedIdx = 0;
        if (program.Definition != null)
        {
            // Matched by Id. A match at list position 2 selects index 3, and an id that is no
            // longer in the list falls back to the placeholder.
            int foundIdx = definitions.FindIndex(d => d.Id == program.Definition.Id);
            selectedIdx = foundIdx >= 0 ? foundIdx + 1 : 0;
        }

        // Set around the initial selection so that the handler ignores it.
        bool isProgrammatic = false;
        // Taken from the program's Type, not from the dropdown. The paint closure reads it and the
        // handler updates it.
        bool isAssigned = program.Type != ProgramType.Unassigned;

        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Padding(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new StackLayoutItem(swatchPanel, expand: false),
                new StackLayoutItem(nameLabel, expand: true),
                dropdown
            }
        };

        var card = new Drawable { Content = row };
        card.Paint += (s, e) =>
        {
            var rect = new RectangleF(
                0f,
                0f,
                card.Width,
                card.Height);
            var backgroundColor = isAssigned
                ? UIColors.CardBackgroundAssigned
                : UIColors.CardBackground;
            e.Graphics.FillPath(backgroundColor, GraphicsPath.GetRoundRect(rect, 6f));
        };

        dropdown.SelectedIndexChanged += (s, e) =>
        {
            if (isProgrammatic)
            {
                return;
            }
            isAssigned = dropdown.SelectedIndex > 0;

            if (dropdown.SelectedIndex > 0)
            {
                // Subtracts one to skip the placeholder entry.
                var chosenDef = definitions[dropdown.SelectedIndex - 1];
                program.Type = chosenDef.BaseType;
                program.Definition = chosenDef;

                // The define view computes and raises the metrics for the chosen definition.
                _defineProgramView.BroadcastMetricsForType(chosenDef, _currentDesignOption);
            }
            else
            {
                program.Type = ProgramType.Unassigned;
                program.Definition = null;
                MetricsChanged?.Invoke(_currentDesignOption);
            }

            // Repaints so the background switches between the assigned and unassigned colours.
            card.Invalidate();
        };

        // Setting SelectedIndex raises SelectedIndexChanged. The flag makes the handler return, so
        // building a card never rewrites the program's Type or Definition.
        isProgrammatic = true;
        dropdown.SelectedIndex = selectedIdx;
        isProgrammatic = false;

        // Synchronize outer card height to match StackLayout layout row height
        row.SizeChanged += (s, e) =>
        {
            // The Drawable card does not take its height from its content. Copying the row height
            // keeps the painted background covering the row, and zero heights during layout are
            // skipped.
            if (row.Height > 0)
            {
                card.Height = row.Height;
            }
        };
        card.Invalidate();

        return card;
    }

    /// <summary>
    /// Returns a new empty list when the define view has none, so callers never get null.
    /// </summary>
    public List<ProgramDefinition> GetProgramDefinitions() => 
        _defineProgramView.ProgramDefinitions ?? new List<ProgramDefinition>();

    public void RestoreDefinitions(List<ProgramDefinition> definitions)
    {
        _defineProgramView.RestoreDefinitions(definitions);
    }

    public void ResetToDefaults()
    {
        _defineProgramView.ResetToDefaults();
    }
}
