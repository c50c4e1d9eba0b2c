/*
 * Lets the user pick one axis of a Motion8 device, enter a move distance and a speed, then start,
 * stop or send back a snail move on that axis while showing its progress. The string setters parse
 * the text boxes into doubles and validity flags, and the flags enable or disable the play/pause
 * and update-speed commands through observables. Play/pause records the running axis, which both
 * the DRO handler and the update-speed command depend on. DRO data for that axis sets remaining
 * distance, progress and the running flag. Device setting changes rebuild the axis list or reload
 * the title.
 */
using Avalonia;
using Avalonia.Data;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// View model for the Motion 8 snail mode page
    /// </summary>
    public class SnailModeViewModel : ViewModelBase
    {
        // private backing fields for the properties listed below
        private Motion8Device? _Motion8;
        private string _Title;

        /// <summary>
        /// Each validity flag starts true and is cleared only when its string setter rejects the
        /// text; the matching double then keeps the last accepted value.
        /// </summary>
        private bool _VelocityValid;
        private double _Velocity;

        private bool _MoveDistanceValid;
        private double _MoveDistance;

        private double _RemainingDistance;

        /// <summary>
        /// _RawProgress is a fraction from 0 to 1, and _Progress is the same value times 100; both
        /// are set only by SetProgress.
        /// </summary>
        private double _Progress;
        private double _RawProgress;

        private int _AxisSelectedIndex;
        private StringValuePair<Axis>[] _AxesList;
        /// <summary>
        /// Axis captured by the last play/pause; null until then, and the stop and
        /// previous-position commands leave it as it is.
        /// </summary>
        private Axis? _RunningAxis;


        /// <summary>
        /// Set only from incoming DRO data, not by the commands.
        /// </summary>
        private bool _Running;

        /// <summary>
        /// Public constructor
        /// </summary>
        public SnailModeViewModel()
        {
            _Title = "";

            _VelocityValid = true;
            _MoveDistanceValid = true;

            // Play/pause is enabled only while both text boxes hold accepted numbers.
            var bothSpeedsValidSource = this.WhenAnyValue(
                x => x.VelocityValid,
                x => x.MoveDistanceValid,

                (vValid, dValid) => vValid && dValid);
            
            var validSpeedSource = this.WhenAnyValue(x => x.VelocityValid);

            // Starts empty, so without a device GetSelectedAxis returns null and play/pause sends
            // nothing.
            _AxesList = new StringValuePair<Axis>[0];

            // Needs to check that both are valid
            PlayPauseCommand = ReactiveCommand.Create(PlayPauseCommandMethod, bothSpeedsValidSource);
            StopCommand = ReactiveCommand.Create(StopCommandMethod);
            PreviousPositionCommand = ReactiveCommand.Create(PreviousPositionCommandMethods);

            // Needs to check that velocity is valid
            UpdateSpeedCommand = ReactiveCommand.Create(UpdateSpeedCommandMethods, validSpeedSource);
        }

        /// <summary>
        /// Constructor that also sets the initial motion object
        /// </summary>
        /// <param name="motion"></param>
        public SnailModeViewModel(Motion8Device motion) : this()
        {
            _Motion8 = motion;
            if (_Motion8 != null)
            {
                // Two handlers are attached to the same SettingChanged event: this one rebuilds
                // the axes on "DeviceType", and the one added below reloads the title on
                // "Description".
                _Motion8.SettingChanged += Motion8Device_SettingChanged;
                _Motion8.NewDroData += Motion8Device_NewDroData;

                // Fills the axis list and selects its first entry before any command can run.
                RefreshAxisList();

                _Motion8.SettingChanged += Motion8_SettingChanged;
               
                ReloadTitle();
            }
        }

        private void Motion8Device_NewDroData(object? sender, DeviceDroDataEventArgs e)
        {
            if (_Motion8 != null && _RunningAxis != null)
            {
                // Picks the DRO data of the axis being moved; any axis other than X, Y, Z, A or C
                // reaches the default branch and is ignored.
                switch (_RunningAxis)
                {
                    case Axis.X:
                        ProcessNewAxisData(e.Values.X);
                        break;
                    case Axis.Y:
                        ProcessNewAxisData(e.Values.Y);
                        break;
                    case Axis.Z:
                        ProcessNewAxisData(e.Values.Z);
                        break;
                    case Axis.A:
                        ProcessNewAxisData(e.Values.A);
                        break;
                    case Axis.C:
                        ProcessNewAxisData(e.Values.C);
                        break;
                    default:
                        // nothing
                        break;
                }
            }
        }

        private void Motion8Device_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("DeviceType"))
            {
                RefreshAxisList();
            }
        }

        /// <summary>
        /// Gets or sets the window title
        /// </summary>
        public string Title 
        { 
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        /// <summary>
        /// Gets a value indicating whether the snail mode movement is running
        /// </summary>
        public bool Running => _Running;

        /// <summary>
        /// Gets the progress as a percentage
        /// </summary>
        public double Progress => _Progress;

        /// <summary>
        /// Gets the raw progress of the snail mode movement
        /// </summary>
        public double RawProgress => _RawProgress;

        /// <summary>
        /// Gets or sets a value indicating whether the velocity box is valid
        /// </summary>
        public bool VelocityValid 
        { 
            get => _VelocityValid;
            set => this.RaiseAndSetIfChanged(ref _VelocityValid, value);
        }

        /// <summary>
        /// Gets or sets the velocity
        /// </summary>
        public string Velocity 
        { 
            // Shows the last accepted value, so rejected text does not change what is stored.
            get => _Velocity.ToString();
            set
            {
                double tempVal = 0;
                // Any parseable value is accepted here, negative ones included.
                if (double.TryParse(value, out tempVal))
                {
                    VelocityValid = true;
                    this.RaiseAndSetIfChanged(ref _Velocity, tempVal);
                    return;
                }
                else
                {
                    VelocityValid = false;
                    // The flag is cleared before the throw, so the command state updates even
                    // though the setter does not return normally; the exception is what the
                    // binding shows as the validation error.
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the move distance is valid
        /// </summary>
        public bool MoveDistanceValid 
        { 
            get => _MoveDistanceValid;
            set => this.RaiseAndSetIfChanged(ref _MoveDistanceValid, value);
        }

        /// <summary>
        /// Gets or sets the move distance
        /// </summary>
        public string MoveDistance 
        {
            get => _MoveDistance.ToString();
            set
            {
                double tempVal = 0;
                // For example "2.5" stores 2.5; "-2" and "abc" are both refused, with different
                // messages.
                if (double.TryParse(value, out tempVal))
                {
                    // Negative distances are refused and clear the valid flag; direction comes
                    // from the sign of the speed instead.
                    if (tempVal < 0)
                    {
                        MoveDistanceValid = false;
                        throw new DataValidationException(DynamicResource.GetString("MustBePositiveMakeSpeedNegative"));
                    }

                    MoveDistanceValid = true;
                    this.RaiseAndSetIfChanged(ref _MoveDistance, tempVal);
                    return;
                }
                else
                {
                    MoveDistanceValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating the remaining distance
        /// </summary>
        public double RemainingDistance => _RemainingDistance;

        /// <summary>
        /// Gets the axes list
        /// </summary>
        public StringValuePair<Axis>[] AxesList => _AxesList;

        /// <summary>
        /// Gets or sets the selected index of the axes combo box
        /// </summary>
        public int AxisSelectedIndex 
        { 
            get => _AxisSelectedIndex;
            set => this.RaiseAndSetIfChanged(ref _AxisSelectedIndex, value);
        }

        /// <summary>
        /// Gets the update speed command
        /// </summary>
        public ReactiveCommand<Unit, Unit> UpdateSpeedCommand { get; }

        /// <summary>
        /// Gets the play pause command
        /// </summary>
        public ReactiveCommand<Unit, Unit> PlayPauseCommand { get; }

        /// <summary>
        /// Gets the stop Command
        /// </summary>
        public ReactiveCommand<Unit, Unit> StopCommand { get; }

        /// <summary>
        /// Gets the previous position command
        /// </summary>
        public ReactiveCommand<Unit, Unit> PreviousPositionCommand { get; }

        private void ReloadTitle()
        {
            // Title comes from a resource key combined with the device.
            Title = WindowTitle.Get("Snail_Mode_Window", _Motion8);
        }

        private void Motion8_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                ReloadTitle();
            }
        }

        private void PlayPauseCommandMethod()
        {
            if (_Motion8 != null)
            {
                // Stored even when no axis is selected; then nothing is sent and later DRO data is
                // ignored.
                _RunningAxis = GetSelectedAxis();
                if (_RunningAxis.HasValue)
                {
                    // Distance and velocity are scaled by 100 and rounded for the device: a
                    // distance of 2.5 becomes 250 and a velocity of -1.234 becomes -123, its sign
                    // giving the direction.
                    _Motion8.SetSnailDistance(_RunningAxis.Value, (int) Math.Round( _MoveDistance * 100));
                    int v = (int) Math.Round(_Velocity * 100);
                    _Motion8.Velocity(_RunningAxis.Value, v);
                }
            }
        }

        private void StopCommandMethod()
        {
            if (_Motion8 != null)
            {
                // Acts on the device without naming an axis; _RunningAxis stays set, so progress
                // keeps updating from DRO data.
                _Motion8.SnailStop();
            }
        }

        private void PreviousPositionCommandMethods()
        {
            if (_Motion8 != null)
            {
                _Motion8.SnailGotoPrevious();
            }
        }

        private void UpdateSpeedCommandMethods()
        {
            // Does nothing until play/pause has set a running axis, and it targets that axis even
            // if the combo box selection has changed since.
            if (_Motion8 != null && _RunningAxis.HasValue)
            {
                int v = (int)Math.Round(_Velocity * 100);
                _Motion8.Velocity(_RunningAxis.Value, v);
            }
        }

        private void RefreshAxisList()
        {
            if (_Motion8 != null)
            {
                AxisFlags flags = _Motion8.AxesUsed;
                List<StringValuePair<Axis>> axes = new List<StringValuePair<Axis>>();

                // One entry per axis flag, labelled with the enum name.
                foreach (Axis axis in flags.GetAxes())
                {
                    axes.Add(new StringValuePair<Axis>(axis.ToString(), axis));
                }

                _AxesList = axes.ToArray();
                this.RaisePropertyChanged(nameof(AxesList));

                // Selection returns to the first entry; if the list is empty, index 0 is out of
                // range and GetSelectedAxis yields null.
                AxisSelectedIndex = 0;
            }
        }

        private Axis? GetSelectedAxis()
        {
            Axis? tempValue = null;
            int i = AxisSelectedIndex;

            // Rejects -1 (no selection) and any index past the end of the list.
            if (i >= 0 && i < _AxesList.Length)
            {
                tempValue = _AxesList[i].Value;
            }

            return tempValue;
        }

        private void SetProgress(byte progress)
        {
            // The device reports progress as a byte with 255 as full: 128 gives a raw fraction of
            // about 0.502 and a progress of about 50.2 percent.
            _RawProgress = (byte)progress / 255.0;
            _Progress = _RawProgress * 100;
            // Both properties are read-only, so their change notifications must be raised here.
            this.RaisePropertyChanged(nameof(Progress));
            this.RaisePropertyChanged(nameof(RawProgress));

        }

        private void ProcessNewAxisData(DroData data)
        {
            // Snail data present means a move is in progress on this axis.
            if (data != null && data.SnailData != null)
            {
                // Remaining distance arrives in raw device units and is converted to microns.
                _RemainingDistance = data.SnailData.RemainingDistance.M8RawToMicrons();
                this.RaisePropertyChanged(nameof(RemainingDistance));

                SetProgress(data.SnailData.PercentageU8);

                _Running = true;
                this.RaisePropertyChanged(nameof(Running));
            }
            else
            {
                // Without snail data the move counts as finished: remaining distance 0, progress
                // 100 percent, not running.
                _RemainingDistance = 0;
                SetProgress(255);
                this.RaisePropertyChanged(nameof(RemainingDistance));

                _Running = false;
                this.RaisePropertyChanged(nameof(Running));
            }
            
        }
    }
}
