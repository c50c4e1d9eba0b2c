/*
 * Builds Follow-group requests and decodes their replies. Each FollowCommand method starts a
 * WriteInfo with the Follow group byte and a FollowCmd byte through CommandStart. It then appends
 * the target device byte and, for moves, calibration points and zeroing, the master position as X,
 * Y, Z. FollowConvert reads replies back in a fixed order: a device byte followed by either three
 * Int32 coordinates or one bool. Each builder owns one FollowConvert, created in its constructor
 * and exposed through Convert.
 */
using PrivoNex.USB;
using Obvavia.Motion8.Utils;
using System;
using System.Linq;
using Commands = Obvavia.Motion8.Commands.Commands;

namespace Obvavia.Motion8.Commands
{
    /// <summary>
    /// The FollowCommand class is used to send commands to the RES 10, that relate to device follow movement.
    /// </summary>
    public class FollowCommand
    {
        /// <summary>
        /// Created once per builder; Convert returns this same instance on every call.
        /// </summary>
        private readonly FollowConvert _Convert;

        public FollowCommand()
        {
            _Convert = new FollowConvert();
        }

        public FollowConvert Convert => _Convert;

        public WriteInfo Position(Device device)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.Position);
            info.Add((byte)device);

            return info;
        }

        /// <summary>
        /// The coordinates go after the device byte in X, Y, Z order, and the device reads them by
        /// position, so this order must not change. For example, Move(device, (100, -50, 0)) sends
        /// 5, 2, the device byte, then 100, -50 and 0, each encoded by WriteInfo.
        /// </summary>
        public WriteInfo Move(Device device, Xyz<int> masterPosition)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.Move);
            info.Add((byte)device);
            info.Add(masterPosition.X);
            info.Add(masterPosition.Y);
            info.Add(masterPosition.Z);

            return info;
        }

        public WriteInfo SetOffset(Device device)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.SetOffset);
            info.Add((byte)device);

            return info;
        }

        /// <summary>
        /// CalibratePoint1, CalibratePoint2 and CalibratePoint3 differ only in the sub-command byte
        /// (4, 5 and 6); their payload layout is the same as Move's.
        /// </summary>
        public WriteInfo CalibratePoint1(Device device, Xyz<int> masterPosition)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.CalibratePoint1);
            info.Add((byte)device);
            info.Add(masterPosition.X);
            info.Add(masterPosition.Y);
            info.Add(masterPosition.Z);

            return info;
        }

        public WriteInfo CalibratePoint2(Device device, Xyz<int> masterPosition)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.CalibratePoint2);
            info.Add((byte)device);
            info.Add(masterPosition.X);
            info.Add(masterPosition.Y);
            info.Add(masterPosition.Z);

            return info;
        }

        public WriteInfo CalibratePoint3(Device device, Xyz<int> masterPosition)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.CalibratePoint3);
            info.Add((byte)device);
            info.Add(masterPosition.X);
            info.Add(masterPosition.Y);
            info.Add(masterPosition.Z);

            return info;
        }

        /// <summary>
        /// GetEnable and SetEnable share FollowCmd.Enable (7). Only the extra bool after the device
        /// byte tells a set apart from a query.
        /// </summary>
        public WriteInfo GetEnable(Device device)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.Enable);
            info.Add((byte)device);

            return info;
        }

        public WriteInfo SetEnable(Device device, bool enable)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.Enable);
            info.Add((byte)device);
            info.Add(enable);

            return info;
        }

        public WriteInfo Zero(Device device, Xyz<int> masterPosition)
        {
            WriteInfo info = CommandStart(Commands.FollowCmd.Zero);
            info.Add((byte)device);
            info.Add(masterPosition.X);
            info.Add(masterPosition.Y);
            info.Add(masterPosition.Z);

            return info;
        }

        /// <summary>
        /// Every Follow request begins with these two bytes, which IsResponseMismatch later
        /// compares with the first two bytes of the reply.
        /// </summary>
        private WriteInfo CommandStart(Commands.FollowCmd command)
        {
            WriteInfo info = new WriteInfo();
            info.Add((byte)Commands.Cmd.Follow);
            info.Add((byte)command);

            return info;
        }
    }

    /// <summary>
    /// A set of methods that allow information returned from the RES 10 to be converted to the correct .NET types.
    /// </summary>
    public class FollowConvert
    {
        public FollowConvert()
        {

        }

        /// <summary>
        /// The reads must follow the reply's layout: the device byte first, then X, Y and Z as
        /// Int32. The device byte is cast without a range check, so an unknown value becomes an
        /// undefined Device number.
        /// </summary>
        public DeviceValue<Xyz<int>> FollowPosition(ReadInfo read)
        {
            var byteDevice = read.GetNextByte();
            var x = read.GetNextInt32();
            var y = read.GetNextInt32();
            var z = read.GetNextInt32();

            return new DeviceValue<Xyz<int>>((Device)byteDevice, new Xyz<int>(x, y, z));
        }

        /// <summary>
        /// Uses the same device-first layout as FollowPosition, followed by a single bool.
        /// </summary>
        public DeviceValue<bool> FollowEnable(ReadInfo read)
        {
            var byteDevice = read.GetNextByte();
            var enable = read.GetNextBool();

            return new DeviceValue<bool>((Device)byteDevice, enable);
        }
    }
}
