// Stand-in for the Material.Avalonia package (Material.Styles.Controls): only the members LinLab 3 calls.
using Avalonia.Controls;

namespace Material.Styles.Controls;

/// <summary>
/// A content control; MaterialTheme gives it its template: a background, a thin border, rounded
/// corners and padding around the content.
/// </summary>
public class Card : ContentControl
{
}
