using PrivoNex.USB;
using System;
using System.Linq;

using Commands = Obvavia.Motion8.Commands.Commands;
using Obvavia.Motion8.Utils;

namespace Obvavia.Motion8.Commands
{
    /// <summary>
    /// The DeviceInfo class is used to send commands to the RES 10 for information.
    /// </summary>
    public static class DeviceInfoCommand
    {
        /// <summary>
        /// Gets the version of the RES 10's firmware.
        /// </summary>
        public static WriteInfo GetVersion()
        {
            return CommandStart(Commands.DeviceInfoCmd.GetVersion);
        }

        /// <summary>
        /// Gets the power supply temperature of the RES 10.
        /// </summary>
        public static WriteInfo GetPsu()
        {
            return CommandStart(Commands.DeviceInfoCmd.GetPSU);
        }

        /// <summary>
        /// Gets the temperature for each of the RES 10's BoBs.
        /// </summary>
        public static WriteInfo GetBob()
        {
            return CommandStart(Commands.DeviceInfoCmd.GetBob);
        }

        /// <summary>
        /// Gets the current position of each of the RES 10's axes in steps.
        /// </summary>
        public static WriteInfo GetDro()
        {
            return CommandStart(Commands.DeviceInfoCmd.GetDro);
        }

        /// <summary>
        /// Gets the condenser angle for each device on the RES 10.
        /// </summary>
        public static WriteInfo GetAngles()
        {
            return CommandStart(Commands.DeviceInfoCmd.GetAngles);
        }

        /// <summary>
        /// Gets the current each axis is using.
        /// </summary>
        public static WriteInfo GetAxisCurrents()
        {
            return CommandStart(Commands.DeviceInfoCmd.AxisCurrents);
        }

        /// <summary>
        /// Gets the device count for the RES 10.
        /// </summary>
        /// <returns>The number of connected devices</returns>
        public static WriteInfo GetDeviceCounts()
        {
            return CommandStart(Commands.DeviceInfoCmd.DeviceCount);
        }

        /// <summary>
        /// Gets the count of the channels present on the RES 10.
        /// </summary>
        /// <returns>The number of channels</returns>
        public static WriteInfo GetChannelCount()
        {
            return CommandStart(Commands.DeviceInfoCmd.ChannelCount);
        }

        /// <summary>
        /// Gets the count of the axes present on the RES 10.
        /// </summary>
        /// <returns>The number of axes</returns>
        public static WriteInfo GetAxisCount()
        {
            return CommandStart(Commands.DeviceInfoCmd.AxisCount);
        }

        /// <summary>
        /// Gets the count of the profiles present on the RES 10.
        /// </summary>
        /// <returns>The number of profiles</returns>
        public static WriteInfo GetProfileCount()
        {
            return CommandStart(Commands.DeviceInfoCmd.ProfileCount);
        }

        /// <summary>
        /// Gets the electronic unique identification from the RES 10.
        /// </summary>
        /// <remarks>Read as little endian to get the same value as visable 
        /// on the back of the RES 10</remarks>
        public static WriteInfo GetUid()
        {
            return CommandStart(Commands.DeviceInfoCmd.Uid);
        }

        /// <summary>
        /// Gets the BoB application and bootloader versions.
        /// </summary>
        public static WriteInfo GetBobVersions()
        {
            return CommandStart(Commands.DeviceInfoCmd.BobVersions);
        }

        public static WriteInfo GetSnailData()
        {
            return CommandStart(Commands.DeviceInfoCmd.SnailData);
        }

        public static WriteInfo GetDebugInfo()
        {
            return CommandStart(Commands.DeviceInfoCmd.DebugInfo);
        }

        public static WriteInfo GetObjectiveInfo()
        {
            return CommandStart(Commands.DeviceInfoCmd.Objective);
        }

        public static WriteInfo GetAccInfoPort1()
        {
            return CommandStart(Commands.DeviceInfoCmd.AccInfoPort1);
        }

        public static WriteInfo GetAccInfoPort2()
        {
            return CommandStart(Commands.DeviceInfoCmd.AccInfoPort2);
        }

        /// <summary>
        /// Every information packet starts with the DeviceInfo group byte, followed by the
        /// sub-command byte.
        /// </summary>
        private static WriteInfo CommandStart(Commands.DeviceInfoCmd command)
        {
            WriteInfo info = new WriteInfo();
            info.Add((byte)Commands.Cmd.DeviceInfo);
            info.Add((byte)command);

            return info;
        }
    }

    /// <summary>
    /// A set of methods that allow information returned from the RES 10 to be converted to the correct .NET types.
    /// </summary>
    public class DeviceInfoConvert
    {
        /// <summary>
        /// Converts the ReadInfo of the GetVersion method to a Version instance.
        /// </summary>
        public static Version Version(ReadInfo read)
        {
            // Three UInt16 fields give major, minor and build; each one fits an int without loss.
            return new Version((int)read.GetNextUInt16(), (int)read.GetNextUInt16(), (int)read.GetNextUInt16());
        }

        /// <summary>
        /// Converts the ReadInfo of the GetPSU method to a uint instance.
        /// </summary>
        public static uint PSU(ReadInfo read)
        {
            return read.GetNextUInt32();
        }

        /// <summary>
        /// Converts the ReadInfo of the GetBob method to a BobData instance.
        /// </summary>
        public static BobData[] Bob(ReadInfo read)
        {
            // The reply always holds eight fixed-size records, each made of a UInt16 and two
            // bytes, four bytes per record.
            BobData[] bobs = new BobData[8];
            for (int i = 0; i < bobs.Length; i++)
            {
                // Arguments are evaluated left to right, so the UInt16 is read before the two
                // bytes.
                bobs[i] = new BobData(read.GetNextUInt16(), read.GetNextByte(), read.GetNextByte());
            }

            return bobs;
        }

        /// <summary>
        /// Converts the ReadInfo of the GetDro method to a DroData instance.
        /// </summary>
        public static DroData[] Dro(ReadInfo read)
        {
            // Eight records of an Int32, a UInt16 and a byte, seven bytes each, 56 bytes in all.
            DroData[] dros = new DroData[8];
            for (int i = 0; i < dros.Length; i++)
            {
                dros[i] = new DroData(read.GetNextInt32(), read.GetNextUInt16(), read.GetNextByte());
            }

            return dros;
        }

        /// <summary>
        /// Converts the ReadInfo of the GetAngles method to a AngleData instance.
        /// </summary>
        public static AngleData[] Angles(ReadInfo read)
        {
            AngleData[] angleDatas = new AngleData[8];
            for (int i = 0; i < angleDatas.Length; i++)
            {
                // Each record is a bool flag followed by a Single, so the flag must be read first.
                angleDatas[i] = new AngleData(read.GetNextBool(), read.GetNextSingle());
            }

            return angleDatas;
        }

        /// <summary>
        /// Converts the ReadInfo of the GetAxisCurrents method to a ushort array.
        /// </summary>
        public static ushort[] AxisCurrents(ReadInfo read)
        {
            ushort[] currents = new ushort[8];
            for (int i = 0; i < currents.Length; i++)
            {
                currents[i] = read.GetNextUInt16();
            }

            return currents;
        }

        /// <summary>
        /// Converts the ReadInfo of the GetDeviceCounts method to a byte instance.
        /// </summary>
        public static byte GetDeviceCount(ReadInfo read)
        {
            return read.GetNextByte();
        }

        /// <summary>
        /// Converts the ReadInfo of the GetChannelCount method to a byte instance.
        /// </summary>
        public static byte GetChannelCount(ReadInfo read)
        {
            return read.GetNextByte();
        }

        /// <summary>
        /// Converts the ReadInfo of the GetAxisCount method to a byte instance.
        /// </summary>
        public static byte GetAxisCount(ReadInfo read)
        {
            return read.GetNextByte();
        }

        /// <summary>
        /// Converts the ReadInfo of the GetProfileCount method to a byte instance.
        /// </summary>
        public static byte GetProfileCount(ReadInfo read)
        {
            return read.GetNextByte();
        }

        /// <summary>
        /// Gets the UID received from the device.
        /// </summary>
        public static byte[] GetUid(ReadInfo read)
        {
            // This consumes everything left in the reply, so GetAccInfo must call it last.
            return read.GetRemainingData();
        }

        /// <summary>
        /// Converts the ReadInfo of the GetBobVersions method to a LoaderMainVersion instance.
        /// </summary>
        public static LoaderMainVersion GetBobVersions(ReadInfo read)
        {
            var applicationVersion = new Version(
                (int)read.GetNextUInt16(),
                (int)read.GetNextUInt16(),
                (int)read.GetNextUInt16());

            var bootloaderVersion = new Version(
                (int)read.GetNextUInt16(),
                (int)read.GetNextUInt16(),
                (int)read.GetNextUInt16());

            // A trailing validity byte is read only when the reply carries one, so shorter replies
            // still decode.
            if (read.RemainingBytes > 0)
            {
                byte valid = read.GetNextByte();
                return new LoaderMainVersion(applicationVersion, bootloaderVersion, valid);
            }
            else
            {
                return new LoaderMainVersion(applicationVersion, bootloaderVersion);
            }

        }

        public static SnailData[] SnailData(ReadInfo read)
        {
            SnailData[] snailDatas = new SnailData[8];

            // Eight records of an Int32 followed by a byte.
            for (int i = 0; i < 8; i++)
            {
                snailDatas[i] = new SnailData(read.GetNextInt32(), read.GetNextByte());
            }

            return snailDatas;
        }

        public static DebugInfo DebugInfo(ReadInfo read)
        {
            // Sixteen fields read in strict wire order; reordering these arguments would shift
            // every later field.
            return new DebugInfo(
                read.GetNextInt32(),
                read.GetNextInt32(),
                (FanSpeed)read.GetNextByte(),
                (TemperatureControlMode)read.GetNextByte(),
                read.GetNextUInt32(),
                read.GetNextUInt16(),
                read.GetNextUInt16(),
                read.GetNextUInt32(),
                read.GetNextUInt32(),
                read.GetNextByte(),
                read.GetNextByte(),
                read.GetNextUInt32(),
                read.GetNextUInt32(),
                read.GetNextUInt32(),
                read.GetNextUInt32(),
                read.GetNextUInt32()
            );
        }

        public static ObjectiveInfo[] GetObjectiveInfo(ReadInfo read)
        {
            // The array length is the highest Device value plus one, so adding a Device member
            // changes how many records are read.
            var deviceCount = Enum.GetValues(typeof(Device)).Cast<int>().Max() + 1;

            ObjectiveInfo[] infos = new ObjectiveInfo[deviceCount];

            for (int i = 0; i < deviceCount; i++)
            {
                // The position in the array is taken as the Device; the reply carries no device
                // byte.
                infos[i] = new ObjectiveInfo((Device)i,
                    (Objective)read.GetNextByte(),
                    (ObjectiveState)read.GetNextByte(),
                    read.GetNextByte(),
                    read.GetNextByte(),
                    (Filter)read.GetNextByte(),
                    (FilterState)read.GetNextByte(),
                    read.GetNextByte(),
                    read.GetNextByte(),
                    read.GetNextByte()
                    );
            }

            return infos;
        }

        public static AccInfo GetAccInfo(ReadInfo read)
        {
            // Arguments are evaluated left to right, so the two Version reads come in order and
            // the UID takes the rest of the reply.
            return new AccInfo(read.GetNextBool(),
                                read.GetNextUInt32(),
                                Version(read),
                                Version(read),
                                GetUid(read));
        }
    }
}
