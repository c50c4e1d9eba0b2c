/*
 * Maps a view model to its view by name for Avalonia data templates. Match accepts ViewModelBase
 * instances, and Build creates the matching control or returns a text block when none is found.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3;

public class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null)
            return new TextBlock { Text = "Not Found: " };

        // For example, Obvavia.LinLab3.ViewModels.FollowViewModel becomes
        // Obvavia.LinLab3.Views.FollowView; every occurrence of ViewModel is replaced.
        string name = data.GetType().FullName!.Replace("ViewModel", "View");
        Type? type = Type.GetType(name);

        if (type != null)
        {
            Control control = (Control)Activator.CreateInstance(type)!;
            control.DataContext = data;
            return control;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
