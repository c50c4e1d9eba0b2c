/*
 * Edits view preferences. It loads four flags and a selected device name from GlobalPreferences,
 * lets the view change them through notifying properties, and writes them back only when Apply
 * runs. The device choices are display strings built from the connected Motion8 and Motion2
 * devices, and SetSelectedDevice keeps the selection one of those strings or picks a default.
 * Defaults resets the values and applies them at once.
 */
using ReactiveUI;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System.Collections.Generic;

namespace Obvavia.LinLab3.ViewModels;

public class ViewSettingsViewModel : SettingsViewModelBase
{
    bool _HideEmptyTabs;
    bool _ShowMotionZeroAllButton;
    bool _AlwaysOnTop;
    bool _UserFollowChoice;
    /// <summary>
    /// Motion8 entries are formatted as "Description (Identifier)" and Motion2 entries as
    /// "Description (ConnectionName)"; SetSelectedDevice builds the same formats so its picks match
    /// these entries.
    /// </summary>
    List<string> _AvailableDevices;
    string? _SelectedDevice;

    public ViewSettingsViewModel()
    {
        _HideEmptyTabs = GlobalPreferences.Get<bool>("HideEmptyTabs");
        _ShowMotionZeroAllButton = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");
        _AlwaysOnTop = GlobalPreferences.Get<bool>("AlwaysOnTop");
        _UserFollowChoice = GlobalPreferences.Get<bool>("UserFollowChoice");

        _AvailableDevices = new List<string>();
        // The saved name may refer to a device that is no longer listed; SetSelectedDevice clears
        // or replaces it.
        _SelectedDevice = GlobalPreferences.Get<string>("SelectedDevice");

        if (GlobalDevices.Motion8Devices != null)
        {
            // Motion8 devices are listed before Motion2 devices, which fixes which entry comes
            // first in the fallback.
            foreach (Motion8Device device in GlobalDevices.Motion8Devices)
            {
                _AvailableDevices.Add($"{device.Description} ({device.Identifier})");
            }
        }

        if (GlobalDevices.Motion2Devices != null)
        {
            foreach (Motion2Device device in GlobalDevices.Motion2Devices)
            {
                _AvailableDevices.Add($"{device.Description} ({device.ConnectionName})");
            }
        }

        SetSelectedDevice();
    }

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

    public bool AlwaysOnTop
    {
        get => _AlwaysOnTop;
        set => this.RaiseAndSetIfChanged(ref _AlwaysOnTop, value);
    }

    public bool UserFollowChoice
    {
        get => _UserFollowChoice;
        set => this.RaiseAndSetIfChanged(ref _UserFollowChoice, value);
    }

    public List<string> AvailableDevices
    {
        get => _AvailableDevices;
        set => this.RaiseAndSetIfChanged(ref _AvailableDevices, value);
    }

    public string? SelectedDevice
    {
        get => _SelectedDevice;
        set => this.RaiseAndSetIfChanged(ref _SelectedDevice, value);
    }

    public override void Apply()
    {
        GlobalPreferences.Set("HideEmptyTabs", _HideEmptyTabs);
        GlobalPreferences.Set("ShowMotionZeroAllButton", _ShowMotionZeroAllButton);
        GlobalPreferences.Set("AlwaysOnTop", _AlwaysOnTop);
        GlobalPreferences.Set("UserFollowChoice", _UserFollowChoice);
        // A null selection keeps the previously saved device rather than clearing it.
        if (_SelectedDevice != null) GlobalPreferences.Set("SelectedDevice", _SelectedDevice);
    }

    public override void Defaults()
    {
        HideEmptyTabs = true;
        ShowMotionZeroAllButton = true;
        AlwaysOnTop = false;
        UserFollowChoice = false;
        // Set through the field rather than the property, so no change notification is raised for
        // SelectedDevice.
        _SelectedDevice = null;
        SetSelectedDevice();
        Apply();
    }

    /// <summary>
    /// Leaves _SelectedDevice null only when no devices are available. It assigns the field
    /// directly and raises no change notification.
    /// </summary>
    public void SetSelectedDevice()
    {
        if (_SelectedDevice != null)
        {
            bool found = false;

            foreach (string avail in _AvailableDevices)
            {
                if (avail == _SelectedDevice)
                {
                    _SelectedDevice = avail; //Just so it matches in memory, not just in value
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                _SelectedDevice = null;
            }
        }

        // Default order: the first Motion8 device whose type is a stage, else the first Motion2
        // device, else the first list entry.
        if (_SelectedDevice == null && _AvailableDevices.Count > 0)
        {
            //We want it to default to a stage if possible
            if (GlobalDevices.Motion8Devices != null)
            {
                foreach (Motion8Device device in GlobalDevices.Motion8Devices)
                {
                    if (device.DeviceType.IsStage())
                    {
                        _SelectedDevice = $"{device.Description} ({device.Identifier})";
                        break;
                    }
                }
            }

            if (GlobalDevices.Motion2Devices != null)
            {
                // The loop exits after its first pass, so it takes only the first Motion2 device,
                // if there is one.
                if (_SelectedDevice == null)
                {
                    foreach (Motion2Device device in GlobalDevices.Motion2Devices)
                    {
                        _SelectedDevice = $"{device.Description} ({device.ConnectionName})";
                        break;
                    }
                }
            }

            //Otherwise default to the first device
            _SelectedDevice ??= _AvailableDevices[0];
        }
    }
}
