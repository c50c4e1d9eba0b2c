/*
 * Maps a view model to its view by naming convention: every "ViewModel" in the type's full name
 * becomes "View". For example, Obvavia.LinLab3.ViewModels.SettingsViewModel becomes
 * Obvavia.LinLab3.Views.SettingsView. A name with no matching type produces a "Not Found" text
 * block.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3;

// Given a view model, returns the corresponding view if possible.
public class ViewLocator : IDataTemplate
{
    public Control? Build(object data)
    {
        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);

        if (type != null)
        {
            Control? control = (Control)Activator.CreateInstance(type)!;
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
