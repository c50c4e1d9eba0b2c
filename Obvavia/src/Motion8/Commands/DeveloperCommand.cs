using PrivoNex.USB;
using Obvavia.Motion8.Utils;
using System.Linq;

using Commands = Obvavia.Motion8.Commands.Commands;

namespace Obvavia.Motion8.Commands
{
    /// <summary>
    /// The DeveloperCommand class is used to send in developer commands to the RES 10 device.
    /// </summary>
    public static class DeveloperCommand
    {
        /// <summary>
        /// Sets the fan speed.
        /// <param name="speed">Sets the fan speed to the speed specified.</param>
        /// <remarks>Use FanSpeed.Off to turn the fan off and FanSpeed.Fast to turn it on</remarks>
        /// </summary>
        public static WriteInfo SetFan(FanSpeed speed)
        {
            // The speed is sent as a single byte taken from the enum value.
            WriteInfo info = CommandStart(Commands.DevCmd.SetFan);
            info.Add((byte)speed);

            return info;
        }

        /// <summary>
        /// Sets the fan speed to auto.
        /// </summary>
        public static WriteInfo SetFanAuto()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.SetFan);
            // 255 is sent in the same speed byte to select automatic fan control.
            info.Add((byte)255);

            return info;
        }

        /// <summary>
        /// Sets the power of the BoB.
        /// <param name="on">Set to true to turn the BoB power on and false to turn it off</param>
        /// </summary>
        public static WriteInfo SetBobPower(bool on)
        {
            WriteInfo info = CommandStart(Commands.DevCmd.SetBobPower);
            // The bool is serialised by WriteInfo.Add, so its wire encoding follows that library.
            info.Add(on);

            return info;
        }

        /// <summary>
        /// Starts the RES 10 into bootloader mode.
        /// </summary>
        /// <remarks>When using this command the devices state will become invalid.<br/>
        /// Expect no response any, the re-connect the device. Then upload firmware to the device.</remarks>
        public static WriteInfo Bootloader()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.Bootloader);
            // The device leaves its normal firmware and never answers, so waiting for a reply
            // would only time out.
            info.ResponseExpected = false;

            return info;
        }

        /// <summary>
        /// Attempts to boot the Accumax card.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo AccBoot()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.AccBoot);
            return info;
        }

        /// <summary>
        /// Gets what Accumax cards are fitted to the specified device.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo AccFitted()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.AccFitted);
            return info;
        }

        /// <summary>
        /// Sends in hex data to be tested by Obvavia to ensure the firmware and hardware are operating as expected.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo Test()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.Test);
            return info;
        }

        /// <summary>
        /// Sets whether the RES 10 will reconnect after a lost usb communication timeout
        /// </summary>
        /// <returns></returns>
        public static WriteInfo LostTrafficReconnect(bool enable)
        {
            WriteInfo info = CommandStart(Commands.DevCmd.LostTrafficReconnect);
            info.Add(enable);

            return info;
        }

        /// <summary>
        /// Gets the current state of the Logo.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo Logo()
        {
            // With no argument this asks for the logo state; the overload below sends a bool byte
            // to change it.
            WriteInfo info = CommandStart(Commands.DevCmd.Logo);
            return info;
        }

        /// <summary>
        /// Sets the current state of the Logo.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo Logo(bool enable)
        {
            // This is the same sub-command as the query, told apart only by the extra enable byte.
            WriteInfo info = CommandStart(Commands.DevCmd.Logo);
            info.Add(enable);

            return info;
        }

        /// <summary>
        /// Instructs the RES 10 to start loading firmware from USB to the Accumax cards.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo AccLoad()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.AccLoad);
            return info;
        }

        /// <summary>
        /// Gets info about the boot and load progress for the Accumax board.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo AccUpdateInfo()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.AccUpdateInfo);
            return info;
        }

        /// <summary>
        /// Gets infomation about the Accumax that is linked to the device.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo AccLinkInfo()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.AccLinkedInfo);
            return info;
        }

        /// <summary>
        /// Gets infomation about the loading BoB firmware based on state.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo BobUpdateInfo()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.BobUpdateInfo);
            return info;
        }

        /// <summary>
        /// Resets the EEPROM stored properties.
        /// </summary>
        /// <returns></returns>
        public static WriteInfo FactoryReset()
        {
            WriteInfo info = CommandStart(Commands.DevCmd.FactoryReset);
            return info;
        }

        /// <summary>
        /// Every developer packet starts with the Developer group byte, followed by the sub-command
        /// byte.
        /// </summary>
        private static WriteInfo CommandStart(Commands.DevCmd command)
        {
            WriteInfo info = new WriteInfo();
            info.Add((byte)Commands.Cmd.Developer);
            info.Add((byte)command);

            return info;
        }

    }

    /// <summary>
    /// Decoders for developer command replies; each one reads fields in wire order from the current
    /// position of the ReadInfo.
    /// </summary>
    public static class DeveloperConvert
    {
        /// <summary>
        /// Gets which Accumax cards are fitted.
        /// </summary>
        /// <param name="read">The response from the AccFitted method.</param>
        /// <returns></returns>
        public static ushort[] AccFitted(ReadInfo read)
        {
            // C# evaluates array initialisers left to right, so element 0 is the first UInt16 in
            // the reply.
            return new ushort[]
            {
                read.GetNextUInt16(),
                read.GetNextUInt16()
            };
        }

        /// <summary>
        /// Gets whether the Logo is enabled.
        /// </summary>
        /// <param name="read">The response from the Logo method.</param>
        public static bool Logo(ReadInfo read)
        {
            return read.GetNextBool();
        }

        /// <summary>
        /// Converts the response from the developer AccUpdateInfo comamnd to a AccUpdateInfo instance.
        /// </summary>
        /// <param name="read"></param>
        /// <returns></returns>
        public static AccUpdateInfo AccUpdateInfo(ReadInfo read)
        {
            // Arguments are evaluated left to right, which keeps the read order in line with the
            // byte layout: three bytes, two UInt32 counts, then two error bytes.
            return new AccUpdateInfo((AccMode)read.GetNextByte(),
                                (AccBootState)read.GetNextByte(),
                                (AccLoadState)read.GetNextByte(),
                                read.GetNextUInt32(),
                                read.GetNextUInt32(),
                                (AccBootError)read.GetNextByte(),
                                (AccLoadError)read.GetNextByte());
        }

        public static AccLinkData AccLinkedInfo(ReadInfo read)
        {
            // The state byte is read first because it heads the reply, but it is cast to
            // AccLinkState only at the end.
            byte state = read.GetNextByte();

            bool canResponding = read.GetNextBool();
            bool dcResponding = read.GetNextBool();

            ushort canBootVersion = read.GetNextUInt16();
            ushort dcBootVersion = read.GetNextUInt16();

            // The CAN block is read before the DC block; each is one Int32 followed by six bools.
            AccSingleLinkedInfo can = new AccSingleLinkedInfo(read.GetNextInt32(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool());

            AccSingleLinkedInfo dc = new AccSingleLinkedInfo(read.GetNextInt32(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool(),
                                                                read.GetNextBool());

            return new AccLinkData((AccLinkState)state, canResponding, dcResponding, canBootVersion, dcBootVersion, can, dc);
        }

        public static BobUpdateInfo BobUpdateInfo(ReadInfo read)
        {
            // One state byte, then the remaining and total counts, each as a UInt32.
            return new BobUpdateInfo((BobStartupState)read.GetNextByte(),
                                        read.GetNextUInt32(),
                                        read.GetNextUInt32());
        }
    }
}
