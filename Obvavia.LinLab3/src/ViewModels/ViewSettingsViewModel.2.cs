/*
 * Edits two view preferences. Values are loaded from GlobalPreferences when the object is created,
 * and the properties change only local fields until Apply writes them back.
 */
using Avalonia.Configuration;
using ReactiveUI;
using Serilog;

namespace Obvavia.LinLab3.ViewModels
{
    public class ViewSettingsViewModel : SettingsViewModelBase
    {
        private bool _HideEmptyTabs;
        private bool _ShowMotionZeroAllButton;

        public ViewSettingsViewModel()
        {
            _HideEmptyTabs = GlobalPreferences.Get<bool>("HideEmptyTabs");
            _ShowMotionZeroAllButton = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");
        }

        #region Public Properties

        public bool HideEmptyTabs
        {
            get => _HideEmptyTabs;
            set => this.RaiseAndSetIfChanged(ref _HideEmptyTabs, value);
        }

        public bool ShowMotionZeroAllButton
        {
            get => _ShowMotionZeroAllButton;
            set => this.RaiseAndSetIfChanged(ref _ShowMotionZeroAllButton, value);
        }

        #endregion Public Properties

        #region Public Functions

        /// <summary>
        /// Only this method stores the settings; edits made through the properties are lost without
        /// it.
        /// </summary>
        public override void Apply()
        {
            GlobalPreferences.Set("HideEmptyTabs", _HideEmptyTabs);
            GlobalPreferences.Set("ShowMotionZeroAllButton", _ShowMotionZeroAllButton);
        }

        /// <summary>
        /// Sets the fields directly, so bound views receive no change notification. Nothing is
        /// saved to preferences until Apply is called.
        /// </summary>
        public override void Defaults()
        {
            _HideEmptyTabs = true;
            _ShowMotionZeroAllButton = true;
        }

        #endregion Public Functions
    }
}
