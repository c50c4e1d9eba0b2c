/*
 * Holds the configuration of one axis of one device: run and standby current, current reduction
 * time and slope, UStep, angle resolution, axis type, the virtual-axis links and the angle and
 * direction flags. Device and Axis identify the owner and are fixed at construction. Every other
 * value is a plain settable property with no range check, so whatever is assigned is stored as
 * given.
 */
namespace Obvavia.Motion8 {
    public class AxisSettings {

        /// <summary>
        /// Device and Axis are get-only, so the owning axis can't change after construction; every
        /// property below can.
        /// </summary>
        public Device Device { get; }
        public Axis Axis { get; }

        public ushort RunCurrent { get; set; }
        public ushort StandbyCurrent { get; set; }
        public uint ReduceCurrentTime { get; set; }
        public ushort ReduceCurrentSlope { get; set; }
        public ushort UStep { get; set; }
        public AngleResolution AngleResolution { get; set; }
        public AxisType AxisType { get; set; }
        /// <summary>
        /// VirtualComponent1, VirtualComponent2 and VirtualAngleSource each hold another Axis
        /// value; nothing here checks that they differ from Axis or from each other.
        /// </summary>
        public Axis VirtualComponent1 { get; set; }
        public Axis VirtualComponent2 { get; set; }
        public Axis VirtualAngleSource { get; set; }
        public bool UseFixedAngle { get; set; }
        public double FixedAngle { get; set; }

        public bool ReverseUnits { get; set; }

        public bool FlipVirtual { get; set; }
        public bool AllowNegativeAngle { get; set; }

        public AxisSettings(Device device, Axis axis, ushort runCurrent, ushort standbyCurrent,
            uint reduceCurrentTime, ushort reduceCurrentSlope, ushort ustep, AngleResolution angleResolution,
            AxisType axisType, Axis virtualComponent1, Axis virtualComponent2, Axis virtualAxisSource,
            bool useFixedAngle, double fixedAngle, bool reverseUnits, bool flipVirtual, bool allowNegativeAngles) {

            Device = device;
            Axis = axis;
            RunCurrent = runCurrent;
            StandbyCurrent = standbyCurrent;
            ReduceCurrentTime = reduceCurrentTime;
            ReduceCurrentSlope = reduceCurrentSlope;
            UStep = ustep;
            AngleResolution = angleResolution;
            AxisType = axisType;
            VirtualComponent1 = virtualComponent1;
            VirtualComponent2 = virtualComponent2;
            // The constructor's virtualAxisSource argument is stored here as VirtualAngleSource,
            // and allowNegativeAngles below becomes AllowNegativeAngle.
            VirtualAngleSource = virtualAxisSource;
            UseFixedAngle = useFixedAngle;
            FixedAngle = fixedAngle;
            ReverseUnits = reverseUnits;
            FlipVirtual = flipVirtual;
            AllowNegativeAngle = allowNegativeAngles;
        }
    }
}
