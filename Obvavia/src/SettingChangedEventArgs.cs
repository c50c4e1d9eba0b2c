/*
 * Event arguments that name the changed setting as a string fixed at construction.
 */
using System;

namespace Obvavia {
    public class SettingChangedEventArgs : EventArgs {
        public string Setting { get; }

        public SettingChangedEventArgs(string setting) {
            Setting = setting;
        }
    }
}
