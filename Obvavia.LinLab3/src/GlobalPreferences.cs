/*
 * Keeps one lazily created preferences store for the whole app, seeds defaults for keys not yet
 * stored, and lets callers read and write typed values. Get, Set and Clear each call Start first
 * if the store is missing, so calling Start early is optional. Set raises PreferenceChanged after
 * writing. Building its event args also updates the windows' topmost state when the key is
 * AlwaysOnTop.
 */
using System;

namespace Obvavia.LinLab3;

public static class GlobalPreferences
{
    public static EventHandler<PreferenceChangedEventArgs>? PreferenceChanged;

    private static Avalonia.Preferences.Preferences? _Preferences;

    public static void Start()
    {
        if (_Preferences == null)
        {
            _Preferences = new Avalonia.Preferences.Preferences(null);

            if (!_Preferences.ContainsKey("HideEmptyTabs"))
                _Preferences.Set<bool>("HideEmptyTabs", true);
            if (!_Preferences.ContainsKey("ShowMotionZeroAllButton"))
                _Preferences.Set<bool>("ShowMotionZeroAllButton", true);
            if (!_Preferences.ContainsKey("AlwaysOnTop"))
                _Preferences.Set<bool>("AlwaysOnTop", false);
            if (!_Preferences.ContainsKey("SelectedDevice"))
                _Preferences.Set<string>("SelectedDevice", "Hello");
        }
    }

    public static T Get<T>(string key)
    {
        if (_Preferences == null) Start();

        // For value types default(T) is never null, so a missing bool key returns false instead of
        // throwing; only reference types can reach the exception.
        T? val = _Preferences!.Get<T>(key, default(T));
        if (val == null) throw new Exception($"Preference {key} not found");

        return val;
    }

    public static void Set<T>(string key, T? value)
    {
        if (_Preferences == null) Start();

        _Preferences?.Set<T>(key, value);
        PreferenceChanged?.Invoke(null, new PreferenceChangedEventArgs(key));
    }

    public static void Clear()
    {
        if (_Preferences == null) Start();

        _Preferences?.Clear();
    }
}
