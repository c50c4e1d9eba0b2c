// Stand-in for the Material.Avalonia package (Material.Dialog.Icons): the program only names this
// namespace in using lines and calls none of its members, so it holds one empty placeholder type
// (a namespace needs a type to exist).
namespace Material.Dialog.Icons;

public static class DialogIconsPlaceholder
{
}
