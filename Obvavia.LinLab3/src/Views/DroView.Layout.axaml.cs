/*
 * Builds the whole DRO view in code instead of markup. It sets a new DroViewModel as DataContext,
 * registers two converters and a set of class-based styles, then fills a nine-row grid: a toolbar,
 * five axis readouts, an objective/follow/zero-all row, filter buttons and a status line. It then
 * adds three settings popups and two full-size overlays. The static helpers at the end create the
 * buttons, icons, texts and popups with their bindings. The settings and stored-point toggles are
 * registered in a NameScope, which is attached to the view and completed only after every control
 * exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.UserControls;
using Obvavia.LinLab3.ViewModels;
using System;

namespace Obvavia.LinLab3.Views;

public partial class DroView : UserControl
{
    /// <summary>
    /// Bindings created here without a Source resolve their paths against the DroViewModel set as
    /// DataContext in the first step.
    /// </summary>
    private void InitializeLayout()
    {
        var nameScope = new NameScope();

        DataContext = new DroViewModel();

        // Each converter is used directly through its local variable below, and is also stored in
        // Resources under a string key.
        var gridHeightConverter = new GridRowHeightBoolConverter();
        var typeDynamicResourceStringConverter = new TypeDynamicResourceStringConverter();
        Resources.Add("gridHeightConverter", gridHeightConverter);
        Resources.Add("typeDynamicResourceStringConverter", typeDynamicResourceStringConverter);

        // These styles match on the classes given to controls below: Toolbar, ToolButton,
        // ButtonIcon and FollowToggleButton.
        AddStyles();

        var root = new Grid();
        Content = root;

        var main = new Grid();
        root.Children.Add(main);

        // Row 0 holds the toolbar and is Auto. Rows 1–7 take their height from one view-model flag
        // each, through the converter. Row 8, the status line, is Auto again. The flag order must
        // match the row use below: XEnabled sizes row 1 (X readout), CEnabled row 5,
        // ShowObjectiveZeroAllRow row 6 and FEnabled row 7 (filters).
        main.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        foreach (var rowFlag in new[] { "XEnabled", "YEnabled", "ZEnabled", "AEnabled", "CEnabled", "ShowObjectiveZeroAllRow", "FEnabled" })
        {
            var row = new RowDefinition();
            // The path is "DataContext." plus the flag, with the view itself as Source, so the row
            // height follows the view's current DataContext. For example, "DataContext.XEnabled"
            // controls the X row.
            row.Bind(RowDefinition.HeightProperty, new Binding("DataContext." + rowFlag) { Source = this, Converter = gridHeightConverter });
            main.RowDefinitions.Add(row);
        }
        main.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // There are six star columns with weights 1, 0.5, 6, 0.5, 1.2 and 1.2, where four columns
        // also have MaxWidth caps. Most rows span all six columns; only row 6 uses separate cells,
        // with the objective in columns 0–3, the follow toggle in 4 and zero-all in 5.
        main.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 100 });
        main.ColumnDefinitions.Add(new ColumnDefinition(0.5, GridUnitType.Star) { MaxWidth = 40 });
        main.ColumnDefinitions.Add(new ColumnDefinition(6, GridUnitType.Star));
        main.ColumnDefinitions.Add(new ColumnDefinition(0.5, GridUnitType.Star) { MaxWidth = 40 });
        main.ColumnDefinitions.Add(new ColumnDefinition(1.2, GridUnitType.Star) { MaxWidth = 120 });
        main.ColumnDefinitions.Add(new ColumnDefinition(1.2, GridUnitType.Star) { MaxWidth = 120 });

        // Toolbar
        var toolbar = new StackPanel();
        toolbar.Classes.Add("Toolbar");

        // The Viewbox caps the toolbar at 80 high and scales the whole button strip down uniformly
        // when it does not fit, keeping it left-aligned.
        var toolbarBorder = new Border
        {
            Child = new Viewbox
            {
                MaxHeight = 80,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = toolbar
            }
        };
        toolbarBorder.Classes.Add("Toolbar");
        // It spans all six columns and, with no row set, sits in row 0.
        Grid.SetColumnSpan(toolbarBorder, 6);
        main.Children.Add(toolbarBorder);

        // Only the stop button passes UniformToFill; every other tool button uses the default
        // Uniform stretch.
        toolbar.Children.Add(CreateToolButton<Button>("StopCommand", "Dro_Stop", CreateIcon(MaterialIconKind.AlertOctagon, "ButtonIcon"), Stretch.UniformToFill));
        toolbar.Children.Add(CreateToolButton<Button>("HomeInCommand", "Dro_HomeIn", CreateIcon(MaterialIconKind.HomeImportOutline, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("HomeOutCommand", "Dro_HomeOut", CreateIcon(MaterialIconKind.HomeExportOutline, "ButtonIcon")));

        // The toggle binds both its Command and a TwoWay IsChecked to HomeEditOpened. The same
        // toggle is later the placement target of the home settings popup, whose IsOpen follows
        // this IsChecked.
        var btnHomeEdit = CreateToolButton<ToggleButton>("HomeEditOpenedCommand", "Dro_HomeEdit", CreateIcon(MaterialIconKind.HomeEdit, "ButtonIcon"));
        RegisterName(btnHomeEdit, "BtnHomeEdit", nameScope);
        btnHomeEdit.Bind(ToggleButton.IsCheckedProperty, new Binding("HomeEditOpened") { Mode = BindingMode.TwoWay });
        toolbar.Children.Add(btnHomeEdit);

        var btnAngleSettings = CreateToolButton<ToggleButton>("AngleSettingsOpenedCommand", "Dro_Angle", CreateIcon(MaterialIconKind.AngleAcute, "ButtonIcon"));
        RegisterName(btnAngleSettings, "BtnAngleSettings", nameScope);
        btnAngleSettings.Bind(ToggleButton.IsCheckedProperty, new Binding("AngleSettingsOpened") { Mode = BindingMode.TwoWay });
        toolbar.Children.Add(btnAngleSettings);

        // The two path-data strings are handed to CreateStepIcon as its stairs and arrow figures,
        // in that order.
        toolbar.Children.Add(CreateToolButton<Button>("StepInCommand", "Dro_StepIn", CreateStepIcon(
            "m 15 6 h 7 v 3 h -4 v 4 h -4 v 4 h -4 v 4 H 3 v -3 h 4 v -4 h 4 v -4 h 4 V 6",
            "M 3.0088541 4.858545 6.1742619 8.0239528 4.3332983 9.853868 H 9.835473 L 9.834073 4.353074 8.0041579 6.1940378 4.8387501 3.0286291 Z")));
        toolbar.Children.Add(CreateToolButton<Button>("StepOutCommand", "Dro_StepOut", CreateStepIcon(
            "M 10 6 H 3 v 3 h 4 v 4 h 4 v 4 h 4 v 4 h 7 V 18 H 18 V 14 H 14 V 10 H 10 V 6",
            "M 15.164527 8.0239521 18.329935 4.8585443 16.488971 3.0286291 h 5.502175 l -0.0014 5.500794 -1.829915 -1.8409638 -3.165408 3.1654087 z")));

        // A null tip means CreateToolButton binds no tooltip to this button.
        var btnStepEdit = CreateToolButton<ToggleButton>("StepSettingsOpenedCommand", null, CreateIcon(MaterialIconKind.Ruler, "ButtonIcon"));
        RegisterName(btnStepEdit, "BtnStepEdit", nameScope);
        btnStepEdit.Bind(ToggleButton.IsCheckedProperty, new Binding("StepSettingsOpened") { Mode = BindingMode.TwoWay });
        toolbar.Children.Add(btnStepEdit);

        // These stored-point toggles bind only a Command and have no IsChecked binding, unlike the
        // three settings toggles.
        var btnStoredPointAdd = CreateToolButton<ToggleButton>("AddStoredPointCommand", "Dro_AddStoredPoint", CreateIcon(MaterialIconKind.MapMarkerPlus, "ButtonIcon"));
        RegisterName(btnStoredPointAdd, "BtnStoredPointAdd", nameScope);
        toolbar.Children.Add(btnStoredPointAdd);

        var btnStoredPointNext = CreateToolButton<ToggleButton>("GotoNextStoredPointCommand", "Dro_NextStoredPoint", CreateIcon(MaterialIconKind.MapMarkerRight, "ButtonIcon"));
        RegisterName(btnStoredPointNext, "BtnStoredPointNext", nameScope);
        toolbar.Children.Add(btnStoredPointNext);

        var btnStoredPointRemove = CreateToolButton<ToggleButton>("ClearStoredPointsCommand", "Dro_ClearStoredPoint", CreateIcon(MaterialIconKind.MapMarkerRemove, "ButtonIcon"));
        RegisterName(btnStoredPointRemove, "BtnStoredPointRemove", nameScope);
        toolbar.Children.Add(btnStoredPointRemove);

        var btnStoredPoints = CreateToolButton<ToggleButton>("StoredPointsCommand", "Dro_StoredPoints", CreateIcon(MaterialIconKind.MapLegend, "ButtonIcon"));
        RegisterName(btnStoredPoints, "BtnStoredPoints", nameScope);
        toolbar.Children.Add(btnStoredPoints);

        toolbar.Children.Add(CreateToolButton<Button>("SnailModeCommand", "Dro_SnailMode", CreateIcon(MaterialIconKind.Snail, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("GotoCommand", "Dro_Goto", CreateIcon(MaterialIconKind.SortBoolDescending, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("JogCommand", "Dro_Jog", CreateIcon(MaterialIconKind.RunFast, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("JoyCommand", "Dro_Joy", CreateIcon(MaterialIconKind.CameraControl, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("DevCommand", "Dro_Dev", CreateIcon(MaterialIconKind.DeveloperBoard, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("FollowCommand", "Dro_Follow", CreateIcon(MaterialIconKind.Compass, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("HelpCommand", "Dro_Help", CreateIcon(MaterialIconKind.HelpCircleOutline, "ButtonIcon")));
        toolbar.Children.Add(CreateToolButton<Button>("SettingsCommand", "Dro_Settings", CreateIcon(MaterialIconKind.Cog, "ButtonIcon")));

        // Axis readouts
        var axisViewModels = new[] { "XDroViewModel", "YDroViewModel", "ZDroViewModel", "ADroViewModel", "CDroViewModel" };
        // Index i places each readout in row i + 1. For example, i = 0 puts XDroViewModel in row
        // 1, whose height follows XEnabled, and i = 4 puts CDroViewModel in row 5, which follows
        // CEnabled.
        for (int i = 0; i < axisViewModels.Length; i++)
        {
            var singleDro = new SingleDro();
            Grid.SetRow(singleDro, i + 1);
            Grid.SetColumnSpan(singleDro, 6);
            // Each SingleDro gets the matching axis sub-view-model as its own DataContext.
            singleDro.Bind(DataContextProperty, new Binding(axisViewModels[i]));
            main.Children.Add(singleDro);
        }

        // Objective, follow and zero all
        var objective = new Objective { HorizontalAlignment = HorizontalAlignment.Left };
        // Row 6 is the row whose height follows ShowObjectiveZeroAllRow.
        Grid.SetRow(objective, 6);
        Grid.SetColumnSpan(objective, 4);
        objective.Bind(IsVisibleProperty, new Binding("HasObjective"));
        main.Children.Add(objective);

        var followIconPanel = new Panel();
        followIconPanel.Children.Add(new Viewbox { Child = CreateIcon(MaterialIconKind.Compass, "ToggleButtonIcon") });
        var followToggle = new ToggleButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = followIconPanel
        };
        // This class is what the two follow styles match on, to color the compass icon gray, or
        // ObvaviaPurple when checked.
        followToggle.Classes.Add("FollowToggleButton");
        Grid.SetRow(followToggle, 6);
        Grid.SetColumn(followToggle, 4);
        followToggle.Bind(IsVisibleProperty, new Binding("ShowFollow"));
        followToggle.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Dro_FollowToggle"));
        followToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("FollowEnable"));
        main.Children.Add(followToggle);

        // The icon is created with a null class, so the ButtonIcon style does not apply to it.
        var zeroAllButton = new Button
        {
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = new Viewbox { Child = CreateIcon(MaterialIconKind.Numeric0BoxMultiple, null) }
        };
        Grid.SetRow(zeroAllButton, 6);
        Grid.SetColumn(zeroAllButton, 5);
        zeroAllButton.Bind(IsVisibleProperty, new Binding("ShowZeroAll"));
        zeroAllButton.Bind(Button.CommandProperty, new Binding("ZeroAllCommand"));
        zeroAllButton.Classes.Add("Mid");
        zeroAllButton.Classes.Add("Outline");
        zeroAllButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Dro_ZeroAll"));
        main.Children.Add(zeroAllButton);

        // Filters
        var filterGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        // Row 7 is sized by FEnabled.
        Grid.SetRow(filterGrid, 7);
        Grid.SetColumnSpan(filterGrid, 6);
        main.Children.Add(filterGrid);

        var filterShippingText = new TextBlock
        {
            FontSize = 30,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumnSpan(filterShippingText, 3);
        // The shipping text and the three filter buttons are mutually exclusive: the text shows
        // when IsFilterShipping is true, and the buttons use the negated path "!IsFilterShipping".
        filterShippingText.Bind(IsVisibleProperty, new Binding("IsFilterShipping"));
        filterShippingText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Dro_FilterShipping"));
        filterGrid.Children.Add(filterShippingText);

        // The loop counter is the filter number from 1 to 3, and column filter - 1 places it. For
        // example, filter = 2 goes in column 1 and binds Filter2Description, IsFilter2 and
        // ChangeToFilter2Command.
        for (int filter = 1; filter <= 3; filter++)
        {
            var filterButton = new Button { Margin = new Thickness(5) };
            Grid.SetColumn(filterButton, filter - 1);
            filterButton.Bind(IsVisibleProperty, new Binding("!IsFilterShipping"));
            filterButton.Bind(ContentControl.ContentProperty, new Binding($"Filter{filter}Description"));
            // The two class bindings are opposites, so the selected filter shows the Dark class
            // and the others show Outline.
            filterButton.BindClass("Outline", new Binding($"!IsFilter{filter}"), null);
            filterButton.BindClass("Dark", new Binding($"IsFilter{filter}"), null);
            filterButton.Bind(Button.CommandProperty, new Binding($"ChangeToFilter{filter}Command"));
            filterGrid.Children.Add(filterButton);
        }

        // Status line
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetRow(statusGrid, 8);
        Grid.SetColumnSpan(statusGrid, 6);
        main.Children.Add(statusGrid);

        var temperaturePanel = new StackPanel { Orientation = Orientation.Horizontal };
        temperaturePanel.Children.Add(CreateBoundText("Identifier", new Thickness(10, 0, 0, 0)));
        temperaturePanel.Children.Add(CreateBoundText("Thermistor0", new Thickness(10, 0, 0, 0)));
        // A default Thickness gives zero margin, so the unit text sits directly after the value
        // before it.
        temperaturePanel.Children.Add(CreateResourceText("degreesc", default));
        temperaturePanel.Children.Add(CreateBoundText("Thermistor1", new Thickness(10, 0, 0, 0)));
        temperaturePanel.Children.Add(CreateResourceText("degreesc", default));
        temperaturePanel.Children.Add(CreateResourceText("Dro_FanSpeed", new Thickness(10, 0, 0, 0)));
        temperaturePanel.Children.Add(CreateBoundText("FanSpeed", default));
        statusGrid.Children.Add(temperaturePanel);

        var versionPanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(versionPanel, 1);
        var noBobText = CreateResourceText("Dro_No_BOB", new Thickness(20, 0, 20, 0));
        noBobText.HorizontalAlignment = HorizontalAlignment.Center;
        noBobText.Bind(IsVisibleProperty, new Binding("HasNoBob"));
        versionPanel.Children.Add(noBobText);
        var versionText = CreateBoundText("VersionText", new Thickness(20, 0, 20, 0));
        versionText.HorizontalAlignment = HorizontalAlignment.Center;
        versionPanel.Children.Add(versionText);
        statusGrid.Children.Add(versionPanel);

        var typeText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(20, 0, 20, 0)
        };
        Grid.SetColumn(typeText, 2);
        // The raw Type value is not shown; the converter turns it into the text displayed.
        typeText.Bind(TextBlock.TextProperty, new Binding("Type") { Converter = typeDynamicResourceStringConverter });
        statusGrid.Children.Add(typeText);

        // Settings popups
        main.Children.Add(CreateSettingsPopup(btnStepEdit, new StepSize()));
        main.Children.Add(CreateSettingsPopup(btnHomeEdit, new HomeSettings()));
        main.Children.Add(CreateSettingsPopup(btnAngleSettings, new AngleSettings()));

        // Overlays
        var lostConnectionGrid = new Grid
        {
            Background = new SolidColorBrush(Colors.Black) { Opacity = 0.8 }
        };
        Grid.SetColumnSpan(lostConnectionGrid, 6);
        lostConnectionGrid.Bind(IsVisibleProperty, new Binding("LostConnection"));
        var reconnectingText = CreateOverlayText("Reconnecting");
        reconnectingText.Foreground = Brushes.White;
        lostConnectionGrid.Children.Add(reconnectingText);
        root.Children.Add(lostConnectionGrid);

        var noAxesGrid = new Grid();
        Grid.SetColumnSpan(noAxesGrid, 6);
        noAxesGrid.Bind(IsVisibleProperty, new Binding("NoAxes"));
        noAxesGrid.Children.Add(CreateOverlayText("NoAxesPluggedIn"));
        root.Children.Add(noAxesGrid);

        // The scope is attached and completed only after all five named toggles have been
        // registered through RegisterName.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddStyles()
    {
        // The toolbar border and the toolbar panel share the WhiteSmoke background, so the strip
        // looks uniform even where the Viewbox leaves space.
        Styles.Add(new Style(x => x.OfType<Border>().Class("Toolbar"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.WhiteSmoke)
            }
        });

        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("Toolbar"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(Panel.BackgroundProperty, Brushes.WhiteSmoke)
            }
        });

        // Tool buttons are fixed at 50×50 with no margin, so the toolbar width grows with the
        // button count and the Viewbox scales it. The Button variant also sets a black Foreground,
        // which the step-icon paths read for their fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ToolButton"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 50d),
                new Setter(Layoutable.WidthProperty, 50d),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Black)
            }
        });

        // Only the ToggleButton variant leaves Foreground unset; apart from that, its setters
        // match the Button style.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("ToolButton"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 50d),
                new Setter(Layoutable.WidthProperty, 50d),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0))
            }
        });

        // This style targets MaterialIcon instances that carry the ButtonIcon class from
        // CreateIcon.
        Styles.Add(new Style(x => x.OfType<MaterialIcon>().Class("ButtonIcon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
            }
        });

        // This is the unchecked look: the compass icon inside the follow toggle is gray.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("FollowToggleButton").Descendant().OfType<MaterialIcon>().Class("ToggleButtonIcon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Gray)
            }
        });

        // The ":checked" pseudo-class makes this rule apply only while the toggle is checked,
        // recoloring the icon with the ObvaviaPurple resource.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("FollowToggleButton").Class(":checked").Descendant().OfType<MaterialIcon>().Class("ToggleButtonIcon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ObvaviaPurple"))
            }
        });
    }

    /// <summary>
    /// T may be Button or a subclass such as ToggleButton; new() lets the method create it. The
    /// Command binds by path to the view model, and the button gets the ToolButton and Flat
    /// classes. The icon is wrapped in a Viewbox so that any icon size scales into the 50×50
    /// button.
    /// </summary>
    private static T CreateToolButton<T>(string command, string? tip, Control icon, Stretch stretch = Stretch.Uniform)
        where T : Button, new()
    {
        var button = new T();
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Classes.Add("ToolButton");
        button.Classes.Add("Flat");
        // A tooltip is bound only when a resource key is given.
        if (tip != null)
        {
            button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(tip));
        }
        button.Content = new Viewbox { Stretch = stretch, Child = icon };
        return button;
    }

    /// <summary>
    /// A null iconClass returns an unclassed icon that no style in AddStyles targets.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind, string? iconClass)
    {
        var icon = new MaterialIcon { Kind = kind };
        if (iconClass != null)
        {
            icon.Classes.Add(iconClass);
        }
        return icon;
    }

    /// <summary>
    /// The two paths share one inner canvas and draw in order, so the arrow paints over the stairs.
    /// The outer canvas fixes a 24×24 box that the path coordinates are drawn in, which lets the
    /// Viewbox scale the icon as a whole.
    /// </summary>
    private static Control CreateStepIcon(string stairsFigures, string arrowFigures)
    {
        var inner = new Canvas();
        inner.Children.Add(CreateStepPath(stairsFigures));
        inner.Children.Add(CreateStepPath(arrowFigures));

        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(inner);
        return canvas;
    }

    /// <summary>
    /// PathFigures.Parse reads standard path markup, in which upper-case commands are absolute and
    /// lower-case ones are relative.
    /// </summary>
    private static Path CreateStepPath(string figures)
    {
        var path = new Path
        {
            Data = new PathGeometry
            {
                Figures = PathFigures.Parse(figures),
                FillRule = FillRule.NonZero
            }
        };
        // The fill is bound to the Foreground of the nearest Button ancestor, so the icon takes
        // whatever foreground the button's styles give it. This is black under the ToolButton
        // style for Button.
        path.Bind(Shape.FillProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });
        return path;
    }

    /// <summary>
    /// The text is bound to a view-model property path, so it updates with that property.
    /// </summary>
    private static TextBlock CreateBoundText(string path, Thickness margin)
    {
        var text = new TextBlock { Margin = margin };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// The text comes from a resource key through a dynamic reference, so it updates if the
    /// resource value changes.
    /// </summary>
    private static TextBlock CreateResourceText(string resourceKey, Thickness margin)
    {
        var text = new TextBlock { Margin = margin };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(resourceKey));
        return text;
    }

    /// <summary>
    /// The overlay text is large and centered in both directions within its overlay grid; its text
    /// comes from a resource key.
    /// </summary>
    private static TextBlock CreateOverlayText(string resourceKey)
    {
        var text = new TextBlock
        {
            FontSize = 50,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(resourceKey));
        return text;
    }

    /// <summary>
    /// Light dismiss closes the popup when the user clicks outside it. The TwoWay binding to the
    /// toggle's IsChecked then unchecks the toggle, and the toggle's own TwoWay binding carries
    /// that back to the view-model flag. Checking the toggle opens the popup through the same
    /// chain.
    /// </summary>
    private static Popup CreateSettingsPopup(ToggleButton target, Control content)
    {
        var popup = new Popup
        {
            IsLightDismissEnabled = true,
            PlacementTarget = target,
            Child = new Border
            {
                CornerRadius = new CornerRadius(2),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("5 5 10 2 LightGray"),
                Child = content
            }
        };
        // The binding source is the toggle itself, not the DataContext.
        popup.Bind(Popup.IsOpenProperty, new Binding("IsChecked") { Source = target, Mode = BindingMode.TwoWay });
        return popup;
    }

    /// <summary>
    /// The control gets the name as its Name and is also registered under it in the given scope.
    /// </summary>
    private static void RegisterName(Control control, string name, NameScope nameScope)
    {
        control.Name = name;
        nameScope.Register(name, control);
    }
}
