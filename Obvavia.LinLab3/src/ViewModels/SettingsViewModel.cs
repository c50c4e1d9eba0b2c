using Avalonia.Controls;
using LiveChartsCore.Defaults;
using ReactiveUI;
using Obvavia.Heater2;
using Obvavia.LinLab3.Util;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.PatchPadEvo;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// Settings dialog model that gathers one tab per Heater2, Motion2, PatchPad Evo and Motion8
    /// device plus one tab per Motion8 rack, and applies or resets them together.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        // private backing fields for the properties listed below
        private ViewSettingsViewModel _ViewSettingsViewModel;
        private List<TabViewModel<SettingsViewModelBase>> _DeviceViewModels;
        private int _MotionDeviceSelectedIndex;

        // private backing fields for the properties listed below
        private List<TabViewModel<RackSettingsViewModel>> _Motion8RackViewModels;
        private int _Motion8RackSelectedIndex;
        public SettingsViewModel() : base()
        {
            _ViewSettingsViewModel = new ViewSettingsViewModel();
            _DeviceViewModels = new List<TabViewModel<SettingsViewModelBase>>();

            // Each device family is optional; a null collection contributes no tabs, so the tab
            // list can be empty.
            if (GlobalDevices.Heater2Devices != null)
            {
                foreach (Heater2Device device in GlobalDevices.Heater2Devices)
                {
                    // The header is a lambda rather than a string so RefreshHeader can rebuild it
                    // after the description changes; it falls back to the connection name when
                    // there is no description.
                    _DeviceViewModels.Add(new TabViewModel<SettingsViewModelBase>
                        (() => (device.Description != null) ? $"{device.Description} ({device.ConnectionName})"
                                : device.ConnectionName, new H2SettingsViewModel(device)));
                }
            }

            if (GlobalDevices.PatchPadEvoDevices != null)
            {
                foreach (PatchPadEvoDevice device in GlobalDevices.PatchPadEvoDevices)
                {
                    _DeviceViewModels.Add(new TabViewModel<SettingsViewModelBase>
                        (() => $"{device.Description} ({device.ConnectionName})", new PpeSettingsViewModel(device)));
                }
            }

            if (GlobalDevices.Motion2Devices != null)
            {
                foreach (Motion2Device device in GlobalDevices.Motion2Devices)
                {
                    // Only Motion2 and Motion8 devices are subscribed for description changes;
                    // Heater2 headers are built once and refresh only when another device's change
                    // triggers a refresh of all tabs.
                    device.SettingChanged += M2Device_SettingChanged;
                    _DeviceViewModels.Add(new TabViewModel<SettingsViewModelBase>
                        (() => (device.Description != null) ? $"{device.Description} ({device.ConnectionName})"
                                : device.ConnectionName, new M2SettingsViewModel(device)));
                }
            }

            // pull a collection of the racks
            // construct a settings view model for each one
            // set its data context as the rack VM for each child device VM
            _Motion8RackViewModels = new List<TabViewModel<RackSettingsViewModel>>();

            if (GlobalDevices.Motion8Racks != null)
            {
                foreach (Motion8Rack rack in GlobalDevices.Motion8Racks)
                {
                    RackSettingsViewModel rackModel = new RackSettingsViewModel(rack);
                    foreach (Motion8Device device in rack.Devices)
                    {
                        // The device model needs its rack model and the rack needs the device
                        // model, so both links are set before the tab is added.
                        DeviceSettingsViewModel deviceModel = new DeviceSettingsViewModel(device);
                        deviceModel.RackViewModel = rackModel;
                        rackModel.SetDeviceViewModel(device.Device, deviceModel);

                        device.SettingChanged += Device_SettingChanged;

                        _DeviceViewModels.Add(new TabViewModel<SettingsViewModelBase>
                        (() =>
                        {
                            // Unlike the other families this header has no null fallback, so a
                            // null description shows as an empty part before the identifier.
                            return $"{device.Description} ({device.Identifier})";
                        }, deviceModel));
                    }
                    rack.DeviceSettingChanged += Rack_DeviceSettingChanged;
                    // The rack header is read from the rack model each time, and the model gets
                    // the tab's refresh delegate so it can update its own header.
                    TabViewModel<RackSettingsViewModel> tab = new TabViewModel<RackSettingsViewModel>(() => rackModel.TabHeader, rackModel);
                    rackModel.TabHeaderRefresh = tab.RefreshHeader;
                    _Motion8RackViewModels.Add(tab);
                }
            }

            OkCommand = ReactiveCommand.Create<Window>(OkCommandMethod);
            ApplyCommand = ReactiveCommand.Create(ApplyCommandMethods);
            DefaultCommand = ReactiveCommand.Create(DefaultCommandMethods);
        }

        /// <summary>
        /// Any description change refreshes every device tab, not just the one that changed, since
        /// the sender is not matched to a tab.
        /// </summary>
        private void M2Device_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                foreach (TabViewModel<SettingsViewModelBase> vm in MotionDeviceViewModels)
                {
                    vm.RefreshHeader();
                }
            }
        }

        /// <summary>
        /// A device description change inside a rack can alter the rack header, so all rack tabs
        /// are refreshed.
        /// </summary>
        private void Rack_DeviceSettingChanged(object? sender, DeviceSettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                foreach (TabViewModel<RackSettingsViewModel> rack in Motion8RackViewModels)
                {
                    rack.RefreshHeader();
                }
            }
        }

        private void Device_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                foreach (TabViewModel<SettingsViewModelBase> vm in MotionDeviceViewModels)
                {
                    vm.RefreshHeader();
                }
            }
        }

        private string GetRackDescription(RackSettingsViewModel rack)
        {
            return rack.TabHeader;
        }

        /// <summary>
        /// Gets or sets the view settings view model
        /// </summary>
        public ViewSettingsViewModel ViewSettingsViewModel 
        { 
            get { return _ViewSettingsViewModel; }
            set { this.RaiseAndSetIfChanged(ref _ViewSettingsViewModel, value); }
        }

        /// <summary>
        /// Gets or sets the device view model(s) (all devices)
        /// </summary>
        public List<TabViewModel<SettingsViewModelBase>> MotionDeviceViewModels 
        { 
            get { return _DeviceViewModels; } 
            set { this.RaiseAndSetIfChanged(ref _DeviceViewModels, value); }
        }

        /// <summary>
        /// Gets or sets the device selected index
        /// </summary>
        public int MotionDeviceSelectedIndex
        { 
            get { return _MotionDeviceSelectedIndex; } 
            set 
            {
                // Out-of-range values, including -1 from a cleared selection, are ignored and the
                // last valid index is kept; with no tabs the index stays 0 even though it points
                // at nothing.
                if (_MotionDeviceSelectedIndex != value 
                        && (value < MotionDeviceViewModels.Count && value >= 0) )
                {
                    _MotionDeviceSelectedIndex = value;
                    this.RaisePropertyChanged(nameof(MotionDeviceSelectedIndex));
                }
            }
        }

        /// <summary>
        /// Gets or sets the rack view model(s)
        /// </summary>
        public List<TabViewModel<RackSettingsViewModel>> Motion8RackViewModels 
        {
            get { return _Motion8RackViewModels; }
            set { this.RaiseAndSetIfChanged(ref _Motion8RackViewModels, value); }
        }

        /// <summary>
        /// Gets or sets the rack selected index
        /// </summary>
        public int Motion8RackSelectedIndex 
        { 
            get { return _Motion8RackSelectedIndex; }
            set
            {
                // Same range rule as the device index: values outside the rack list are dropped.
                if (_Motion8RackSelectedIndex != value
                        && (value < Motion8RackViewModels.Count && value >= 0))
                {
                    _Motion8RackSelectedIndex = value;
                    this.RaisePropertyChanged(nameof(Motion8RackSelectedIndex));
                }
            }
        }

        /// <summary>
        /// The OK button command.<br />
        /// This will cache all the settings and then close the dialog.
        /// </summary>
        public ReactiveCommand<Window, Unit> OkCommand { get; }

        /// <summary>
        /// The Apply button command.<br />
        /// This will cache all the settings, but leave the dialog open.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

        /// <summary>
        /// The Default button command.<br />
        /// This will reset all of the settings for the currently selected tabs back to default for the given device<br />
        /// or for the COM tab the default COM port
        /// </summary>
        public ReactiveCommand<Unit, Unit> DefaultCommand { get; }

        /// <summary>
        /// Apply runs before the window closes, so an exception from any Apply leaves the dialog
        /// open.
        /// </summary>
        private void OkCommandMethod(Window window)
        {
            ApplyCommandMethods();

            window.Close();
        }

        /// <summary>
        /// Order matters: device settings are applied first, then the Motion2 objective settings
        /// are copied to the condenser, then the patch reset runs, and racks are applied last.
        /// </summary>
        private void ApplyCommandMethods()
        {
            ViewSettingsViewModel.Apply();
            foreach (TabViewModel<SettingsViewModelBase> vm in _DeviceViewModels)
            {
                // A tab without a view model is skipped.
                vm.ViewModel?.Apply();
            }

            GlobalDevices.CopyMotion2SliceScopeObjectiveSettingsToCondenser();

            HandleMotion2PatchPadReset();

            foreach (TabViewModel<RackSettingsViewModel> rack in _Motion8RackViewModels)
            {
                rack.ViewModel?.Apply();
            }
        }

        /// <summary>
        /// Defaults always resets the view settings, but only the selected device tab; rack tabs
        /// are never reset here.
        /// </summary>
        private void DefaultCommandMethods()
        {
            ViewSettingsViewModel.Defaults();
            if (MotionDeviceSelectedIndex < MotionDeviceViewModels.Count && MotionDeviceSelectedIndex >= 0)
            {
                MotionDeviceViewModels[MotionDeviceSelectedIndex].ViewModel?.Defaults();
            }
        }

        /// <summary>
        /// If any Motion2 tab has ResetPPL set, every Motion2 device is reset, not only the flagged
        /// one.
        /// </summary>
        private void HandleMotion2PatchPadReset()
        {
            // first, check to see if any M2 devices has had its reset flag set
            bool resetPatch = false;
            foreach (var vm in _DeviceViewModels)
            {
                if (vm.ViewModel is M2SettingsViewModel m2vm && m2vm.ResetPPL)
                {
                    resetPatch = true;
                    break;
                }
            }

            if (resetPatch && GlobalDevices.Motion2Devices != null)
            {
                foreach (Motion2Device device in GlobalDevices.Motion2Devices)
                {
                    Version patchVersion = device.Interface.GetPplVersion();
                    if (patchVersion != null)
                    {
                        // A null version or a 0.0.0 version means there is no patch to reset, so
                        // PplReset is skipped for that device.
                        if (patchVersion.Major != 0 || patchVersion.Minor != 0 || patchVersion.Build != 0)
                        {
                            device.Interface.PplReset();
                        }
                    }
                }
            }
        }
    }
}
