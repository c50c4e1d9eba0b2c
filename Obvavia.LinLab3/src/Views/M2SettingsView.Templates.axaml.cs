/*
 * Supplies three static data templates that display an item's String property, for use from the
 * view's markup or code. Each template ignores its arguments and calls one shared factory, so all
 * three render identically.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views
{
    public partial class M2SettingsView : UserControl
    {
        /// <summary>
        /// The factory runs once per templated item, so each item gets its own TextBlock.
        /// </summary>
        public static readonly FuncDataTemplate<object> StringTemplate1 =
            new FuncDataTemplate<object>((_, _) => CreateStringTextBlock());

        public static readonly FuncDataTemplate<object> StringTemplate2 =
            new FuncDataTemplate<object>((_, _) => CreateStringTextBlock());

        public static readonly FuncDataTemplate<object> StringTemplate3 =
            new FuncDataTemplate<object>((_, _) => CreateStringTextBlock());

        private static Control CreateStringTextBlock()
        {
            var textBlock = new TextBlock();
            // The binding path resolves against the TextBlock's DataContext, not the template
            // argument, so it only shows text once the host sets the item as context.
            textBlock.Bind(TextBlock.TextProperty, new Binding("String"));
            return textBlock;
        }
    }
}
