/*
 * Decodes typed values from a ReadInfo reply, each tagged with the device it belongs to and, for
 * some, an axis or a profile number. Every method reads fields in one fixed order: a device byte
 * first, then an axis or profile byte where present, then the value. The reply must therefore sit
 * at a device byte when a method is called, and it is left just past the value. Enum values come
 * from single-byte casts, which C# performs without checking that the byte names a defined member.
 */
using PrivoNex.USB;

#nullable disable
namespace Obvavia.Motion8
{
    public static class ReadInfoExtentions
    {
        /// <summary>
        /// C# evaluates arguments left to right, so the device byte is consumed before the 32-bit
        /// value.
        /// </summary>
        public static DeviceValue<int> GetDeviceValueInt32(this ReadInfo read) => new DeviceValue<int>(new Device?((Device)read.GetNextByte()), read.GetNextInt32());

        /// <summary>
        /// The device and the flag set take one byte each, giving a two-byte field.
        /// </summary>
        public static DeviceValue<AxisFlags> GetDeviceValueAxisFlags(this ReadInfo read) => new DeviceValue<AxisFlags>(new Device?((Device)read.GetNextByte()), (AxisFlags)read.GetNextByte());

        public static DeviceValue<DeviceType> GetDeviceValueDeviceType(this ReadInfo read) => new DeviceValue<DeviceType>(new Device?((Device)read.GetNextByte()), (DeviceType)read.GetNextByte());

        public static DeviceValue<HomeInMode> GetDeviceValueHomeInMode(this ReadInfo read) => new DeviceValue<HomeInMode>(new Device?((Device)read.GetNextByte()), (HomeInMode)read.GetNextByte());

        public static DeviceValue<Objective> GetDeviceValueObjective(this ReadInfo read) => new DeviceValue<Objective>(new Device?((Device)read.GetNextByte()), (Objective)read.GetNextByte());

        /// <summary>
        /// The locals fix the device-then-axis read order explicitly before the double that
        /// follows.
        /// </summary>
        public static DeviceAxisValue<double> GetDeviceAxisValueDouble(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            return new DeviceAxisValue<double>(new Device?((Device)nextByte), new Axis?(axis), read.GetNextDouble());
        }

        public static DeviceAxisValue<bool> GetDeviceAxisValueBool(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            // Any nonzero byte reads as true; only 0 gives false.
            return new DeviceAxisValue<bool>(new Device?((Device)nextByte), new Axis?(axis), read.GetNextByte() != (byte)0);
        }

        public static DeviceAxisValue<ushort> GetDeviceAxisValueUInt16(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            return new DeviceAxisValue<ushort>(new Device?((Device)nextByte), new Axis?(axis), read.GetNextUInt16());
        }

        public static DeviceAxisValue<uint> GetDeviceAxisValueUInt32(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            return new DeviceAxisValue<uint>(new Device?((Device)nextByte), new Axis?(axis), read.GetNextUInt32());
        }

        public static DeviceAxisValue<int> GetDeviceAxisValueInt32(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            return new DeviceAxisValue<int>(new Device?((Device)nextByte), new Axis?(axis), read.GetNextInt32());
        }

        public static DeviceAxisValue<AngleResolution> GetDeviceAxisValueAngleResolution(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            return new DeviceAxisValue<AngleResolution>(new Device?((Device)nextByte), new Axis?(axis), (AngleResolution)read.GetNextByte());
        }

        public static DeviceAxisValue<AxisType> GetDeviceAxisValueAxisType(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            return new DeviceAxisValue<AxisType>(new Device?((Device)nextByte), new Axis?(axis), (AxisType)read.GetNextByte());
        }

        public static DeviceAxisValue<Axis> GetDeviceAxisValueAxis(this ReadInfo read)
        {
            byte nextByte = read.GetNextByte();
            Axis axis = (Axis)read.GetNextByte();
            // Here the value is itself an axis, read as a third byte after the device and the axis
            // it is reported for.
            return new DeviceAxisValue<Axis>(new Device?((Device)nextByte), new Axis?(axis), (Axis)read.GetNextByte());
        }

        /// <summary>
        /// The second byte is a profile number, kept as a raw byte rather than cast to an enum.
        /// </summary>
        public static DeviceProfileValue<double> GetDeviceProfileValueDouble(this ReadInfo read)
        {
            byte nextByte1 = read.GetNextByte();
            byte nextByte2 = read.GetNextByte();
            return new DeviceProfileValue<double>(new Device?((Device)nextByte1), new byte?(nextByte2), read.GetNextDouble());
        }

        public static DeviceProfileValue<AxisFlags> GetDeviceProfileValueAxisFlags(this ReadInfo read)
        {
            byte nextByte1 = read.GetNextByte();
            byte nextByte2 = read.GetNextByte();
            // Reads three bytes in all: device, profile number, then the axis flags for that
            // profile.
            return new DeviceProfileValue<AxisFlags>(new Device?((Device)nextByte1), new byte?(nextByte2), (AxisFlags)read.GetNextByte());
        }
    }
}
