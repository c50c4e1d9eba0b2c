/*
 * Three static factories each build a fresh Avalonia TextBlock whose Text is bound to a "String"
 * property of its data context.
 */
using Avalonia.Controls;
using Avalonia.Data;

#nullable disable
namespace Obvavia.LinLab3.Views {
    public partial class M2SettingsView : UserControl {
        private static Control BuildFirstStringItem()
        {
            var textBlock = new TextBlock();
            // The path "String" is resolved against the DataContext the TextBlock inherits once
            // placed, not when it is built.
            textBlock.Bind(TextBlock.TextProperty, new Binding("String"));
            return textBlock;
        }

        private static Control BuildSecondStringItem()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("String"));
            return textBlock;
        }

        private static Control BuildThirdStringItem()
        {
            var textBlock = new TextBlock();
            // Each call returns a new TextBlock, so items never share a control.
            textBlock.Bind(TextBlock.TextProperty, new Binding("String"));
            return textBlock;
        }
    }
}
