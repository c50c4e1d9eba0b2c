/*
 * Builds a card of controls for one axis's settings, binding each value by path to the card's data
 * context. BuildAxisCard lays out a seven-row, three-column grid with a header, a reverse-units
 * checkbox and five setting rows. It adds those rows through AddSetting, which places a label, a
 * text box and an optional unit text in columns 0 to 2. BindResource ties a control's text or
 * content to a resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Material.Styles.Controls;

namespace Obvavia.LinLab3.Views
{
    public partial class DeviceSettingsView : UserControl
    {
        private static Control BuildAxisCard()
        {
            var card = new Card
            {
                Width = 240,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10)
            };
            // The whole card is shown or hidden by the bound Visible value.
            card.Bind(Visual.IsVisibleProperty, new Binding("Visible"));

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            card.Content = grid;

            var header = new TextBlock();
            header.Classes.Add("Headline6");
            // The format appends a suffix, so an Axis value of "X" displays "X Axis".
            header.Bind(TextBlock.TextProperty, new Binding("Axis") { StringFormat = "{0} Axis" });
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            // The header spans the label and input columns, leaving the unit column of row 0
            // empty.
            Grid.SetColumnSpan(header, 2);
            grid.Children.Add(header);

            var reverseUnits = new CheckBox { Margin = new Thickness(5) };
            BindResource(reverseUnits, ContentControl.ContentProperty, "M8_SettingsReverseUnits");
            reverseUnits.Bind(ToggleButton.IsCheckedProperty, new Binding("ReverseUnits"));
            Grid.SetRow(reverseUnits, 1);
            Grid.SetColumn(reverseUnits, 0);
            grid.Children.Add(reverseUnits);

            // Rows 2 to 6 follow the header and checkbox rows and must stay within the seven
            // defined rows.
            AddSetting(grid, 2, "M8_SettingRunCurrent", "RunCurrent", "MilliAmp");
            AddSetting(grid, 3, "M8_SettingStandbyCurrent", "StandbyCurrent", "MilliAmp");
            AddSetting(grid, 4, "M8_SettingReduceCurrentTime", "ReduceCurrentTime", "MilliSeconds");
            AddSetting(grid, 5, "M8_SettingReduceCurrentSlope", "ReduceCurrentSlope", "MilliampPerSecond");
            // With a null unit key, this row gets only a label and a text box.
            AddSetting(grid, 6, "M8_SettingUStep", "UStep", null);

            return card;
        }

        private static void AddSetting(Grid grid, int row, string labelKey, string path, string? unitKey)
        {
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            BindResource(label, TextBlock.TextProperty, labelKey);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var input = new TextBox { Margin = new Thickness(5) };
            input.Classes.Add("dense");
            input.Bind(TextBox.TextProperty, new Binding(path));
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);

            // Without a unit key, column 2 of this row stays empty.
            if (unitKey != null)
            {
                var unit = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                BindResource(unit, TextBlock.TextProperty, unitKey);
                Grid.SetRow(unit, row);
                Grid.SetColumn(unit, 2);
                grid.Children.Add(unit);
            }
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // The resource observable pushes the value found for the key and pushes again whenever
            // that resource changes, so the text follows it.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
