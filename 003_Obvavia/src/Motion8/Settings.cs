using Obvavia.JH.Motion8;

using System.Runtime.CompilerServices;

namespace Obvavia.Motion8
{
    /// <summary>
    /// Holds three ushort readings, for the zero, minus 90 and plus 90 positions.
    /// </summary>
    public class AngleCalibration
    {
        public AngleCalibration()
        {

        }

        public AngleCalibration(ushort zero, ushort m90, ushort p90)
        {
            Zero = zero;
            M90 = m90;
            P90 = p90;
        }

        public ushort Zero { get; set; }
        public ushort M90 { get; set; }
        public ushort P90 { get; set; }
    } // End class AngleCalibration

    /// <summary>
    /// Angle is only meaningful when HasAngle is true.
    /// </summary>
    public class AngleData
    {
        private readonly bool _HasAngle;
        private readonly float _Angle;

        internal AngleData(bool hasAngle, float angle)
        {
            _HasAngle = hasAngle;
            _Angle = angle;
        }

        public bool HasAngle => _HasAngle;

        public float Angle => _Angle;

    }

    /// <summary>
    /// One immutable value per axis: X, Y, Z, A, C, O and F.
    /// </summary>
    public class AxesValues<T>
    {
        public T X { get; }
        public T Y { get; }
        public T Z { get; }
        public T A { get; }
        public T C { get; }
        public T O { get; }
        public T F { get; }

        public AxesValues(T x, T y, T z, T a, T c, T o, T f)
        {
            X = x;
            Y = y;
            Z = z;
            A = a;
            C = c;
            O = o;
            F = f;
        }
    }

    /// <summary>
    /// Device and Axis identify the axis and cannot be changed; every other field is mutable.
    /// </summary>
    public class AxisSettings
    {
        public Device Device { get; }

        public Axis Axis { get; }

        public ushort RunCurrent { get; set; }

        public ushort StandbyCurrent { get; set; }

        public uint ReduceCurrentTime { get; set; }

        public ushort ReduceCurrentSlope { get; set; }

        public ushort UStep { get; set; }

        public AngleResolution AngleResolution { get; set; }

        public AxisType AxisType { get; set; }

        public Axis VirtualComponent1 { get; set; }

        public Axis VirtualComponent2 { get; set; }

        public Axis VirtualAngleSource { get; set; }

        public bool UseFixedAngle { get; set; }

        public double FixedAngle { get; set; }

        public bool ReverseUnits { get; set; }

        public bool FlipVirtual { get; set; }

        public bool AllowNegativeAngle { get; set; }

        public AxisSettings(Device device, Axis axis, ushort runCurrent, ushort standbyCurrent, uint reduceCurrentTime, ushort reduceCurrentSlope, ushort ustep, AngleResolution angleResolution, AxisType axisType, Axis virtualComponent1, Axis virtualComponent2,
            Axis virtualAxisSource, bool useFixedAngle, double fixedAngle, bool reverseUnits, bool flipVirtual, bool allowNegativeAngles)
        {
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
            VirtualAngleSource = virtualAxisSource;
            UseFixedAngle = useFixedAngle;
            FixedAngle = fixedAngle;
            ReverseUnits = reverseUnits;
            FlipVirtual = flipVirtual;
            AllowNegativeAngle = allowNegativeAngles;
        }
    }

    public class BobData
    {
        private readonly ushort _Adc;
        private readonly BobLimitMode _LimitMode;
        private readonly byte _State;

        public BobData(ushort adc, byte limitMode, byte state)
        {
            _Adc = adc;
            _LimitMode = (BobLimitMode)limitMode;
            _State = state;
        }

        public ushort Adc => _Adc;

        public BobLimitMode LimitMode => _LimitMode;

        public byte State => _State;
    }

    public class BobLimitModeChangedEventArgs : EventArgs
    {
        public BobLimitModeChangedEventArgs(BobLimitMode[] bobLimitModes)
        {
            BobLimitModes = bobLimitModes;
        }

        public BobLimitMode[] BobLimitModes { get; }
    }

    /// <summary>
    /// Two maps are equal when channel, device and axis all match. The hash code is built from the
    /// same three values, so a map works as a dictionary key.
    /// </summary>
    public class ChannelMap : IEquatable<ChannelMap>
    {
        private readonly BobChannel _Channel;
        private readonly Device _Device;
        private readonly Axis _Axis;

        public ChannelMap(BobChannel channel, Device device, Axis axis)
        {
            _Channel = channel;
            _Device = device;
            _Axis = axis;
        }

        public BobChannel Channel => _Channel;

        public Device Device => _Device;

        public Axis Axis => _Axis;

        public override bool Equals(object? obj) => Equals(obj as ChannelMap);

        public bool Equals(ChannelMap? other)
        {
            if (other is null)
            {
                return false;
            }

            return other.Channel == Channel && other.Device == Device && other.Axis == Axis;
        }

        public override int GetHashCode() => (Channel, Device, Axis).GetHashCode();

        /// <summary>
        /// Two null maps compare equal, and a null map never equals a non-null one.
        /// </summary>
        public static bool operator ==(ChannelMap lhs, ChannelMap rhs)
        {
            if (lhs is null)
            {
                if (rhs is null)
                {
                    return true;
                }

                return false;
            }

            return lhs.Equals(rhs);
        }

        public static bool operator !=(ChannelMap lhs, ChannelMap rhs) => !(lhs == rhs);
    }

    public class ControlSettings
    {
        /// <summary>
        /// Device cannot be changed after construction; every other field can be changed.
        /// </summary>
        public ControlSettings(Device device, PplMap map, PplMap reeyeemap, bool reverseX, bool reverseY, bool reverseZ, float slowScale, float fastScale, int velocityButtonSlowSpeed, int velocityButtonFastSpeed)
        {
            Device = device;
            Map = map;
            ReeYeeMap = reeyeemap;
            ReverseX = reverseX;
            ReverseY = reverseY;
            ReverseZ = reverseZ;
            SlowScale = slowScale;
            FastScale = fastScale;
            VelocityButtonSlowSpeed = velocityButtonSlowSpeed;
            VelocityButtonFastSpeed = velocityButtonFastSpeed;
        }

        public Device Device { get; }

        public PplMap Map { get; set; }

        public PplMap ReeYeeMap { get; set; }

        public bool ReverseX { get; set; }

        public bool ReverseY { get; set; }

        public bool ReverseZ { get; set; }

        public float SlowScale { get; set; }

        public float FastScale { get; set; }

        public int VelocityButtonSlowSpeed { get; set; }

        public int VelocityButtonFastSpeed { get; set; }

        /// <summary>
        /// Produces one "Name: value" line per field, each ending in "\n".
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendFormat("Device: {0}\n", Device);
            sb.AppendFormat("Map: {0}\n", Map);
            sb.AppendFormat("ReeYeeMap: {0}\n", ReeYeeMap);
            sb.AppendFormat("Reverse X: {0}\n", ReverseX);
            sb.AppendFormat("Reverse Y: {0}\n", ReverseY);
            sb.AppendFormat("Reverse Z: {0}\n", ReverseZ);
            sb.AppendFormat("Slow Scale: {0}\n", SlowScale);
            sb.AppendFormat("Fast Scale: {0}\n", FastScale);
            sb.AppendFormat("Velocity Button Slow Speed: {0}\n", VelocityButtonSlowSpeed);
            sb.AppendFormat("Velocity Button Fast Speed: {0}\n", VelocityButtonFastSpeed);

            return sb.ToString();
        }
    }
}
