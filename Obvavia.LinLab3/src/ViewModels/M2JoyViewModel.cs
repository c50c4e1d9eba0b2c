/*
 * Drives a device from a virtual joystick window and shows which of its axes are enabled. Four
 * joystick view models each call one of the Process methods with a stick deflection. Those methods
 * scale the deflection to an integer velocity, store it per axis and send the X, Y, Z and A values
 * to the device together. Device events rebuild the title and refresh the axis enabled flags.
 */
using ReactiveUI;
using System;
using System.Reactive;
using Obvavia.Motion2;
using Obvavia.LinLab3.Util;
using Avalonia.Controls;
using Avalonia.Styling;
using Obvavia.LinLab3.Views;

namespace Obvavia.LinLab3.ViewModels;
public class M2JoyViewModel : ViewModelBase
{
    Obvavia.Motion2.Motion2Device _Device;
    private SingleJoystickViewModel _XYViewModel;
    public SingleJoystickViewModel XYViewModel
    {
        get => _XYViewModel;
        set => this.RaiseAndSetIfChanged(ref _XYViewModel, value);
    }
    private SingleJoystickViewModel _ZViewModel;
    public SingleJoystickViewModel ZViewModel
    {
        get => _ZViewModel;
        set => this.RaiseAndSetIfChanged(ref _ZViewModel, value);
    }
    private SingleJoystickViewModel _AViewModel;
    public SingleJoystickViewModel AViewModel
    {
        get => _AViewModel;
        set => this.RaiseAndSetIfChanged(ref _AViewModel, value);
    }
    private SingleJoystickViewModel _CViewModel;
    public SingleJoystickViewModel CViewModel
    {
        get => _CViewModel;
        set => this.RaiseAndSetIfChanged(ref _CViewModel, value);
    }

    /// <summary>
    /// Last computed velocity for each axis. Each send passes all four X, Y, Z and A values, so
    /// moving one stick resends the values the other sticks last set.
    /// </summary>
    private int _X, _Y, _Z, _A, _C;
    private double _Sensitivity;
    public double Sensitivity
    {
        get => _Sensitivity;
        set => this.RaiseAndSetIfChanged(ref _Sensitivity, value);
    }
    public M2JoyViewModel() : base()
    {
        this._Title = "";
        this._Width = 800;
        // Each joystick is given the method it calls with its x and y deflection.
        _XYViewModel = new SingleJoystickViewModel(XYProcess);
        _ZViewModel = new SingleJoystickViewModel(ZProcess);
        _AViewModel = new SingleJoystickViewModel(AProcess);
        _CViewModel = new SingleJoystickViewModel(CProcess);
    }

    public M2JoyViewModel(Obvavia.Motion2.Motion2Device motion) : this()
    {
        this._Device = motion;
        // Set after the chained constructor has built the joysticks, and written to the field, so
        // no change notification is raised.
        _Sensitivity = 1.0; //Default

        // With a null device no events are subscribed, the title stays empty and SendXYZAToDevice
        // does nothing.
        if (_Device != null)
        {
            _Device.SettingChanged += Motion8_SettingChanged;
            _Device.NewVolatileData += Device_NewVolatileData;

            ReloadTitle();

            if (_Device.DeviceType != null)
            {
                // Manipulator devices get a wider window (1200); otherwise the 800 set by the
                // parameterless constructor stays.
                if (_Device.DeviceType.Value.IsManipulator())
                {
                    Width = 1200;
                }
            }
        }
    }

    string _Title;
    public string Title
    {
        get => _Title;
        set => this.RaiseAndSetIfChanged(ref _Title, value);
    }

    double _Width;
    public double Width
    {
        get => _Width;
        set => this.RaiseAndSetIfChanged(ref _Width, value);
    }

    bool _XEnabled;
    public bool XEnabled
    {
        get => _XEnabled;
        set => this.RaiseAndSetIfChanged(ref _XEnabled, value);
    }
    bool _YEnabled;
    public bool YEnabled
    {
        get => _YEnabled;
        set => this.RaiseAndSetIfChanged(ref _YEnabled, value);
    }
    bool _ZEnabled;
    public bool ZEnabled
    {
        get => _ZEnabled;
        set => this.RaiseAndSetIfChanged(ref _ZEnabled, value);
    }
    bool _AEnabled;
    public bool AEnabled
    {
        get => _AEnabled;
        set => this.RaiseAndSetIfChanged(ref _AEnabled, value);
    }
    bool _CEnabled;
    public bool CEnabled
    {
        get => _CEnabled;
        set => this.RaiseAndSetIfChanged(ref _CEnabled, value);
    }

    private void ReloadTitle()
    {
        this.Title = WindowTitle.Get("Virtual_Joystick", _Device);
    }
    private void Motion8_SettingChanged(object sender, SettingChangedEventArgs e)
    {
        // Only a change to the Description setting rebuilds the title.
        if (e.Setting.Equals("Description"))
        {
            ReloadTitle();
        }
    }
    private void SendXYZAToDevice()
    {
        _Device?.VelocityXYZA(_X, _Y, _Z, _A);
    }
    private void SendCToDevice()
    {
    }
    public void XYProcess(double x, double y)
    {
        // Velocity is deflection times 230000 times Sensitivity, rounded. With x = 0.5 and
        // Sensitivity 1 this gives 115000; with x = -1 and Sensitivity 2 it gives -460000.
        _X = (int)Math.Round(x * 230000 * _Sensitivity);
        _Y = (int)Math.Round(y * 230000 * _Sensitivity);
        SendXYZAToDevice();
    }
    public void ZProcess(double x, double y)
    {
        // Only the vertical deflection is used; x is ignored.
        _Z = (int)Math.Round(y * 230000 * _Sensitivity);
        SendXYZAToDevice();
    }
    public void AProcess(double x, double y)
    {
        _A = (int)Math.Round(y * 230000 * _Sensitivity);
        SendXYZAToDevice();
    }
    public void CProcess(double x, double y)
    {
        _C = (int)Math.Round(y * 230000 * _Sensitivity);
    }

    private void Device_NewVolatileData(object sender, Obvavia.Motion2.M2VolatileInfoEventArgs e)
    {
        // Copies the device's per-axis enabled flags; C is always shown as disabled.
        XEnabled = e.VolatileInfo.XAxisEnabled;
        YEnabled = e.VolatileInfo.YAxisEnabled;
        ZEnabled = e.VolatileInfo.ZAxisEnabled;
        AEnabled = e.VolatileInfo.AAxisEnabled;
        CEnabled = false;
    }
}
