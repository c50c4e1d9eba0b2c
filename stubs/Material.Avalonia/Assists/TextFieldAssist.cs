// Stand-in for the Material.Avalonia package (Material.Styles.Assists): only the members LinLab 3 calls.
using Avalonia;
using Avalonia.Controls;

namespace Material.Styles.Assists;

/// <summary>TextFieldAssist.Label: shown as the TextBox's (floating) placeholder text.</summary>
public static class TextFieldAssist
{
    public static readonly AttachedProperty<string?> LabelProperty =
        AvaloniaProperty.RegisterAttached<TextBox, string?>("Label", typeof(TextFieldAssist));

    static TextFieldAssist()
    {
        LabelProperty.Changed.AddClassHandler<TextBox>((box, e) => box.PlaceholderText = e.NewValue as string);
    }

    public static string? GetLabel(TextBox element) => element.GetValue(LabelProperty);

    public static void SetLabel(TextBox element, string? value) => element.SetValue(LabelProperty, value);
}
