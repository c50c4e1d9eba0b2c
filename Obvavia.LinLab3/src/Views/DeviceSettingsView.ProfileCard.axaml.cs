/*
 * Builds two controls for the device settings view in code rather than markup: a text block that
 * shows a String property, and a fixed-width card that displays and edits one axis profile's top
 * speed and acceleration. Every displayed value comes from bindings against the data context the
 * control inherits, so the two static builders share no state and need no call order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Styles.Controls;

namespace Obvavia.LinLab3.Views;

public partial class DeviceSettingsView : UserControl
{
    private static Control BuildStringTextBlock()
    {
        var textBlock = new TextBlock();
        // The binding path is resolved against the inherited data context, so the text stays empty
        // until that context has a String property.
        textBlock.Bind(TextBlock.TextProperty, new Binding("String"));
        return textBlock;
    }

    private static Control BuildAxisProfileCard()
    {
        var card = new Card
        {
            Width = 240,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 10, 10, 10)
        };
        // The card collapses whenever AxisAssignmentNotNone is false, so a profile shows only for
        // an axis that has an assignment.
        card.Bind(IsVisibleProperty, new Binding("AxisAssignmentNotNone"));

        var grid = new Grid();
        card.Content = grid;
        // Three auto-height rows hold the header, top speed and acceleration; column 0 fits the
        // labels and the star column gives the boxes the rest of the 240 width.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var header = new TextBlock();
        grid.Children.Add(header);
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        // Spanning both columns keeps the header from being squeezed into the label column.
        Grid.SetColumnSpan(header, 2);
        header.Classes.Add("Headline6");
        // The StringFormat puts the AxisAssignment value before " Profile".
        header.Bind(TextBlock.TextProperty, new Binding("AxisAssignment") { StringFormat = "{0} Profile" });

        var topSpeedLabel = new TextBlock();
        grid.Children.Add(topSpeedLabel);
        Grid.SetRow(topSpeedLabel, 1);
        Grid.SetColumn(topSpeedLabel, 0);
        topSpeedLabel.VerticalAlignment = VerticalAlignment.Center;
        // A dynamic resource makes the label follow later changes to that resource.
        topSpeedLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("M8_SettingTopSpeed"));

        var topSpeedBox = new TextBox();
        grid.Children.Add(topSpeedBox);
        topSpeedBox.Classes.Add("dense");
        // TextBox.Text binds two-way by default in Avalonia, so edits are written back to
        // TopSpeed.
        topSpeedBox.Bind(TextBox.TextProperty, new Binding("TopSpeed"));
        Grid.SetRow(topSpeedBox, 1);
        Grid.SetColumn(topSpeedBox, 1);
        topSpeedBox.Margin = new Thickness(5, 5, 5, 5);

        var accelerationLabel = new TextBlock();
        grid.Children.Add(accelerationLabel);
        Grid.SetRow(accelerationLabel, 2);
        Grid.SetColumn(accelerationLabel, 0);
        accelerationLabel.VerticalAlignment = VerticalAlignment.Center;
        accelerationLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("M8_SettingAcceleration"));

        var accelerationBox = new TextBox();
        grid.Children.Add(accelerationBox);
        accelerationBox.Classes.Add("dense");
        accelerationBox.Bind(TextBox.TextProperty, new Binding("Acceleration"));
        Grid.SetRow(accelerationBox, 2);
        Grid.SetColumn(accelerationBox, 1);
        accelerationBox.Margin = new Thickness(5, 5, 5, 5);

        return card;
    }
}
