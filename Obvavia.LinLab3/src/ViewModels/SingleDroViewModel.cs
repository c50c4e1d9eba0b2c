using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System;
using System.Linq;
using System.Reactive;
using System.Text;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// View model for the single DRO user control
    /// </summary>
    public class SingleDroViewModel : ViewModelBase
    {
        // private backing fields for the properties listed below
        private Axis _Axis;
        /// <summary>
        /// Display model for one axis readout: limits, position in microns, position bar fraction,
        /// optional angle and a zero button.
        /// </summary>
        private string _AxisLabel;
        private bool _LowerLimit;
        private bool _UpperLimit;
        private bool _PositionIndicatorVisible;
        private double _PositionIndicator;
        private double _Position;
        private bool _HasAngle;
        private double _Angle;

        // Private action fields
        private Action _ZeroAction;

        /// <summary>
        /// Public constructor
        /// </summary>
        public SingleDroViewModel()
        {
            _Axis = Axis.X;
            AxisLabel = "X"; // string
            _LowerLimit = false;
            // Upper limit starts set and the bar starts half full until the first Update arrives.
            _UpperLimit = true;
            _PositionIndicatorVisible = true;
            _PositionIndicator = 0.5;
            _Position = 0;
            _HasAngle = false;
            _Angle = 0;

            ZeroCommand = ReactiveCommand.Create(ZeroCommandMethod);
        }

        /// <summary>
        /// Gets or sets the motion 8 axis
        /// </summary>
        public Axis Axis 
        { 
            get => _Axis;
            set => this.RaiseAndSetIfChanged(ref _Axis, value);
        }

        /// <summary>
        /// Gets or sets the axis label
        /// </summary>
        public string AxisLabel 
        { 
            get => _AxisLabel;
            set => this.RaiseAndSetIfChanged(ref _AxisLabel, value);
        }

        /// <summary>
        /// gets or sets the lower limit flag
        /// </summary>
        public bool LowerLimit 
        { 
            get => _LowerLimit;
            set => this.RaiseAndSetIfChanged(ref _LowerLimit, value);
        }

        /// <summary>
        /// gets or sets the upper limit flag
        /// </summary>
        public bool UpperLimit 
        { 
            get => _UpperLimit;
            set => this.RaiseAndSetIfChanged(ref _UpperLimit, value);
        }

        /// <summary>
        /// gets or sets whether the position indicator 
        /// should be visible
        /// </summary>
        public bool PositionIndicatorVisible 
        { 
            get => _PositionIndicatorVisible;
            set => this.RaiseAndSetIfChanged(ref _PositionIndicatorVisible, value);
        }

        /// <summary>
        /// Gets or sets the fraction of the indicator made of
        /// material above it, from 0.0 to 1.0
        /// </summary>
        public double PositionIndicator 
        { 
            get => _PositionIndicator;
            set => this.RaiseAndSetIfChanged(ref _PositionIndicator, value);
        }
        
        /// <summary>
        /// gets or sets the position
        /// </summary>
        public double Position 
        {
            get => _Position;
            set => this.RaiseAndSetIfChanged(ref _Position, value);
        }

        /// <summary>
        /// gets or sets whether the angle exists
        /// </summary>
        public bool HasAngle 
        {
            get => _HasAngle;
            set => this.RaiseAndSetIfChanged(ref _HasAngle, value);
        }

        /// <summary>
        /// gets or sets the angle
        /// </summary>
        public double Angle 
        {
            get => _Angle;
            set => this.RaiseAndSetIfChanged(ref _Angle, value);
        }

        /// <summary>
        /// Gets the angle as a string
        /// </summary>
        public string AngleString => string.Format(DynamicResource.GetString("SingleDro_AtAngle"), Angle);

        /// <summary>
        /// The Zero Button Command
        /// </summary>
        public ReactiveCommand<Unit, Unit> ZeroCommand { get; }

        /// <summary>
        /// Updates the UI with the most recent DRO data
        /// </summary>
        /// <param name="data"></param>
        public void Update(DroData? data)
        {
            // A null sample leaves every displayed value unchanged.
            if (data == null)
            {
                return;
            }

            LowerLimit = data.LowerLimit;
            UpperLimit = data.UpperLimit;

            PositionIndicatorVisible = data.HasPositionIndicators;

            Position = data.Position.M8RawToMicrons();

            ushort adc = data.Adc;

            // Clamp the ADC value to the range [625, 3750]
            if (adc < 625)
            {
                adc = 625;
            }
            else if (adc > 3750)
            {
                adc = 3750;
            }
            // Subtracting only after the clamp keeps the ushort from wrapping below zero.
            adc -= 625;

            // Normalize the value to the range [0, 1]
            PositionIndicator = adc / 3125.0;

            HasAngle = data.HasAngle;

            // AngleString is computed, so it needs its own change notice whenever Angle really
            // changes.
            if (data.Angle != Angle)
            {
                Angle = data.Angle;
                this.RaisePropertyChanged(nameof(AngleString));
            }
        }

        /// <summary>
        /// Sets the action to take when the user clicks the zero button
        /// </summary>
        /// <param name="action">Action to take</param>
        public void SetZeroAction(Action action)
        {
            _ZeroAction = action;
        }

        /// <summary>
        /// Does nothing until SetZeroAction has supplied an action.
        /// </summary>
        private void ZeroCommandMethod()
        {
            _ZeroAction?.Invoke();
        }
    }
}
