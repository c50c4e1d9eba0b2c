// Stand-in for the Material.Avalonia package (Material.Dialog): only the members LinLab 3 calls.
namespace Material.Dialog;

public static class DialogHelper
{
    public static AlertDialog CreateAlertDialog(AlertDialogBuilderParams parameters) => new(parameters);

    public static TextFieldDialog CreateTextFieldDialog(TextFieldDialogBuilderParams parameters) => new(parameters);
}
