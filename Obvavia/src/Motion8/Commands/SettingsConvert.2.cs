/*
 * Decodes device reply payloads for settings into typed values, one method per setting. Each
 * method reads from a ReadInfo cursor that advances with every GetNext call, so the order of reads
 * is the wire layout. Many methods only forward to a shared ReadInfo decoder, and the setting they
 * represent is decided by which reply the caller passes in. Composite settings read a leading
 * device byte and then fixed-size fields. Descriptions read a device byte and treat the rest of
 * the payload as ASCII text.
 */
using Obvavia.Motion2;
using PrivoNex.USB;
using System;
using System.Collections.Generic;


namespace Obvavia.Motion8.Commands
{
    public class SettingsConvert
    {
        /// <summary>
        /// The class holds no state; each method only consumes bytes from the ReadInfo it is given.
        /// </summary>
        public DeviceValue<int> StepSize(ReadInfo read)
        {
            return read.GetDeviceValueInt32();
        }
        public DeviceValue<HomeInMode> HomeInMode(ReadInfo read)
        {
            return read.GetDeviceValueHomeInMode();
        }
        public DeviceAxisValue<ushort> RunCurrent(ReadInfo read)
        {
            return read.GetDeviceAxisValueUInt16();
        }
        /// <summary>
        /// This uses the same decoder as RunCurrent; the two differ only by the reply they are
        /// given.
        /// </summary>
        public DeviceAxisValue<ushort> StandbyCurrent(ReadInfo read)
        {
            return read.GetDeviceAxisValueUInt16();
        }
        public DeviceAxisValue<uint> ReduceCurrentTime(ReadInfo read)
        {
            return read.GetDeviceAxisValueUInt32();
        }
        public DeviceAxisValue<ushort> ReduceCurrentSlope(ReadInfo read)
        {
            return read.GetDeviceAxisValueUInt16();
        }
        public DeviceAxisValue<ushort> UStep(ReadInfo read)
        {
            return read.GetDeviceAxisValueUInt16();
        }
        public DeviceAxisValue<AngleResolution> AngleResolution(ReadInfo read)
        {
            return read.GetDeviceAxisValueAngleResolution();
        }
        public DeviceAxisValue<AxisType> AxisType(ReadInfo read)
        {
            return read.GetDeviceAxisValueAxisType();
        }
        /// <summary>
        /// VirtualComponent1, VirtualComponent2 and VirtualAngleSource all decode the same
        /// device-axis-plus-Axis shape.
        /// </summary>
        public DeviceAxisValue<Axis> VirtualComponent1(ReadInfo read)
        {
            return read.GetDeviceAxisValueAxis();
        }
        public DeviceAxisValue<Axis> VirtualComponent2(ReadInfo read)
        {
            return read.GetDeviceAxisValueAxis();
        }
        public DeviceAxisValue<Axis> VirtualAngleSource(ReadInfo read)
        {
            return read.GetDeviceAxisValueAxis();
        }
        public DeviceProfileValue<AxisFlags> ProfileAxisAssignment(ReadInfo read)
        {
            return read.GetDeviceProfileValueAxisFlags();
        }
        public DeviceProfileValue<double> TopSpeed(ReadInfo read)
        {
            return read.GetDeviceProfileValueDouble();
        }
        public DeviceProfileValue<double> Acceleration(ReadInfo read)
        {
            return read.GetDeviceProfileValueDouble();
        }
        public DeviceValue<DeviceType> DeviceType(ReadInfo read)
        {
            return read.GetDeviceValueDeviceType();
        }
        /// <summary>
        /// The first byte is the device, and every remaining byte is text. Encoding.ASCII turns
        /// bytes above 0x7F into '?'. Every NUL is removed, not only the trailing padding, so
        /// "AB\0C\0\0" becomes "ABC".
        /// </summary>
        public DeviceValue<string> Description(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            var bytes = read.GetRemainingData();
            string description = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

            return new DeviceValue<string>(device, description);
        }
        public DeviceValue<AxisFlags> AxesUsed(ReadInfo read)
        {
            return read.GetDeviceValueAxisFlags();
        }

        /// <summary>
        /// C# evaluates constructor arguments left to right, so each GetNext call reads the next
        /// field in payload order. The argument order must therefore match both the wire layout and
        /// the AxisSettings parameter list. Reordering any argument shifts every read after it.
        /// </summary>
        public AxisSettings AxisCombined(ReadInfo read)
        {
            return new AxisSettings((Device)read.GetNextByte(),
                (Axis)read.GetNextByte(),
                read.GetNextUInt16(),
                read.GetNextUInt16(),
                read.GetNextUInt32(),
                read.GetNextUInt16(),
                read.GetNextUInt16(),
                (AngleResolution)read.GetNextByte(),
                (AxisType)read.GetNextByte(),
                (Axis)read.GetNextByte(),
                (Axis)read.GetNextByte(),
                (Axis)read.GetNextByte(),
                read.GetNextBool(),
                read.GetNextDouble(),
                read.GetNextBool(),
                read.GetNextBool(),
                read.GetNextBool());
        }
        /// <summary>
        /// The layout is a device byte, a second raw byte, a one-byte axis mask and two doubles,
        /// read in that order through left-to-right argument evaluation.
        /// </summary>
        public ProfileSettings ProfileCombined(ReadInfo read)
        {
            return new ProfileSettings((Device)read.GetNextByte(),
                read.GetNextByte(),
                (AxisFlags)read.GetNextByte(),
                read.GetNextDouble(),
                read.GetNextDouble());
        }
        public DeviceValue<DeviceType> DeviceSubType(ReadInfo read)
        {
            return read.GetDeviceValueDeviceType();
        }
        /// <summary>
        /// The reply always holds exactly eight channel entries, each a device byte followed by an
        /// axis byte, for 16 bytes in all. The channel number comes from the loop counter, 0 to 7,
        /// not from the payload.
        /// </summary>
        public ChannelMap[] Map(ReadInfo read)
        {
            List<ChannelMap> list = new List<ChannelMap>();

            for (byte i = 0; i < 8; i++)
            {
                list.Add(new ChannelMap((BobChannel)i,
                    (Device)read.GetNextByte(),
                    (Axis)read.GetNextByte()));
            }

            return list.ToArray();
        }
        public DeviceValue<int> DynamicHomeInOffset(ReadInfo read)
        {
            return read.GetDeviceValueInt32();
        }
        public DeviceAxisValue<bool> UseFixedAngle(ReadInfo read)
        {
            return read.GetDeviceAxisValueBool();
        }
        public DeviceAxisValue<double> FixedAngle(ReadInfo read)
        {
            return read.GetDeviceAxisValueDouble();
        }

        /// <summary>
        /// The two scales are read as 4-byte singles and the last two values as 32-bit integers.
        /// Changing a read to GetNextDouble would consume 8 bytes and misalign every field after
        /// it.
        /// </summary>
        public ControlSettings Control(ReadInfo read)
        {
            return new ControlSettings((Device)read.GetNextByte(),
                (PplMap)read.GetNextByte(),
                read.GetNextBool(),
                read.GetNextBool(),
                read.GetNextBool(),
                read.GetNextSingle(),
                read.GetNextSingle(),
                read.GetNextInt32(),
                read.GetNextInt32());
        }
        public DeviceAxisValue<bool> ReverseUnits(ReadInfo read)
        {
            return read.GetDeviceAxisValueBool();
        }
        public DeviceAxisValue<bool> FlipVirtual(ReadInfo read)
        {
            return read.GetDeviceAxisValueBool();
        }

        public DeviceAxisValue<bool> AllowNegativeAngles(ReadInfo read)
        {
            return read.GetDeviceAxisValueBool();
        }

        /// <summary>
        /// The layout is a device byte followed by three 32-bit integers, passed in read order.
        /// </summary>
        public ObjectiveSettings Objective(ReadInfo read)
        {
            return new ObjectiveSettings((Device)read.GetNextByte(),
                read.GetNextInt32(),
                read.GetNextInt32(),
                read.GetNextInt32());
        }

        /// <summary>
        /// The decoding is the same as Description: a device byte, then ASCII text with all NULs
        /// stripped.
        /// </summary>
        public DeviceValue<string> ObjectiveFrontDescription(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            var bytes = read.GetRemainingData();
            string description = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

            return new DeviceValue<string>(device, description);
        }
        public DeviceValue<string> ObjectiveRearDescription(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            var bytes = read.GetRemainingData();
            string description = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

            return new DeviceValue<string>(device, description);
        }
        public DeviceAxisValue<Int32> StepControl(ReadInfo read)
        {
            return read.GetDeviceAxisValueInt32();
        }

        /// <summary>
        /// After the device byte come four doubles, 32 bytes, taken as a, b, c, d in payload order.
        /// </summary>
        public DeviceValue<FollowMatrix> FollowMatrix(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            double a = read.GetNextDouble();
            double b = read.GetNextDouble();
            double c = read.GetNextDouble();
            double d = read.GetNextDouble();

            return new DeviceValue<FollowMatrix>(device, new FollowMatrix(a, b, c, d));
        }
        public DeviceValue<bool> FollowReverseZ(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            bool value = read.GetNextBool();

            return new DeviceValue<bool>(device, value);
        }
        /// <summary>
        /// After the device byte come three 32-bit integers, 12 bytes, read as x, y, z.
        /// </summary>
        public DeviceValue<Xyz<int>> FollowOffset(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            int x = read.GetNextInt32();
            int y = read.GetNextInt32();
            int z = read.GetNextInt32();

            return new DeviceValue<Xyz<int>>(device, new Xyz<int>(x, y, z));
        }

        public DeviceValue<FollowMode> FollowMode(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            // The byte is cast to FollowMode without a range check, so an unknown value becomes an
            // unnamed enum value instead of an error.
            FollowMode mode = (FollowMode)read.GetNextByte();
            return new DeviceValue<FollowMode>(device, mode);
        }

        /// <summary>
        /// The layout is a device byte followed by two 32-bit integers.
        /// </summary>
        public PatchScopeSettings PatchScope(ReadInfo read)
        {
            return new PatchScopeSettings((Device)read.GetNextByte(),
                read.GetNextInt32(),
                read.GetNextInt32());
        }

        /// <summary>
        /// The three filter description readers decode identically, each as a device byte plus
        /// NUL-stripped ASCII text.
        /// </summary>
        public DeviceValue<string> PatchScopeFilter1Description(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            var bytes = read.GetRemainingData();
            string description = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

            return new DeviceValue<string>(device, description);
        }
        public DeviceValue<string> PatchScopeFilter2Description(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            var bytes = read.GetRemainingData();
            string description = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

            return new DeviceValue<string>(device, description);
        }
        public DeviceValue<string> PatchScopeFilter3Description(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            var bytes = read.GetRemainingData();
            string description = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

            return new DeviceValue<string>(device, description);
        }

        public DeviceValue<bool> HasMoc(ReadInfo read)
        {
            Device device = (Device)read.GetNextByte();
            bool value = read.GetNextBool();

            return new DeviceValue<bool>(device, value);
        }

        /// <summary>
        /// Unlike most readers here, this reply carries no device byte, only a single boolean.
        /// </summary>
        public bool AutoConfig(ReadInfo read)
        {
            return read.GetNextBool();
        }

        /// <summary>
        /// Returns the raw byte without scaling or a range check.
        /// </summary>
        public byte LogoBrightness(ReadInfo read)
        {
            return read.GetNextByte();
        }
    }
}
