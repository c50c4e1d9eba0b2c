/*
 * Holds one process-wide preference store behind static methods. Start creates it on first use and
 * seeds two boolean defaults only when their keys are absent. Get, Set and Clear each call Start
 * first if the store is null, so callers need not call it in any set order. Set also raises
 * PreferenceChanged with the key after writing.
 */
using System;
using Avalonia.Preferences;

// ReSharper disable StaticMemberInGenericType

namespace Obvavia.LinLab3;

public static class GlobalPreferences
{
    #region Fields

    private static Preferences _Preferences;

    public static EventHandler<PreferenceChangedEventArgs> PreferenceChanged;

    #endregion

    #region Methods

    public static void Start()
    {
        if (_Preferences is null)
        {
            _Preferences = new Preferences();

            if (!_Preferences.ContainsKey("HideEmptyTabs")) { _Preferences.Set("HideEmptyTabs", true); }
            if (!_Preferences.ContainsKey("ShowMotionZeroAllButton")) { _Preferences.Set("ShowMotionZeroAllButton", true); }
        }
    }

    public static T Get<T>(string key)
    {
        if (_Preferences is null) { Start(); }

        T value = _Preferences.Get<T>(key);

        // The check works only for reference or nullable T; a plain value-type result is never
        // null, so it never throws here.
        if (value is null) { throw new Exception($"Preference {key} not found"); }

        return value;
    }

    public static void Set<T>(string key, T value)
    {
        if (_Preferences is null) { Start(); }

        _Preferences?.Set(key, value);

        PreferenceChanged?.Invoke(null, new PreferenceChangedEventArgs(key));
    }

    public static void Clear()
    {
        if (_Preferences is null) { Start(); }

        _Preferences?.Clear();
    }

    #endregion
}
