/*
 * Decodes reply payloads from the device into typed values. Each method takes a ReadInfo
 * positioned at the start of a payload and consumes fields in sequence through GetNext* calls, so
 * the order of reads is the wire layout and must not be rearranged. Single values go through
 * ReadInfo helpers that pair a device, plus an axis or profile where present, with the value.
 * Composite records are read field by field. Description strings take the rest of the payload as
 * ASCII. The class keeps no state, so one instance can decode any number of replies.
 */
using PrivoNex.USB;
using System.Collections.Generic;
using System.Text;

namespace Obvavia.Motion8.Commands;

public class SettingsConvert
{
    public SettingsConvert()
    {
        
    }

    public DeviceValue<int> StepSize(ReadInfo read) =>
        read.GetDeviceValueInt32();

    public DeviceValue<HomeInMode> HomeInMode(ReadInfo read) =>
        read.GetDeviceValueHomeInMode();

    /// <summary>
    /// RunCurrent, StandbyCurrent, ReduceCurrentSlope and UStep decode identically through the
    /// UInt16 helper. Which setting a reply holds is decided by which method the caller picks, not
    /// by anything in the payload.
    /// </summary>
    public DeviceAxisValue<ushort> RunCurrent(ReadInfo read) =>
        read.GetDeviceAxisValueUInt16();

    public DeviceAxisValue<ushort> StandbyCurrent(ReadInfo read) =>
        read.GetDeviceAxisValueUInt16();

    public DeviceAxisValue<uint> ReduceCurrentTime(ReadInfo read) =>
        read.GetDeviceAxisValueUInt32();

    public DeviceAxisValue<ushort> ReduceCurrentSlope(ReadInfo read) =>
        read.GetDeviceAxisValueUInt16();

    public DeviceAxisValue<ushort> UStep(ReadInfo read) =>
        read.GetDeviceAxisValueUInt16();

    public DeviceAxisValue<AngleResolution> AngleResolution(ReadInfo read) =>
        read.GetDeviceAxisValueAngleResolution();

    public DeviceAxisValue<AxisType> AxisType(ReadInfo read) =>
        read.GetDeviceAxisValueAxisType();

    public DeviceAxisValue<Axis> VirtualComponent1(ReadInfo read) =>
        read.GetDeviceAxisValueAxis();

    public DeviceAxisValue<Axis> VirtualComponent2(ReadInfo read) =>
        read.GetDeviceAxisValueAxis();

    public DeviceAxisValue<Axis> VirtualAngleSource(ReadInfo read) =>
        read.GetDeviceAxisValueAxis();

    /// <summary>
    /// Profile-keyed values pair the device with a profile instead of an axis.
    /// </summary>
    public DeviceProfileValue<AxisFlags> ProfileAxisAssignment(ReadInfo read) =>
        read.GetDeviceProfileValueAxisFlags();

    public DeviceProfileValue<double> TopSpeed(ReadInfo read) =>
        read.GetDeviceProfileValueDouble();

    public DeviceProfileValue<double> Acceleration(ReadInfo read) =>
        read.GetDeviceProfileValueDouble();

    public DeviceValue<DeviceType> DeviceType(ReadInfo read) =>
        read.GetDeviceValueDeviceType();

    /// <summary>
    /// The first byte is the device and every byte after it is text. Replace removes every NUL,
    /// including padding and embedded ones, so 'A','B',0,0 becomes "AB". Encoding.ASCII turns bytes
    /// above 0x7F into '?'.
    /// </summary>
    public DeviceValue<string> Description(ReadInfo read)
    {
        byte device = read.GetNextByte();
        byte[] data = read.GetRemainingData();
        string description = Encoding.ASCII.GetString(data).Replace("\0", "");
        return new DeviceValue<string>((Device)device, description);
    }

    public DeviceValue<AxisFlags> AxesUsed(ReadInfo read) =>
        read.GetDeviceValueAxisFlags();

    /// <summary>
    /// Reads one fixed-order record. FixedAngle sits between FlipVirtual and ReverseUnits, and
    /// AllowNegativeAngles comes last, after a SwapPiezos flag that SettingAxis has no property
    /// for. The enum casts do not validate, so an undefined byte still becomes that numeric enum
    /// value.
    /// </summary>
    public AxisSettings AxisCombined(ReadInfo read)
    {
        Device device = (Device)read.GetNextByte();
        Axis axis = (Axis)read.GetNextByte();
        ushort runCurrent = read.GetNextUInt16();
        ushort standbyCurrent = read.GetNextUInt16();
        uint reduceCurrentTime = read.GetNextUInt32();
        ushort reduceCurrentSlope = read.GetNextUInt16();
        ushort ustep = read.GetNextUInt16();
        AngleResolution angleResolution = (AngleResolution)read.GetNextByte();
        AxisType axisType = (AxisType)read.GetNextByte();
        Axis virtuial1 = (Axis)read.GetNextByte();
        Axis virtual2 = (Axis)read.GetNextByte();
        Axis virtualSource = (Axis)read.GetNextByte();
        bool flipVirtual = read.GetNextBool();
        double fixedAngle = read.GetNextDouble();
        bool reverseUnits = read.GetNextBool();
        bool swapPiezos = read.GetNextBool();
        bool allowNegativeAngles = read.GetNextBool();
        return new AxisSettings(device, axis, runCurrent, standbyCurrent, reduceCurrentTime, reduceCurrentSlope, ustep, angleResolution, axisType, virtuial1, virtual2, virtualSource, flipVirtual, fixedAngle, reverseUnits, swapPiezos, allowNegativeAngles);
    }

    /// <summary>
    /// The profile is a raw byte and the axis assignment is a one-byte flag set, followed by two
    /// doubles.
    /// </summary>
    public ProfileSettings ProfileCombined(ReadInfo read)
    {
        Device device = (Device)read.GetNextByte();
        byte profile = read.GetNextByte();
        AxisFlags profileAxisAssignment = (AxisFlags)read.GetNextByte();
        double topSpeed = read.GetNextDouble();
        double acceleration = read.GetNextDouble();
        return new ProfileSettings(device, profile, profileAxisAssignment, topSpeed, acceleration);
    }

    public DeviceValue<DeviceType> DeviceSubType(ReadInfo read) =>
        read.GetDeviceValueDeviceType();

    /// <summary>
    /// Always reads exactly 8 device/axis byte pairs. The channel comes from the loop position, not
    /// from the payload, so the third pair maps to BobChannel 2.
    /// </summary>
    public ChannelMap[] Map(ReadInfo read)
    {
        List<ChannelMap> maps = [];
        for (byte i = 0; i < 8; i++)
        {
            maps.Add(new ChannelMap((BobChannel)i, (Device)read.GetNextByte(), (Axis)read.GetNextByte()));
        }
        return maps.ToArray();
    }

    public DeviceValue<int> DynamicHomeInOffset(ReadInfo read) =>
        read.GetDeviceValueInt32();

    public DeviceAxisValue<bool> UseFixedAngle(ReadInfo read) =>
        read.GetDeviceAxisValueBool();

    public DeviceAxisValue<double> FixedAngle(ReadInfo read) =>
        read.GetDeviceAxisValueDouble();

    /// <summary>
    /// Reads, in order: a device byte, two map bytes, three flags, two single-precision offsets for
    /// Z then E, and two Int32 totals, up then down.
    /// </summary>
    public ControlSettings Control(ReadInfo read)
    {
        Device device = (Device)read.GetNextByte();
        PplMap map1 = (PplMap)read.GetNextByte();
        PplMap map2 = (PplMap)read.GetNextByte();
        bool linearControlByZ = read.GetNextBool();
        bool linearControlByE = read.GetNextBool();
        bool linearZeroPosition = read.GetNextBool();
        float linearControlOffsetZ = read.GetNextSingle();
        float linearControlOffsetE = read.GetNextSingle();
        int totalUpGround = read.GetNextInt32();
        int totalDownGround = read.GetNextInt32();

        return new ControlSettings(device, map1, map2, linearControlByZ, linearControlByE, linearZeroPosition, linearControlOffsetZ, linearControlOffsetE, totalUpGround, totalDownGround);
    }

    public DeviceAxisValue<bool> ReverseUnits(ReadInfo read) =>
        read.GetDeviceAxisValueBool();

    public DeviceAxisValue<bool> FlipVirtual(ReadInfo read) =>
        read.GetDeviceAxisValueBool();

    public DeviceAxisValue<bool> AllowNegativeAngles(ReadInfo read) =>
        read.GetDeviceAxisValueBool();

    /// <summary>
    /// A device byte followed by three Int32 lengths, in the order a, b, c.
    /// </summary>
    public ObjectiveSettings Objective(ReadInfo read)
    {
        Device device = (Device)read.GetNextByte();
        int aLength = read.GetNextInt32();
        int bLength = read.GetNextInt32();
        int cLength = read.GetNextInt32();

        return new ObjectiveSettings(device, aLength, bLength, cLength);
    }

    /// <summary>
    /// Same layout as Description: a device byte, then NUL-stripped ASCII up to the end of the
    /// payload.
    /// </summary>
    public DeviceValue<string> ObjectiveFrontDescription(ReadInfo read)
    {
        byte device = read.GetNextByte();
        byte[] data = read.GetRemainingData();
        string description = Encoding.ASCII.GetString(data).Replace("\0", "");
        return new DeviceValue<string>((Device)device, description);
    }

    public DeviceValue<string> ObjectiveRearDescription(ReadInfo read)
    {
        byte device = read.GetNextByte();
        byte[] data = read.GetRemainingData();
        string description = Encoding.ASCII.GetString(data).Replace("\0", "");
        return new DeviceValue<string>((Device)device, description);
    }

    public DeviceAxisValue<int> StepControl(ReadInfo read) =>
        read.GetDeviceAxisValueInt32();

    /// <summary>
    /// The four doubles are passed to FollowMatrix positionally in the order they arrive.
    /// </summary>
    public DeviceValue<FollowMatrix> FollowMatrix(ReadInfo read)
    {
        byte device = read.GetNextByte();
        double d0 = read.GetNextDouble();
        double d1 = read.GetNextDouble();
        double d2 = read.GetNextDouble();
        double d3 = read.GetNextDouble();
        FollowMatrix value = new(d0, d1, d2, d3);
        return new DeviceValue<FollowMatrix>((Device)device, value);
    }

    public DeviceValue<bool> FollowReverseZ(ReadInfo read)
    {
        byte device = read.GetNextByte();
        bool value = read.GetNextBool();
        return new DeviceValue<bool>((Device)device, value);
    }

    /// <summary>
    /// The offset is three Int32 values, in the order x, y, z.
    /// </summary>
    public DeviceValue<Xyz<int>> FollowOffset(ReadInfo read)
    {
        byte device = read.GetNextByte();
        int x = read.GetNextInt32();
        int y = read.GetNextInt32();
        int z = read.GetNextInt32();
        Xyz<int> value = new(x, y, z);
        return new DeviceValue<Xyz<int>>((Device)device, value);
    }

    public DeviceValue<FollowMode> FollowMode(ReadInfo read)
    {
        byte device = read.GetNextByte();
        FollowMode value = (FollowMode)read.GetNextByte();
        return new DeviceValue<FollowMode>((Device)device, value);
    }

    public PatchScopeSettings PatchScope(ReadInfo read)
    {
        Device device = (Device)read.GetNextByte();
        int oyd = read.GetNextInt32();
        int cyd = read.GetNextInt32();
        return new PatchScopeSettings(device, oyd, cyd);
    }

    /// <summary>
    /// The three filter descriptions share Description's layout and differ only in which reply the
    /// caller hands them.
    /// </summary>
    public DeviceValue<string> PatchScopeFilter1Description(ReadInfo read)
    {
        byte device = read.GetNextByte();
        byte[] data = read.GetRemainingData();
        string description = Encoding.ASCII.GetString(data).Replace("\0", "");
        return new DeviceValue<string>((Device)device, description);
    }

    public DeviceValue<string> PatchScopeFilter2Description(ReadInfo read)
    {
        byte device = read.GetNextByte();
        byte[] data = read.GetRemainingData();
        string description = Encoding.ASCII.GetString(data).Replace("\0", "");
        return new DeviceValue<string>((Device)device, description);
    }

    public DeviceValue<string> PatchScopeFilter3Description(ReadInfo read)
    {
        byte device = read.GetNextByte();
        byte[] data = read.GetRemainingData();
        string description = Encoding.ASCII.GetString(data).Replace("\0", "");
        return new DeviceValue<string>((Device)device, description);
    }

    public DeviceValue<bool> HasMoc(ReadInfo read)
    {
        byte device = read.GetNextByte();
        bool value = read.GetNextBool();
        return new DeviceValue<bool>((Device)device, value);
    }

    /// <summary>
    /// AutoConfig and LogoBrightness carry no device byte; the payload starts directly with the
    /// value.
    /// </summary>
    public bool AutoConfig(ReadInfo read) =>
        read.GetNextBool();

    public byte LogoBrightness(ReadInfo read) =>
        read.GetNextByte();

    /// <summary>
    /// The entry count is fixed at 8 whatever the payload length. Each entry is three UInt16 values
    /// read in the order a, b, r, so 48 bytes are consumed in all.
    /// </summary>
    public AngleCalibration[] AngleCalibration(ReadInfo read)
    {
        List<AngleCalibration> values = [];
        for (int i = 0; i < 8; i++)
        {
            ushort a = read.GetNextUInt16();
            ushort b = read.GetNextUInt16();
            ushort r = read.GetNextUInt16();
            values.Add(new AngleCalibration(a, b, r));
        }
        return values.ToArray();
    }
}
