namespace Obvavia.LinLab3.ViewModels;

using Motion8;
using Util;
using ReactiveUI;
using System;

/// <summary>
/// Viewmodel used to configure properties of a single BobChannel Virtal Joystick Channel.
/// </summary>
public class ChannelMapSettingsViewModel : ViewModelBase
{
    private BobChannel _Channel;

    #region Device
    private Device _Device;
    private int _DeviceSelectedIndex = 0;
    private readonly StringValuePair<Device>[] _DeviceList;
    #endregion Device

    #region Axis
    private Axis _Axis;
    private int _AxisSelectedIndex = 0;
    private readonly StringValuePair<Axis>[] _AxisList = new StringValuePair<Axis>[]
    {
        new("X", Axis.X),
        new("Y", Axis.Y),
        new("Z", Axis.Z),
        new("A", Axis.A),
        new("C", Axis.C),
        new("O", Axis.O),
        new("F", Axis.F),
        new("None", Axis.None)
    };
    #endregion Axis

    /// <summary>
    /// Initialise a new instance of the <see cref="ChannelMapSettingsViewModel"/> class
    /// </summary>
    public ChannelMapSettingsViewModel()
    {
        _DeviceSelectedIndex = 0;
        _DeviceList = new StringValuePair<Device>[] { new("Device 1", Device.Device1), new("Device 2", Device.Device2) };
        this._DeviceSelectedIndex = 0;
    }

    /// <summary>
    /// Initialise a new instance of the <see cref="ChannelMapSettingsViewModel"/> class
    /// </summary>
    /// <param name="channel">The <see cref="BobChannel"/> to create a view model for</param>
    public ChannelMapSettingsViewModel(BobChannel channel) : this()
    {
        this.BobChannel = channel;
    }

    /// <summary>
    /// Gets/sets The current <see cref="BobChannel"/> associated with the view model
    /// </summary>
    public BobChannel BobChannel
    {
        get
        {
            return _Channel;
        }
        set
        {
            // Raises a change only when the new channel differs from the current one.
            this.RaiseAndSetIfChanged(ref _Channel, value);
        }
    }

    /// <summary>
    /// Array of selectable <see cref="Device"/>s
    /// </summary>
    public StringValuePair<Device>[] DeviceList => _DeviceList;

    /// <summary>
    /// The current <see cref="Motion8.Device"/> in regards to its index in the array presented by <see cref="DeviceList"/>
    /// </summary>
    public int DeviceSelectedIndex
    {
        get => _DeviceSelectedIndex;
        set => SetDeviceSelectedIndex(value);
    }

    /// <summary>
    /// The current <see cref="Motion8.Device"/>
    /// </summary>
    public Device Device
    {
        get => _Device;
        set => SetDevice(value);
    }

    /// <summary>
    /// Array of selectable <see cref="Axis"/>es
    /// </summary>
    public StringValuePair<Axis>[] AxisList => _AxisList;

    /// <summary>
    /// The current <see cref="Axis"/> in regards to its index in the array presented by <see cref="AxisList"/>
    /// </summary>
    public int AxisSelectedIndex
    {
        get => _AxisSelectedIndex;
        set => SetAxisSelectedIndex(value);
    }

    /// <summary>
    /// The current <see cref="Axis"/>
    /// </summary>
    public Axis Axis
    {
        get => _Axis;
        set => SetAxis(value);
    }

    /// <summary>
    /// <see langword="true"/> if <see cref="Axis"/> is not set to <see cref="Axis.None"/>, otherwise <see langword="false"/>
    /// </summary>
    public bool AxisNotNone => Axis != Axis.None;


    /// <summary>
    /// Looks up the device in DeviceList and selects it by index, so Device and DeviceSelectedIndex
    /// always change together. A device not in the list leaves both unchanged.
    /// </summary>
    private void SetDevice(Device device)
    {
        for (int i = 0; i < DeviceList.Length; i++)
        {
            if (DeviceList[i].Value == device)
            {
                SetDeviceSelectedIndex(i);
            }
        }
    }

    /// <summary>
    /// An index outside 0..DeviceList.Length-1 is ignored without error. Setting the current index
    /// again raises nothing.
    /// </summary>
    private void SetDeviceSelectedIndex(int index)
    {
        if (_DeviceSelectedIndex != index)
        {
            if (index < DeviceList.Length && index >= 0)
            {
                _DeviceSelectedIndex = index;
                // The index change is announced before Device, so a bound list sees its selection
                // move before the value it shows.
                this.RaisePropertyChanged(nameof(DeviceSelectedIndex));
                Device device = DeviceList[_DeviceSelectedIndex].Value;
                // Device is announced only when the entry's value differs from the stored one.
                if (device != _Device)
                {
                    _Device = device;
                    this.RaisePropertyChanged(nameof(Device));
                }
            }
        }
    }

    /// <summary>
    /// Looks up the axis in AxisList and selects it by index. An axis not in the list, for example
    /// any value other than the eight listed, leaves Axis and AxisSelectedIndex unchanged.
    /// </summary>
    private void SetAxis(Axis axis)
    {
        for (int i = 0; i < AxisList.Length; i++)
        {
            if (AxisList[i].Value == axis)
            {
                SetAxisSelectedIndex(i);
            }
        }
    }

    /// <summary>
    /// An index outside 0..AxisList.Length-1 is ignored. Selecting the last entry, index 7, gives
    /// Axis.None.
    /// </summary>
    private void SetAxisSelectedIndex(int index)
    {
        if (_AxisSelectedIndex != index)
        {
            if (index < AxisList.Length && index >= 0)
            {
                _AxisSelectedIndex = index;
                this.RaisePropertyChanged(nameof(AxisSelectedIndex));
                Axis axis = AxisList[_AxisSelectedIndex].Value;
                if (axis != _Axis)
                {
                    _Axis = axis;
                    this.RaisePropertyChanged(nameof(Axis));
                    // AxisNotNone is computed from Axis and has no setter, so it must be raised
                    // here whenever Axis changes or bound controls keep a stale value.
                    this.RaisePropertyChanged(nameof(AxisNotNone));
                }
            }
        }
    }

}
