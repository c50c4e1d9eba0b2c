using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Obvavia.Motion2
{
    /// <summary>
    /// Sequential layout with Pack = 1 keeps fields in declaration order with no padding when the
    /// type is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class M2ControlSettings
    {
        /// <summary>
        /// The parameter order differs from the declaration order: ReverseMultiUseWheel comes last
        /// here but is declared before SlowScale, and the layout follows the declarations.
        /// </summary>
        public M2ControlSettings(Motion8.PplMap map, bool reverseX, bool reverseY, bool reverseZ, double? slowScale, double? fastScale, double? joystickDeadzone, double? joystickNormalScale, double? joystickPressedScale, bool reverseMultiUseWheel)
        {
            Map = map;
            ReverseX = reverseX;
            ReverseY = reverseY;
            ReverseZ = reverseZ;
            SlowScale = slowScale;
            FastScale = fastScale;
            JoystickDeadzone = joystickDeadzone;
            JoystickNormalScale = joystickNormalScale;
            JoystickPressedScale = joystickPressedScale;
            ReverseMultiUseWheel = reverseMultiUseWheel;
        }

        public Motion8.PplMap Map { get; set; }
        public bool ReverseX { get; set; }
        public bool ReverseY { get; set; }
        public bool ReverseZ { get; set; }
        public bool ReverseMultiUseWheel { get; set; }
        public double? SlowScale { get; set; }
        public double? FastScale { get; set; }
        public double? JoystickDeadzone { get; set; }
        public double? JoystickNormalScale { get; set; }
        public double? JoystickPressedScale { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Map: {0}\n", Map);
            sb.AppendFormat("Reverse X: {0}\n", ReverseX);
            sb.AppendFormat("Reverse Y: {0}\n", ReverseY);
            sb.AppendFormat("Reverse Z: {0}\n", ReverseZ);
            sb.AppendFormat("Slow Scale: {0}\n", SlowScale);
            sb.AppendFormat("Fast Scale: {0}\n", FastScale);
            sb.AppendFormat("Joystick Deadzone: {0}\n", JoystickDeadzone);
            sb.AppendFormat("Joystick Normal Scale: {0}\n", JoystickNormalScale);
            sb.AppendFormat("Joystick Pressed Scale: {0}\n", JoystickPressedScale);

            return sb.ToString();
        }
    }

    /// <summary>
    /// Marshals as two ushorts, Run then Standby, four bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class M2Currents
    {
        private ushort _Run;
        private ushort _Standby;
        public M2Currents(ushort run, ushort standby)
        {
            _Run = run;
            _Standby = standby;
        }

        public ushort Run
        {
            get
            {
                return _Run;
            }
            set
            {
                _Run = value;
            }
        }
        public ushort Standby
        {
            get
            {
                return _Standby;
            }
            set
            {
                _Standby = value;
            }
        }

        public override string ToString()
        {
            return string.Format("Run: {0}, Standby: {1}", _Run, _Standby);
        }
    }

    public class M2DeviceSettings
    {
        /// <summary>
        /// Only code in this assembly can construct it, although every property can be set
        /// publicly.
        /// </summary>
        internal M2DeviceSettings() { }
        public DeviceType? DeviceType { get; set; }
        public DeviceType? DeviceSubType { get; set; }
        public string Description { get; set; }
        public double? TopSpeed { get; set; }
        public double? Acceleration { get; set; }
        public double? TopSpeedZ { get; set; }
        public double? AccelerationZ { get; set; }
        public M2Currents XCurrents { get; set; }
        public M2Currents YCurrents { get; set; }
        public M2Currents ZCurrents { get; set; }
        public M2Currents ACurrents { get; set; }
        public ushort XUStep { get; set; }
        public ushort YUStep { get; set; }
        public ushort ZUStep { get; set; }
        public ushort AUStep { get; set; }
        public ushort XScale { get; set; }
        public ushort YScale { get; set; }
        public ushort ZScale { get; set; }
        public ushort AScale { get; set; }
        public bool ReverseX { get; set; }
        public bool ReverseY { get; set; }
        public bool ReverseZ { get; set; }
        public bool ReverseA { get; set; }
        public M2ControlSettings ControlSettings { get; set; }
        public M2ObjectiveSettings ObjectiveSettings { get; set; }

        /// <summary>
        /// A null nullable value or a null nested setting prints as empty text after its label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("Device Type: {0}", DeviceType.ToString()));
            sb.AppendLine(string.Format("Device Sub Type: {0}", DeviceSubType.ToString()));
            sb.AppendLine(string.Format("Description: {0}", Description));
            sb.AppendLine(string.Format("Top Speed: {0}", TopSpeed));
            sb.AppendLine(string.Format("Acceleration: {0}", Acceleration));
            sb.AppendLine(string.Format("Top Speed Z: {0}", TopSpeedZ));
            sb.AppendLine(string.Format("Acceleration Z: {0}", AccelerationZ));
            sb.AppendLine(string.Format("X Currents: {0}", XCurrents));
            sb.AppendLine(string.Format("Y Currents: {0}", YCurrents));
            sb.AppendLine(string.Format("Z Currents: {0}", ZCurrents));
            sb.AppendLine(string.Format("A Currents: {0}", ACurrents));
            sb.AppendLine(string.Format("X UStep: {0}", XUStep));
            sb.AppendLine(string.Format("Y UStep: {0}", YUStep));
            sb.AppendLine(string.Format("Z UStep: {0}", ZUStep));
            sb.AppendLine(string.Format("A UStep: {0}", AUStep));
            sb.AppendLine(string.Format("X Scale: {0}", XScale));
            sb.AppendLine(string.Format("Y Scale: {0}", YScale));
            sb.AppendLine(string.Format("Z Scale: {0}", ZScale));
            sb.AppendLine(string.Format("A Scale: {0}", AScale));
            sb.AppendLine(string.Format("Reverse X: {0}", ReverseX));
            sb.AppendLine(string.Format("Reverse Y: {0}", ReverseY));
            sb.AppendLine(string.Format("Reverse Z: {0}", ReverseZ));
            sb.AppendLine(string.Format("Reverse A: {0}", ReverseA));
            sb.AppendLine(string.Format("Control Settings: {0}", ControlSettings));
            sb.AppendLine(string.Format("Objective Settings: {0}", ObjectiveSettings));

            return sb.ToString();
        }
    }

    public class M2JoystickRange
    {
        private Xyz<int> _Min;
        private Xyz<int> _Max;
        public M2JoystickRange(Xyz<int> min, Xyz<int> max)
        {
            _Min = min;
            _Max = max;
        }

        public Xyz<int> Min
        {
            get
            {
                return _Min;
            }
            set
            {
                _Min = value;
            }
        }
        public Xyz<int> Max
        {
            get
            {
                return _Max;
            }
            set
            {
                _Max = value;
            }
        }

        public override string ToString()
        {
            return string.Format("Min: ({0}), Max: ({1})", _Min, _Max);
        }
    }

    public class M2JoystickScales
    {
        private double _NormalScale;
        private double _PressedScale;
        public M2JoystickScales(double normal, double pressed)
        {
            _NormalScale = normal;
            _PressedScale = pressed;
        }

        public double NormalScale
        {
            get
            {
                return _NormalScale;
            }
            set
            {
                _NormalScale = value;
            }
        }
        public double PressedScale
        {
            get
            {
                return _PressedScale;
            }
            set
            {
                _PressedScale = value;
            }
        }

        public override string ToString()
        {
            return string.Format("{0},{1}", _NormalScale, _PressedScale);
        }
    }

    public class M2ObjectiveSettings
    {
        public M2ObjectiveSettings(string description1, string description2, double? speed, int? liftDistance, int? displacementDistance)
        {
            this.Description1 = description1;
            this.Description2 = description2;
            this.Speed = speed;
            this.LiftDistance = liftDistance;
            this.DisplacementDistance = displacementDistance;
        }

        public string Description1 { get; set; }
        public string Description2 { get; set; }
        public double? Speed { get; set; }
        public int? LiftDistance { get; set; }
        public int? DisplacementDistance { get; set; }

        public override string ToString()
        {
            return string.Format("Description1: {0}, Description2: {1}, Speed: {2}, LiftDistance: {3}, DisplacementDistance: {4}", Description1, Description2, Speed, LiftDistance, DisplacementDistance);
        }
    }

    /// <summary>
    /// Holds the per-axis scale and offset that M2StoredPoint uses to convert coordinates. A scale
    /// must be non-zero before a position is set through it.
    /// </summary>
    public class M2PositionInfo
    {
        private ushort _XScale;
        private ushort _YScale;
        private ushort _ZScale;
        private ushort _AScale;
        private int _XOffset;
        private int _YOffset;
        private int _ZOffset;
        private int _AOffset;
        private int _Hash;

        public M2PositionInfo(ushort xScale, ushort yScale, ushort zScale, ushort aScale, int xOffset, int yOffset, int zOffset, int aOffset, int hash)
        {
            _XScale = xScale;
            _YScale = yScale;
            _ZScale = zScale;
            _AScale = aScale;
            _XOffset = xOffset;
            _YOffset = yOffset;
            _ZOffset = zOffset;
            _AOffset = aOffset;
            _Hash = hash;
        }

        public ushort XScale
        {
            get
            {
                return _XScale;
            }
            set
            {
                _XScale = value;
            }
        }

        public ushort YScale
        {
            get
            {
                return _YScale;
            }
            set
            {
                _YScale = value;
            }
        }

        public ushort ZScale
        {
            get
            {
                return _ZScale;
            }
            set
            {
                _ZScale = value;
            }
        }

        public ushort AScale
        {
            get
            {
                return _AScale;
            }
            set
            {
                _AScale = value;
            }
        }

        public int XOffset
        {
            get
            {
                return _XOffset;
            }
            set
            {
                _XOffset = value;
            }
        }

        public int YOffset
        {
            get
            {
                return _YOffset;
            }
            set
            {
                _YOffset = value;
            }
        }

        public int ZOffset
        {
            get
            {
                return _ZOffset;
            }
            set
            {
                _ZOffset = value;
            }
        }

        public int AOffset
        {
            get
            {
                return _AOffset;
            }
            set
            {
                _AOffset = value;
            }
        }

        public int Hash
        {
            get
            {
                return _Hash;
            }
            set
            {
                _Hash = value;
            }
        }

        public override string ToString()
        {
            return string.Format("XScale: {0}, YScale: {1}, ZScale: {2}, AScale: {3}, XOffset: {4}, YOffset: {5}, ZOffset: {6}, AOffset: {7}, Hash: {8}", _XScale, _YScale, _ZScale, _AScale, _XOffset, _YOffset, _ZOffset, _AOffset, _Hash);
        }
    }

    /// <summary>
    /// Both values are fixed at construction and there are no setters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public class M2SauronData
    {
        private readonly byte _State;
        private readonly byte _Posiion;

        public M2SauronData(byte state, byte position)
        {
            _State = state;
            _Posiion = position;
        }

        public byte State
        {
            get
            {
                return _State;
            }
        }

        public byte Position
        {
            get
            {
                return _Posiion;
            }
        }

        public override string ToString()
        {
            return string.Format("State: {0}, Position: {1}", _State, _Posiion);
        }
    }

    /// <summary>
    /// X, Y and Z are stored in internal units. The Position properties present them through the
    /// attached M2PositionInfo when there is one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public class M2StoredPoint : INotifyPropertyChanged
    {
        private String _Name;
        private int _Id;
        private int _X;
        private int _Y;
        private int _Z;
        private byte _CategoryId;
        private int _Hash;
        private M2PositionInfo _Info;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PositionInfo starts null here, so positions read as raw internal values until info is
        /// attached.
        /// </summary>
        public M2StoredPoint() { }

        public M2StoredPoint(int id, int x, int y, int z, int hash, M2PositionInfo info)
        {
            _Id = id;
            _X = x;
            _Y = y;
            _Z = z;
            _Hash = hash;
            _Info = info;
        }

        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
                OnPropertyChanged("Id");
            }
        }

        /// <summary>
        /// Only the internal value is stored. With no PositionInfo this equals it; otherwise it is
        /// derived from it.
        /// </summary>
        public int PositionX
        {
            get
            {
                if (_Info == null)
                    return InternalPositionX;
                else
                    return CalculatePosition(InternalPositionX, _Info.XOffset, _Info.XScale);
            }
            // The write goes through InternalPositionX so the change events for both properties
            // fire.
            set
            {
                if (_Info == null)
                    InternalPositionX = value;
                else
                    InternalPositionX = CalculateInternalPosition(value, _Info.XOffset, _Info.XScale);
            }
        }
        public int PositionY
        {
            get
            {
                if (_Info == null)
                    return InternalPositionY;
                else
                    return CalculatePosition(InternalPositionY, _Info.YOffset, _Info.YScale);
            }
            set
            {
                if (_Info == null)
                    InternalPositionY = value;
                else
                    InternalPositionY = CalculateInternalPosition(value, _Info.YOffset, _Info.YScale);
            }
        }
        public int PositionZ
        {
            get
            {
                if (_Info == null)
                    return InternalPositionZ;
                else
                    return CalculatePosition(InternalPositionZ, _Info.ZOffset, _Info.ZScale);
            }
            set
            {
                if (_Info == null)
                    InternalPositionZ = value;
                else
                    InternalPositionZ = CalculateInternalPosition(value, _Info.ZOffset, _Info.ZScale);
            }
        }

        public int InternalPositionX
        {
            get
            {
                return _X;
            }
            // PositionX is raised as well because it is derived from this value.
            set
            {
                _X = value;
                OnPropertyChanged("InternalPositionX");
                OnPropertyChanged("PositionX");
            }
        }
        public int InternalPositionY
        {
            get
            {
                return _Y;
            }
            set
            {
                _Y = value;
                OnPropertyChanged("InternalPositionY");
                OnPropertyChanged("PositionY");
            }
        }
        public int InternalPositionZ
        {
            get
            {
                return _Z;
            }
            set
            {
                _Z = value;
                OnPropertyChanged("InternalPositionZ");
                OnPropertyChanged("PositionZ");
            }
        }
        /// <summary>
        /// This is a plain auto-property and raises no PropertyChanged, unlike the properties
        /// around it.
        /// </summary>
        public byte CategoryId { get; set; }
        public int Hash
        {
            get
            {
                return _Hash;
            }
            set
            {
                _Hash = value;
                OnPropertyChanged("Hash");
            }
        }
        public M2PositionInfo PositionInfo
        {
            get
            {
                return _Info;
            }
            // This goes through UpdatePositionInfo so bound Position values refresh. The stored
            // internal coordinates stay the same, so the visible positions move with the new scale
            // and offset.
            set
            {
                this.UpdatePositionInfo(value);
            }

        }

        /// <summary>
        /// Callers pass names explicitly because most of them raise events for properties other
        /// than the calling one. With no subscribers this does nothing.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// This replaces the info only. The internal coordinates are not recomputed.
        /// </summary>
        public void UpdatePositionInfo(M2PositionInfo info)
        {
            _Info = info;
            this.OnPropertyChanged("PositionX");
            this.OnPropertyChanged("PositionY");
            this.OnPropertyChanged("PositionZ");
        }

        /// <summary>
        /// Position is scale times internal minus offset. Scale 4, offset 10 and internal 8 give 32
        /// - 10 = 22. The arithmetic is int, so a large product wraps in an unchecked context.
        /// </summary>
        private static int CalculatePosition(int internalPosition, int offset, ushort scale)
        {
            return (scale * internalPosition) - offset;
        }

        /// <summary>
        /// Integer division truncates toward zero, so a round trip can drift. With scale 4 and
        /// offset 10, setting 23 stores (23 + 10) / 4 = 8, which reads back as 22. A scale of 0
        /// throws DivideByZeroException.
        /// </summary>
        private static int CalculateInternalPosition(int position, int offset, ushort scale)
        {
            return (position + offset) / scale;
        }

        /// <summary>
        /// This prints the stored internal coordinates, not the scaled positions.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Id: {0}, X: {1}, Y: {2}, Z: {3}, Hash: {4}", this._Id, this._X, this._Y, this._Z, this._Hash);
        }
    }
}
