// Stand-in for the Material.Avalonia package (Material.Dialog): only the members LinLab 3 calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Material.Dialog;

/// <summary>A modal message with one button per DialogButton.</summary>
public class AlertDialog
{
    private readonly AlertDialogBuilderParams _Params;

    internal AlertDialog(AlertDialogBuilderParams parameters)
    {
        _Params = parameters;
    }

    public async Task<DialogResult> ShowDialog(Window owner)
    {
        string? result = await DialogWindow.Show(_Params, Array.Empty<TextBox>(), owner);
        return result == null ? _Params.NegativeResult : new DialogResult(result);
    }
}

/// <summary>
/// A modal message with text fields. The last button (the confirming one, unless its Result is the
/// NegativeResult) closes it only when every field's Validater accepts the text.
/// </summary>
public class TextFieldDialog
{
    private readonly TextFieldDialogBuilderParams _Params;

    internal TextFieldDialog(TextFieldDialogBuilderParams parameters)
    {
        _Params = parameters;
    }

    public async Task<TextFieldDialogResult> ShowDialog(Window owner)
    {
        TextBox[] boxes = (_Params.TextFields ?? Array.Empty<TextFieldBuilderParams>()).Select(MakeTextBox).ToArray();
        string? result = await DialogWindow.Show(_Params, boxes, owner);
        TextFieldResult[] fields = boxes.Select(b => new TextFieldResult { Text = b.Text ?? "" }).ToArray();
        return new TextFieldDialogResult(result ?? _Params.NegativeResult.GetResult, fields);
    }

    private static TextBox MakeTextBox(TextFieldBuilderParams field)
    {
        var box = new TextBox
        {
            PlaceholderText = field.Label,
            UseFloatingPlaceholder = true,
            Tag = field,
            Margin = new Thickness(0, 8, 0, 0)
        };
        if (field.MaxCountChars > 0)
            box.MaxLength = field.MaxCountChars;
        if (!string.IsNullOrWhiteSpace(field.Classes))
            box.Classes.AddRange(field.Classes.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return box;
    }
}

/// <summary>Builds and shows the window both dialogs use. Returns the clicked button's Result, or null.</summary>
internal static class DialogWindow
{
    public static async Task<string?> Show(AlertDialogBuilderParams p, TextBox[] boxes, Window? owner)
    {
        string? result = null;
        var window = new Window
        {
            Title = p.ContentHeader ?? "",
            WindowStartupLocation = p.StartupLocation,
            CanResize = false,
            ShowInTaskbar = false,
            MaxWidth = 600
        };
        if (p.Width is double width)
        {
            window.Width = width;
            window.SizeToContent = SizeToContent.Height;
        }
        else
        {
            window.SizeToContent = SizeToContent.WidthAndHeight;
        }
        if (p.Borderless)
            window.WindowDecorations = WindowDecorations.None;

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 12), Spacing = 8, MinWidth = 280 };
        if (!string.IsNullOrEmpty(p.ContentHeader))
            body.Children.Add(new TextBlock { Text = p.ContentHeader, FontSize = 20, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(p.SupportingText))
            body.Children.Add(new TextBlock { Text = p.SupportingText, TextWrapping = TextWrapping.Wrap });

        // Each field gets an error line under it, filled while the text is not valid.
        var errors = new List<(TextBox Box, TextBlock Error)>();
        foreach (TextBox box in boxes)
        {
            var error = new TextBlock { Foreground = Brushes.Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
            box.TextChanged += (_, _) => Validate(box, error);
            body.Children.Add(box);
            body.Children.Add(error);
            errors.Add((box, error));
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        DialogButton[] dialogButtons = p.DialogButtons ?? Array.Empty<DialogButton>();
        foreach (DialogButton b in dialogButtons)
        {
            var button = new Button { Content = b.Content, Tag = b.Result, MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) =>
            {
                // The last (rightmost) button is the confirming one, e.g. [Cancel, Next]: only it waits
                // for valid fields, unless its Result is the NegativeResult. The others always close.
                bool confirming = b == dialogButtons[^1] && b.Result != p.NegativeResult?.GetResult;
                if (confirming)
                {
                    // Every field is checked (so every message shows) before deciding.
                    bool allValid = errors.Select(e => Validate(e.Box, e.Error)).ToList().All(v => v);
                    if (!allValid)
                        return;
                }
                result = b.Result;
                window.Close();
            };
            buttons.Children.Add(button);
        }
        body.Children.Add(buttons);

        window.Content = p.Borderless
            ? new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = body }
            : body;

        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                window.Close();
        };
        window.Opened += (_, _) => boxes.FirstOrDefault()?.Focus();

        if (owner != null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return result;
    }

    private static bool Validate(TextBox box, TextBlock error)
    {
        var field = (TextFieldBuilderParams?)box.Tag;
        Tuple<bool, string>? check = field?.Validater?.Invoke(box.Text ?? "");
        bool valid = check == null || check.Item1;
        error.Text = valid ? "" : check!.Item2;
        error.IsVisible = !valid && !string.IsNullOrEmpty(error.Text);
        return valid;
    }
}
