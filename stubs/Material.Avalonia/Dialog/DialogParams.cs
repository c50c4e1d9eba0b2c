// Stand-in for the Material.Avalonia package (Material.Dialog): only the members LinLab 3 calls.
using Avalonia.Controls;

namespace Material.Dialog;

/// <summary>One button along the bottom of a dialog; clicking it closes the dialog with Result.</summary>
public class DialogButton
{
    public object? Content { get; set; }
    public string? Result { get; set; }
}

/// <summary>What the dialog closed with; GetResult is the clicked button's Result.</summary>
public class DialogResult
{
    public DialogResult(string? result)
    {
        GetResult = result;
    }

    public string? GetResult { get; }
}

public class AlertDialogBuilderParams
{
    public string? ContentHeader { get; set; }
    public string? SupportingText { get; set; }
    public WindowStartupLocation StartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
    /// <summary>Returned when the dialog is closed other than by a button (for example Escape).</summary>
    public DialogResult NegativeResult { get; set; } = new DialogResult("cancel");
    public bool Borderless { get; set; }
    public double? Width { get; set; }
    public DialogButton[]? DialogButtons { get; set; }
}

public class TextFieldDialogBuilderParams : AlertDialogBuilderParams
{
    public TextFieldBuilderParams[]? TextFields { get; set; }
}

public class TextFieldBuilderParams
{
    /// <summary>Space-separated style classes for the TextBox.</summary>
    public string? Classes { get; set; }
    public string? Label { get; set; }
    /// <summary>Maximum number of characters; 0 means no limit.</summary>
    public int MaxCountChars { get; set; }
    /// <summary>Returns (valid, message); the message is shown under the field when not valid.</summary>
    public Func<string, Tuple<bool, string>>? Validater { get; set; }
}

public class TextFieldResult
{
    public string Text { get; init; } = "";
}

public class TextFieldDialogResult : DialogResult
{
    private readonly TextFieldResult[] _Fields;

    public TextFieldDialogResult(string? result, TextFieldResult[] fields) : base(result)
    {
        _Fields = fields;
    }

    public TextFieldResult[] GetFieldsResult() => _Fields;
}
