/*
 * Carries the changed preference key; building one for AlwaysOnTop also copies the new value onto
 * the main window, the settings window and, if it exists, the follow window.
 */
using System;
using Avalonia.Media;

namespace Obvavia.LinLab3;

public class PreferenceChangedEventArgs: EventArgs
{
    public string Key { get; }

    public PreferenceChangedEventArgs(string key)
    {
        Key = key;
        if (key == "AlwaysOnTop")
        {
            GlobalWindows.MainWindow.Topmost = GlobalPreferences.Get<bool>(key);
            GlobalWindows.SettingsWindow.Topmost = GlobalPreferences.Get<bool>(key);
            if (GlobalWindows.FollowWindow != null)
                GlobalWindows.FollowWindow.Topmost = GlobalPreferences.Get<bool>(key);
          
        }
    }
}
