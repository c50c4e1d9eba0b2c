/*
 * Drives a single-axis snail move on a motion device from user-entered distance and velocity
 * strings. The setters parse and validate these strings, and the validity flags gate the Play and
 * Update Speed commands. Play scales both values to hundredths, records the start position, starts
 * the move and starts a 200 ms timer. Each timer tick polls the remaining distance to refresh
 * progress and the running state. The axis chosen at Play is kept in _RunningAxis, and the scaled
 * distance in _RawMoveDistance, and the later commands and the progress math read both of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvavia.LinLab3.Util;

using System.Reactive;
using System.Timers;

using ReactiveUI;
using Avalonia.Data;
using Obvavia.Motion8.Utils;
using Obvavia.Motion8;

namespace Obvavia.LinLab3.ViewModels
{
    public class M2SnailModeViewModel : ViewModelBase
    {
        Obvavia.Motion2.Motion2Device _Device;

        bool _VelocityValid;
        double _Velocity;
        bool _MoveDistanceValid;
        double _MoveDistance;
        /// <summary>
        /// Move distance in hundredths as sent to the device; SetProgress uses it as the
        /// denominator.
        /// </summary>
        int _RawMoveDistance;
        double _RemainingDistance;

        double _Progress;
        double _RawProgress;


        int _AxisSelectedIndex;
        StringValuePair<Axis>[] _AxesList;

        /// <summary>
        /// Axis captured when Play is pressed; the timer, speed updates and position restore all
        /// act on it, not on the current selection.
        /// </summary>
        Axis? _RunningAxis;
        
        bool _Running;

        string _Title;

        /// <summary>
        /// Device position when the last Play started, or null for an axis other than X, Y, Z or A;
        /// each Play overwrites it.
        /// </summary>
        Xyza<int>? _StartPosition;

        Timer _Timer;

        /// <summary>
        /// Builds the commands and the poll timer without a device; the handlers check for a null
        /// device, so the commands then do nothing.
        /// </summary>
        public M2SnailModeViewModel() : base()
        {
            _Title = "";
            _VelocityValid = true;
            _MoveDistanceValid = true;

            // Play is enabled only while both text fields currently parse as valid.
            var validations = this.WhenAnyValue
                                    (
                                        x => x.VelocityValid,
                                        x => x.MoveDistanceValid,
                                        (vValid, dValid) =>
                                        {
                                            return (vValid && dValid);
                                        }
                                    );

            var VvalidationValid = this.WhenAnyValue(x => x.VelocityValid);


            _AxesList = new StringValuePair<Axis>[0];

            PlayPauseCommand = ReactiveCommand.Create(PlayPauseCommandMethod, validations);
            StopCommand = ReactiveCommand.Create(StopCommandMethod);
            PreviousPositionCommand = ReactiveCommand.Create(PreviousPositionCommandMethods);
            UpdateSpeedCommand = ReactiveCommand.Create(UpdateSpeedCommandMethods, VvalidationValid);

            _Timer = new Timer()
            {
                Interval = 200
                
            };

            _Timer.Elapsed += Update_Timer_Elapsed;

        }



        /// <summary>
        /// With a device, subscribes to setting changes and fills the axis list and title
        /// immediately.
        /// </summary>
        public M2SnailModeViewModel(Obvavia.Motion2.Motion2Device motion) : this()
        {
            _Device = motion;
            
            if(_Device != null)
            {
                _Device.SettingChanged += Motion8Device_SettingChanged;
                RefreshAxisList();
                ReloadTitle();
            }


        }

        public string Title
        {
            get { return _Title; }
            set { this.RaiseAndSetIfChanged(ref _Title, value); }
        }

        public bool Running
        {
            get { return _Running; }
        }

        public double Progress
        {
            get { return _Progress; }
        }

        public double RawProgress
        {
            get { return _RawProgress; }
        }



        public bool VelocityValid
        {
            get { return _VelocityValid; }
            set { this.RaiseAndSetIfChanged(ref _VelocityValid, value); }
        }
        
        public string Velocity
        {
            get { return _Velocity.ToString(); }
            set
            {
                // On bad input the flag goes false and the exception is thrown for the binding to
                // show; _Velocity keeps its previous value.
                if (double.TryParse(value, out double val))
                {
                    VelocityValid = true;
                    this.RaiseAndSetIfChanged(ref _Velocity, val);
                }
                else
                {
                    VelocityValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }



        public bool MoveDistanceValid
        {
            get { return _MoveDistanceValid; }
            set { this.RaiseAndSetIfChanged(ref _MoveDistanceValid, value); }
        }
        
        public string MoveDistance
        {
            get { return _MoveDistance.ToString(); }
            set
            {
                
                if (double.TryParse(value, out double val))
                {
                    // Negative distances are rejected, so the distance passed to the device is
                    // never below zero.
                    if(val < 0)
                    {
                        MoveDistanceValid = false;
                        throw new DataValidationException(DynamicResource.GetString("MustBePositiveMakeSpeedNegative"));
                    }

                    MoveDistanceValid = true;
                    this.RaiseAndSetIfChanged(ref _MoveDistance, val);
                }
                else
                {
                    MoveDistanceValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public double RemainingDistance
        {
            get { return _RemainingDistance; }
        }

        public StringValuePair<Axis>[] AxesList
        {
            get { return _AxesList; }
        }

        public int AxisSelectedIndex
        {
            get { return _AxisSelectedIndex; }
            set { this.RaiseAndSetIfChanged(ref _AxisSelectedIndex, value); }
        }

        public ReactiveCommand<Unit, Unit> UpdateSpeedCommand { get; }

        public ReactiveCommand<Unit, Unit> PlayPauseCommand { get; }

        public ReactiveCommand<Unit, Unit> StopCommand { get; }

        public ReactiveCommand<Unit, Unit> PreviousPositionCommand { get; }

        void SavePosition()
        {
            // Nothing is recorded without device state or a running axis, leaving any earlier
            // saved position in place.
            if (_Device != null && _Device.VolatileInfo != null && _RunningAxis.HasValue)
            {
                if (_RunningAxis == Axis.X || _RunningAxis == Axis.Y || _RunningAxis == Axis.Z || _RunningAxis == Axis.A)
                {
                    _StartPosition = _Device.VolatileInfo.Position;
                }
                else
                {
                    _StartPosition = null;
                }
            }
        }

        void GotoSavedPosition()
        {
            if (_Device != null && _Device.VolatileInfo != null && _RunningAxis.HasValue && _StartPosition != null)
            {
                // For a linear axis all three linear coordinates are restored in one absolute
                // move, not just the moved axis.
                if (_RunningAxis == Axis.X || _RunningAxis == Axis.Y || _RunningAxis == Axis.Z)
                {
                    _Device.AbsoluteXYZ(_StartPosition.X, _StartPosition.Y, _StartPosition.Z);

                }
                else if(_RunningAxis == Axis.A)
                {
                    _Device.AbsoluteA(_StartPosition.A);
                }
            }
        }


        private void ReloadTitle()
        {
            Title = WindowTitle.Get("Snail_Mode_Window", _Device);
            
        }

        /// <summary>
        /// Reloads the title only when the "Description" setting changes.
        /// </summary>
        private void Motion8_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                ReloadTitle();
            }
        }


        void PlayPauseCommandMethod()
        {
            if (_Device != null)
            {
                _RunningAxis = GetSelectedAxis();


                if (_RunningAxis.HasValue)
                {
                    // Scaling to hundredths uses Math.Round's default to-even rounding, so 12.345
                    // becomes 1234.5 and then 1234, while 2.5 becomes 250.
                    _RawMoveDistance = (int)Math.Round(_MoveDistance * 100.0);
                    int speed = (int)Math.Round(_Velocity * 100.0);

                    // The start position is taken before the move begins, so it reflects where the
                    // axis stood before this run.
                    SavePosition();

                    _Device.StartSnailMove(_RunningAxis.Value, _RawMoveDistance, speed);

                    _Timer.Start();
                    
                }
            }
        }

        void StopCommandMethod()
        {
            if (_Device != null)
            {
                // Stops the device move and the polling; the last progress and remaining values
                // stay displayed.
                _Device.SnailStop();
                _Timer.Stop();

            }
        }

        void PreviousPositionCommandMethods()
        {
            if (_Device != null)
            {
                GotoSavedPosition();
            }
        }


        void UpdateSpeedCommandMethods()
        {
            // Changes speed only on the axis captured at Play, using the same hundredths scaling.
            if (_Device != null && _RunningAxis.HasValue)
            {
                int speed = (int)Math.Round(_Velocity * 100.0);
                _Device.SetSnailSpeed(_RunningAxis.Value, speed);
            }
        }


        void RefreshAxisList()
        {
            if (_Device != null)
            {
                if (_Device.DeviceType.HasValue)
                {
                    List<StringValuePair<Axis>> axes = new List<StringValuePair<Axis>>();
                    axes.Add(new StringValuePair<Axis>(Axis.X.ToString(), Axis.X));
                    axes.Add(new StringValuePair<Axis>(Axis.Y.ToString(), Axis.Y));
                    axes.Add(new StringValuePair<Axis>(Axis.Z.ToString(), Axis.Z));

                    // X, Y and Z are always offered; A is added only when the device type reports
                    // a manipulator.
                    if (_Device.DeviceType.Value.IsManipulator())
                    {
                        axes.Add(new StringValuePair<Axis>(Axis.A.ToString(), Axis.A));
                    }

                    _AxesList = axes.ToArray();

                    // The list change is raised before the index is reset so the selection refers
                    // to the new entries.
                    this.RaisePropertyChanged(nameof(AxesList));
                    AxisSelectedIndex = 0;
            }
            }
        }

        Axis? GetSelectedAxis()
        {
            Axis? axis = null;

            int i = AxisSelectedIndex;

            // An out-of-range index such as -1 gives null, and Play then does nothing.
            if(i >= 0 && i < _AxesList.Length)
            {
                axis = _AxesList[i].Value;
            }
            
            return axis;          

        }

        /// <summary>
        /// Progress is the completed fraction of the move, e.g. a move of 1000 with 250 remaining
        /// gives 0.75 and 75. Running turns false only when Progress is exactly 100, that is, when
        /// nothing remains. This is double division, so a zero move distance yields NaN or infinity
        /// rather than an exception.
        /// </summary>
        private void SetProgress(int distance)
        {
            _RawProgress = ((double)(_RawMoveDistance - distance)) / ((double)_RawMoveDistance);
            _Progress = (_RawProgress * 100.0);
            this.RaisePropertyChanged(nameof(Progress));
            this.RaisePropertyChanged(nameof(RawProgress));

            if(_Progress == 100.0)
            {
                _Running = false;
                this.RaisePropertyChanged(nameof(Running));
            }
            else
            {
                _Running = true;
                this.RaisePropertyChanged(nameof(Running));
            }
        }

        /// <summary>
        /// With snail data, updates the remaining distance in microns and marks the move running;
        /// without it, zeroes the remaining distance and marks it not running.
        /// </summary>
        private void ProcessNewAxisData(DroData data)
        {
            if (data != null && data.SnailData != null)
            {
                _RemainingDistance = data.SnailData.RemainingDistance.M8RawToMicrons();
                this.RaisePropertyChanged(nameof(RemainingDistance));
                SetProgress(data.SnailData.PercentageU8);


                _Running = true;
                this.RaisePropertyChanged(nameof(Running));
            }
            else
            {
                _RemainingDistance = 0.0;
                SetProgress(255);
                this.RaisePropertyChanged(nameof(RemainingDistance));

                _Running = false;
                this.RaisePropertyChanged(nameof(Running));
            }
        }

        private void Update_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers fires on pool threads, so the timer is stopped for the whole handler
            // to keep polls from overlapping.
            _Timer.Stop();
            try
            {
                if (_Device != null && _RunningAxis.HasValue)
                {
                    int? remaining = _Device.GetSnailRemaining(_RunningAxis.Value);

                    if (remaining.HasValue)
                    {
                        // The displayed remaining distance is the polled value, converted to
                        // microns.
                        _RemainingDistance = remaining.Value.M8RawToMicrons();
                        this.RaisePropertyChanged(nameof(RemainingDistance));
                        SetProgress(remaining.Value);
                    }

                }
            }
            catch (Exception)
            {
                
            }
            // Restarted unconditionally, so polling continues after the move finishes until Stop
            // is pressed.
            _Timer.Start();


        }

        private void Motion8Device_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // Rebuilds the axis list when the "DeviceType" setting changes, which also resets the
            // selection to the first axis.
            if (e.Setting.Equals("DeviceType"))
            {
                RefreshAxisList();
            }
        }
    }
}
