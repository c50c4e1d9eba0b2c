/*
 * Event data for GlobalPreferences.PreferenceChanged, carrying only the key whose value was just
 * set.
 */
using System;

namespace Obvavia.LinLab3;

public class PreferenceChangedEventArgs : EventArgs
{
    #region Properties

    public string Key { get; }

    #endregion

    #region Constructors

    public PreferenceChangedEventArgs(string key) { Key = key; }

    #endregion
}
