namespace Obvavia.LinLab3.ViewModels;

using Motion8;
using ReactiveUI;


/// <summary>
/// Viewmodel containing device Axis properties
/// </summary>
public class DeviceAxisViewModel : ViewModelBase
{
    /// <summary>
    /// Initialise a new instance of the <see cref="DeviceAxisViewModel"/> class
    /// </summary>
    /// <param name="axis">The <see cref="Axis"/> to create this view model for</param>
    public DeviceAxisViewModel(Axis axis)
    {
        // Axis has only a getter, so the axis this view model describes is fixed for its lifetime.
        Axis = axis;
        //initialise to basic values
        _RunCurrent = 0;
        _StandbyCurrent = 0;
        _ReduceCurrentTime = 0;
        _ReduceCurrentSlope = 0;
        _UStep = 0;
        _AngleResolution = AngleResolution.Whole;
        _AxisType = AxisType.Normal;
        _VirtualComponent1 = Axis.None;
        _VirtualComponent2 = Axis.None;
        _VirtualAngleSource = Axis.None;
        _Visible = false;
        _ReverseUnits = false;
    }

    private bool _Visible;
    /// <summary>
    /// Gets/sets whether or not this axis is visible to the user
    /// </summary>
    public bool Visible
    {
        get => _Visible;
        // Every setter below raises PropertyChanged only when the value actually changes.
        // Assigning the same value produces no notification.
        set => this.RaiseAndSetIfChanged(ref _Visible, value);
    }


    /// <summary>
    /// Gets the <see cref="Axis"/> that this view model represents
    /// </summary>
    public Axis Axis { get; }

    /// <summary>
    /// ushort limits RunCurrent to 0..65535. Nothing here relates it to StandbyCurrent or checks
    /// the order of the two.
    /// </summary>
    private ushort _RunCurrent;
    /// <summary>
    /// Gets/sets the Run Current limit for this axis
    /// </summary>
    public ushort RunCurrent
    {
        get => _RunCurrent;
        set => this.RaiseAndSetIfChanged(ref _RunCurrent, value);
    }

    private ushort _StandbyCurrent;
    /// <summary>
    /// Gets/sets the Standby Current limit for this axis
    /// </summary>
    public ushort StandbyCurrent
    {
        get => _StandbyCurrent;
        set => this.RaiseAndSetIfChanged(ref _StandbyCurrent, value);
    }

    /// <summary>
    /// Milliseconds as uint. Zero is accepted, and no range is enforced here.
    /// </summary>
    private uint _ReduceCurrentTime;
    /// <summary>
    /// Gets/sets the amount of time (in ms) that the axis needs to be idle before reducing current to standby level for this axis
    /// </summary>
    public uint ReduceCurrentTime
    {
        get => _ReduceCurrentTime;
        set => this.RaiseAndSetIfChanged(ref _ReduceCurrentTime, value);
    }

    private ushort _ReduceCurrentSlope;
    /// <summary>
    /// Gets/sets the rate at which the axis will reduce its current (in steps/sec/ms) from the <see cref="RunCurrent"/> value limit: <see cref="RunCurrent"/> => <see cref="StandbyCurrent"/>
    /// </summary>
    public ushort ReduceCurrentSlope
    {
        get => _ReduceCurrentSlope;
        set => this.RaiseAndSetIfChanged(ref _ReduceCurrentSlope, value);
    }

    /// <summary>
    /// Stored independently of AngleResolution. Changing UStep does not update AngleResolution, so
    /// callers must set both.
    /// </summary>
    private ushort _UStep;
    /// <summary>
    /// Gets/sets the number of micro steps that this axis' motor is divided into
    /// </summary>
    public ushort UStep
    {
        get => _UStep;
        set => this.RaiseAndSetIfChanged(ref _UStep, value);
    }

    private AngleResolution _AngleResolution;
    /// <summary>
    /// Gets/sets the resolution resulting from the <see cref="UStep"/> value
    /// </summary>
    public AngleResolution AngleResolution
    {
        get => _AngleResolution;
        set => this.RaiseAndSetIfChanged(ref _AngleResolution, value);
    }

    private AxisType _AxisType;
    /// <summary>
    /// Gets/sets the type of this axis regardign <see cref="Motion8.AxisType.SingleAxis"/> vs <see cref="Motion8.AxisType.TripleAxis"/>
    /// </summary>
    public AxisType AxisType
    {
        get => _AxisType;
        set => this.RaiseAndSetIfChanged(ref _AxisType, value);
    }

    /// <summary>
    /// All three virtual fields default to Axis.None. They can be set freely and are not checked
    /// against AxisType or against each other.
    /// </summary>
    private Axis _VirtualComponent1;
    /// <summary>
    /// Gets/sets the issued offset <see cref="Axis"/> regardless of which <see cref="ProfileHand"/> is active
    /// </summary>
    public Axis VirtualComponent1
    {
        get => _VirtualComponent1;
        set => this.RaiseAndSetIfChanged(ref _VirtualComponent1, value);
    }


    private Axis _VirtualComponent2;
    /// <summary>
    /// Gets/sets the counter offset <see cref="Axis"/> for <see cref="VirtualComponent1"/>
    /// </summary>
    public Axis VirtualComponent2
    {
        get => _VirtualComponent2;
        set => this.RaiseAndSetIfChanged(ref _VirtualComponent2, value);
    }

    private Axis _VirtualAngleSource;
    /// <summary>
    /// Gets/sets the independent axis that <see cref="VirtualComponent1"/> and <see cref="VirtualComponent2"/> incorporates for diagonal movements
    /// </summary>
    public Axis VirtualAngleSource
    {
        get => _VirtualAngleSource;
        set => this.RaiseAndSetIfChanged(ref _VirtualAngleSource, value);
    }

    /// <summary>
    /// Only the flag is stored here. The motor direction itself is applied elsewhere.
    /// </summary>
    private bool _ReverseUnits;
    /// <summary>
    /// Gets/sets whether to swap the direction of the axis motors
    /// </summary>
    public bool ReverseUnits
    {
        get => _ReverseUnits;
        set => this.RaiseAndSetIfChanged(ref _ReverseUnits, value);
    }
}
