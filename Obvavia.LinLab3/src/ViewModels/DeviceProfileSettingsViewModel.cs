namespace Obvavia.LinLab3.ViewModels;

using Motion8;
using ReactiveUI;

/// <summary>
/// Viewmodel used to configure properties for a single Device Profile.
/// </summary>
public class DeviceProfileSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Initialise a new instance of the <see cref="DeviceProfileSettingsViewModel"/> class.
    /// </summary>
    /// <param name="profile">The profile to create this view model for</param>
    public DeviceProfileSettingsViewModel(byte profile)
    {
        // Profile is fixed at construction. AxisAssignment starts as None, so
        // AxisAssignmentNotNone is initially false.
        this.Profile = profile;
        _AxisAssignment = AxisFlags.None;
        _TopSpeed = 0;
        _Acceleration = 0;
    }

    /// <summary>
    /// Gets the profile that this view model represents
    /// </summary>
    public byte Profile { get; }

    private AxisFlags _AxisAssignment;
    /// <summary>
    /// Gets/sets the axis assignment for the associated profile
    /// </summary>
    public AxisFlags AxisAssignment
    {
        get => _AxisAssignment;
        set
        {
            if (value != _AxisAssignment)
            {
                _AxisAssignment = value;
                this.RaisePropertyChanged(nameof(AxisAssignment));
                // AxisAssignmentNotNone is derived from the assignment and has no setter, so it is
                // raised alongside AxisAssignment to keep bound controls in step.
                this.RaisePropertyChanged(nameof(AxisAssignmentNotNone));
            }
        }
    }

    /// <summary>
    /// Gets whether or not <see cref="AxisAssignment"/> is set to something other than <see cref="AxisFlags.None"/>
    /// </summary>
    public bool AxisAssignmentNotNone => _AxisAssignment != AxisFlags.None;

    private double _TopSpeed;
    /// <summary>
    /// Gets/sets the <see cref="XYZProfile.TopSpeed"/> for the associated profile
    /// </summary>
    public double TopSpeed
    {
        get => _TopSpeed;
        // Any double is accepted, including zero, negative values and NaN. No limits are applied
        // here.
        set => this.RaiseAndSetIfChanged(ref _TopSpeed, value);
    }

    private double _Acceleration;
    /// <summary>
    /// Gets/sets the <see cref="XYZProfile.Acceleration"/> for the associated profile
    /// </summary>
    public double Acceleration
    {
        get => _Acceleration;
        set => this.RaiseAndSetIfChanged(ref _Acceleration, value);
    }
}
