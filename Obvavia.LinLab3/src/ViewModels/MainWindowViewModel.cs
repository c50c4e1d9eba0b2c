/*
 * Builds the main window's tab list from the global Motion8, Motion2 and Heater2 device
 * collections, with one tab per device, and keeps a filtered view of it for the UI. Each tab is
 * kept in a plain list and also pushed into a DynamicData source cache keyed by tab Id. The
 * cache's filter drops tabs whose Show is false while HideEmptyTabs is on. Device setting and
 * property events and preference changes all lead to RefreshTabs, which recomputes each tab's
 * header and visibility and pushes it into the cache again. Selection is an index into the
 * filtered list, mirrored onto each tab's view model, and window commands minimise, maximise or
 * close the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reflection;
using Avalonia.Controls;
using DynamicData;
using ReactiveUI;
using Obvavia.Heater2;
using Serilog;

namespace Obvavia.LinLab3.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Every device tab, kept whether or not it is shown; refresh loops walk this list and push
        /// each tab into the cache again.
        /// </summary>
        private List<TabViewModel<SelectableViewModelBase>> _UnfiltededTabs;
        private ObservableCollection<TabViewModel<SelectableViewModelBase>> _TabsViewModels;
        /// <summary>
        /// Starts as a wrapper over _TabsViewModels, then is replaced by the collection that Bind
        /// produces from the filtered cache.
        /// </summary>
        private ReadOnlyObservableCollection<TabViewModel<SelectableViewModelBase>> _FilteredTabsViewModels;
        /// <summary>
        /// Keyed by tab Id, so calling AddOrUpdate again with the same tab replaces it and runs the
        /// filter on it again.
        /// </summary>
        private SourceCache<TabViewModel<SelectableViewModelBase>, Guid> _SourceCache;
        private bool _CustomWindowBar;
        private int _TabSelectedIndex;
        private bool _HideEmptyTabs;

        public MainWindowViewModel()
        {
            GlobalPreferences.PreferenceChanged += GlobalPreferences_PreferenceChanged;
            _HideEmptyTabs = GlobalPreferences.Get<bool>("HideEmptyTabs");
            // Set out of range so that the later SetTabSelectedIndex(0) counts as a change and
            // marks the first tab selected.
            _TabSelectedIndex = int.MaxValue;

            WindowMinimizeCommand = ReactiveCommand.Create<Window>(WindowMinimize);
            WindowMaximizeCommand = ReactiveCommand.Create<Window>(WindowMaximize);
            WindowCloseCommand = ReactiveCommand.Create<Window>(WindowClose);

            _UnfiltededTabs = new List<TabViewModel<SelectableViewModelBase>>();
            _TabsViewModels = new ObservableCollection<TabViewModel<SelectableViewModelBase>>();
            _FilteredTabsViewModels = new ReadOnlyObservableCollection<TabViewModel<SelectableViewModelBase>>(_TabsViewModels);
            _SourceCache = new SourceCache<TabViewModel<SelectableViewModelBase>, Guid>(x => x.Id);
            // Reads _HideEmptyTabs at call time, so a changed flag takes effect only when tabs are
            // pushed into the cache again.
            Func<TabViewModel<SelectableViewModelBase>, bool> filter = tab =>
            {
                return !_HideEmptyTabs || tab.Show;
            };

            // The filtered collection only changes while this subscription runs.
            _SourceCache.Connect().Filter(x => filter(x)).Bind(out _FilteredTabsViewModels).Subscribe();

            CustomWindowBar = true;
            if (GlobalDevices.Motion8Devices != null)
            {
                foreach (var device in GlobalDevices.Motion8Devices)
                {
                    device.SettingChanged += Device_SettingChanged;
                    device.PropertyChanged += Device_PropertyChanged;
                    TabViewModel<SelectableViewModelBase> tabViewModel = new TabViewModel<SelectableViewModelBase>((() =>
                    {
                        // A Motion8 tab counts as shown only when its device has axes.
                        return !device.HasNoAxes;
                    }), (() =>
                    {
                        return device.Description;
                    }), new DroViewModel(device));
                    _UnfiltededTabs.Add(tabViewModel);
                }
            }
            if (GlobalDevices.Motion2Devices != null)
            {
                foreach (var device in GlobalDevices.Motion2Devices)
                {
                    device.SettingChanged += M2Device_SettingChanged;
                    device.PropertyChanged += M2Device_PropertyChanged;

                    TabViewModel<SelectableViewModelBase> tabViewModel = new TabViewModel<SelectableViewModelBase>(
                        (() =>
                        {
                            // A condenser device is shown only in condenser-only mode, and no
                            // Motion2 device without axes is shown.
                            return (device.DeviceType != DeviceType.Condenser || GlobalDevices.OnlyCondenser) && !device.HasNoAxes;
                        }),
                        (() => {
                            // Falls back to an empty header when the device has no description.
                            string description = "";
                            if (device.Description != null)
                                description = device.Description;
                            return description;
                        }),
                        new M2DroViewModel(device)
                    );
                    _UnfiltededTabs.Add(tabViewModel);
                }
            }
            if (GlobalDevices.Heater2Devices != null)
            {
                foreach (var device in GlobalDevices.Heater2Devices)
                {
                    device.SettingChanged += H2Device_SettingChanged;

                    TabViewModel<SelectableViewModelBase> tabViewModel = new TabViewModel<SelectableViewModelBase>((() =>
                    {
                        // Heater2 tabs are always shown, so the hide-empty filter never removes
                        // them.
                        return true;
                    }), (() =>
                    {
                        return device.Description;
                    }), new H2DroViewModel(device));
                    _UnfiltededTabs.Add(tabViewModel);
                }
            }

            // Tabs enter the cache ordered by DefaultPriority, with FallbackOrderString breaking
            // ties.
            foreach (TabViewModel<SelectableViewModelBase> tab in _UnfiltededTabs.OrderBy(s => s.ViewModel.DefaultPriority).ThenBy(s => s.ViewModel.FallbackOrderString))
            {
                _SourceCache.AddOrUpdate(tab);
            }

            // Selects nothing when no tab passed the filter, because index 0 is then not below the
            // filtered count.
            SetTabSelectedIndex(0);
            RefreshTabs();
        }

        #region Public Properties

        public int TabSelectedIndex
        {
            get => _TabSelectedIndex;
            set => SetTabSelectedIndex(value);
        }
        public ObservableCollection<TabViewModel<SelectableViewModelBase>> TabViewModels
        {
            get => _TabsViewModels;
            set => this.RaiseAndSetIfChanged(ref _TabsViewModels, value);
        }

        public ReadOnlyObservableCollection<TabViewModel<SelectableViewModelBase>> FilteredTabViewModels => _FilteredTabsViewModels;

        public bool CustomWindowBar
        {
            get => _CustomWindowBar;
            set => this.RaiseAndSetIfChanged(ref _CustomWindowBar, value);
        }

        public bool HasFoundDevices => GlobalDevices.HasFoundDevices;

        public bool HasUnexpectedMotion8Version => GlobalDevices.HasUnexpectedMotion8Version;

        /// <summary>
        /// Places the running assembly's version into the localised "MainWindow" format string.
        /// </summary>
        public string Title => string.Format(DynamicResource.GetString("MainWindow"), Assembly.GetExecutingAssembly().GetName().Version);

        public ReactiveCommand<Window, Unit> WindowMinimizeCommand { get; }
        public ReactiveCommand<Window, Unit> WindowMaximizeCommand { get; }
        public ReactiveCommand<Window, Unit> WindowCloseCommand { get; }

        #endregion

        #region Event Handlers

        private void GlobalPreferences_PreferenceChanged(object sender, PreferenceChangedEventArgs e)
        {
            // Reloads the flag from the preferences and refreshes the tabs, so the filter picks up
            // the new value.
            if (e.Key == "HideEmptyTabs") {
                _HideEmptyTabs = GlobalPreferences.Get<bool>("HideEmptyTabs");
                RefreshTabs();
            }    
        }

        public void ToggleHideEmptyTabs()
        {
            SetHideEmptyTabs(!_HideEmptyTabs);
        }

        /// <summary>
        /// Stores the flag as a preference, then updates each tab's Show and pushes it again so the
        /// filter reruns with the new flag.
        /// </summary>
        public void SetHideEmptyTabs(bool value)
        {
            _HideEmptyTabs = value;
            GlobalPreferences.Set("HideEmptyTabs", _HideEmptyTabs);
            foreach (var tab in _UnfiltededTabs)
            {
                tab.RefreshShow();
                _SourceCache.AddOrUpdate(tab);
            }
        }

        #endregion
        #region Private Methods

        private void SetTabSelectedIndex(int index)
        {
            // Ignores indexes that are unchanged, negative, or past the end of the filtered list,
            // so TabSelectedIndex keeps its old value in those cases.
            if (_TabSelectedIndex != index && index < _FilteredTabsViewModels.Count && index >= 0)
            {
                Log.Information("SetTabSelectedIndex: {0}", index);
                if (index != _TabSelectedIndex)
                {
                    // Marks exactly one filtered tab as selected: with three tabs and index 1,
                    // tabs 0 and 2 are cleared and tab 1 is set.
                    for (int i = 0; i < _FilteredTabsViewModels.Count; i++)
                    {
                        var vm = _FilteredTabsViewModels[i].ViewModel;
                        if (vm != null)
                            vm.Selected = i == index;
                    }
                    _TabSelectedIndex = index;
                    this.RaisePropertyChanged(nameof(TabSelectedIndex));
                }
            }
        }

        private void M2Device_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only Description and DeviceType changes matter here, because they feed the header
            // and the condenser visibility rule.
            if(sender is Motion2.Motion2Device)
            {
                switch (e.Setting)
                {
                    case "Description":
                    case "DeviceType":
                        RefreshTabs();
                        break;
                }
            }
        }
        private void M2Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // HasNoAxes feeds the tab's Show rule, so a change to it can hide or reveal the tab.
            if (e.PropertyName != null && e.PropertyName.Equals("HasNoAxes"))
            {
                RefreshTabs();
            }
        }

        private void H2Device_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // Heater2 tabs are always shown, so only their header can change.
            if (sender is Heater2Device && e.Setting == "Description")
            {
                RefreshTabs();
            }
        }

        private void Device_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            if (e.Setting == "Description")
            {
                RefreshTabs();
            }
        }

        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != null && e.PropertyName.Equals("HasNoAxes"))
            {
                RefreshTabs();
            }
        }

        /// <summary>
        /// Updates the header and visibility of every tab and pushes each one into the cache again
        /// so the filter sees the new state.
        /// </summary>
        private void RefreshTabs()
        {
            foreach(var tab in _UnfiltededTabs)
            {
                tab.RefreshHeader();
                tab.RefreshShow();
                _SourceCache.AddOrUpdate(tab);
            }
            // When hiding would leave no tabs at all, hiding is switched off: with three tabs all
            // marked empty, the filtered count is 0, so all three come back.
            if(_UnfiltededTabs.Count > 0 && _FilteredTabsViewModels.Count == 0)
            {
                SetHideEmptyTabs(false);
            }
        }

        public void ClosingHandler(object sender, CancelEventArgs e)
        {
            // Disposes the global device set when the window is closing.
            GlobalDevices.Dispose();
        }

        private void WindowMinimize(Window window)
        {
            window.WindowState = WindowState.Minimized;
        }
        private void WindowMaximize(Window window)
        {
            // Switches between maximised and normal, so the same command both maximises and
            // restores.
            if (window.WindowState == WindowState.Maximized)
                window.WindowState = WindowState.Normal;
            else
                window.WindowState = WindowState.Maximized;
        }
        private void WindowClose(Window window)
        {
            window.Close();
        }



        #endregion
    }
}
