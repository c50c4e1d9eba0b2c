// Stand-in for the Material.Avalonia package (Material.Dialog): only the members LinLab 3 calls.
namespace Material.Dialog;

public static class DialogHelper
{
    public static AlertDialog CreateAlertDialog(AlertDialogBuilderParams parameters) => new(parameters);

    public static TextFieldDialog CreateTextFieldDialog(TextFieldDialogBuilderParams parameters) => new(parameters);

    /// <summary>Raised when a dialog window has opened; its buttons carry their Result in Tag.</summary>
    public static event EventHandler<Avalonia.Controls.Window>? DialogOpened;

    internal static void RaiseDialogOpened(Avalonia.Controls.Window window) => DialogOpened?.Invoke(null, window);
}
