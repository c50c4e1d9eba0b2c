using System;
using System.IO;
using PrivoNex.USB;
using Obvavia.Motion8;
using Obvavia.Motion8.Commands;

namespace Obvavia.Motion8.Commands
{
    /// <summary>
    /// Settings commands are used to retrieve and control device settings that can be
    /// modified by the user.  The commands tend to be simple calls for fixed data elements
    /// (byte, word, long).  As a result the commands are based around the simple data type
    /// and the value to write is specified as an argument.
    /// Example:  To set step-size
    ///     var cmd = new SettingsCommand();
    ///     var writeInfo = cmd.StepSize(Device.ManipulatorLeft, 32);
    ///     usbtrans.Write(writeInfo);
    /// </summary>
    public class SettingsCommand
    {
        /// <summary>
        /// A converter is created once per command object and exposed through Convert. It is used
        /// to turn raw reply values into units such as microns or microns per second.
        /// </summary>
        private readonly SettingsConvert _Convert;

        /// <summary>
        /// constructor for the settings command include a settings convert object.
        /// </summary>
        public SettingsCommand()
        {
            _Convert = new SettingsConvert();
        }


        /// <summary>
        /// The convert object is used to pull the data counts/bytes/words/etc into
        /// a reasonable values, position is converted from counts to microns, top speed
        /// is converted to microns per second, etc.
        /// </summary>
        public SettingsConvert Convert
        {
            get
            {
                return _Convert;
            }
        }


        /// <summary>
        /// command to read the step size for a device.
        /// </summary>
        /// <param name="device">device to read step size from.</param>
        /// <returns>USB write info.</returns>
        public WriteInfo StepSize(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.StepSize);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write ste psize for a device.
        /// </summary>
        /// <param name="device">device to write step size to.</param>
        /// <param name="stepSize">step size.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo StepSize(Device device, int stepSize)
        {
            var info = CommandStart(Commands.SettingsCmd.StepSize);
            info.Add((byte)device);
            // This reuses the StepSize id. The extra int after the device byte is what makes it a
            // write instead of a read.
            info.Add(stepSize);
            return info;
        }


        /// <summary>
        /// command to store the current position as the home-in position.
        /// </summary>
        /// <param name="device">device to store home-in position for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetHomeInPosition(Device device)
        {
            // No position value is sent. The controller stores its own current position for this
            // device.
            var info = CommandStart(Commands.SettingsCmd.HomeIn);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to read the home-in move mode.
        /// </summary>
        /// <param name="device">device to read home-in move mode.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetHomeInMode(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.HomeInMode);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// Command to set the home-in move mode for a device.
        /// </summary>
        /// <param name="device">device to set the home-in move mode for.</param>
        /// <param name="mode">home-in mode</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetHomeInMode(Device device, HomeInMode mode)
        {
            var info = CommandStart(Commands.SettingsCmd.HomeInMode);
            info.Add((byte)device);
            info.Add((byte)mode);
            return info;
        }


        /// <summary>
        /// command to store the current position as the home-out position.
        /// </summary>
        /// <param name="device">device to send command to.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetHomeOutPosition(Device device)
        {
            // No position value is sent. The controller stores its own current position for this
            // device.
            var info = CommandStart(Commands.SettingsCmd.HomeOut);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to read the run-current for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo RunCurrent(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.RunCurrent);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write the run-current for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <param name="current">current value in milli-amps ( 0 to 750 )</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo RunCurrent(Device device, Axis axis, ushort current)
        {
            var info = CommandStart(Commands.SettingsCmd.RunCurrent);
            info.Add((byte)device);
            info.Add((byte)axis);
            // The value is not range-checked here. The 0–750 mA limit in the doc comment is left
            // to the caller or the device.
            info.Add(current);
            return info;
        }


        /// <summary>
        /// command to read the standby-current for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo StandbyCurrent(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.StandbyCurrent);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write the standby-current for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <param name="current">current value in milli-amps ( 0 to 750 )</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo StandbyCurrent(Device device, Axis axis, ushort current)
        {
            var info = CommandStart(Commands.SettingsCmd.StandbyCurrent);
            info.Add((byte)device);
            info.Add((byte)axis);
            // The value is not range-checked here. The 0–750 mA limit in the doc comment is left
            // to the caller or the device.
            info.Add(current);
            return info;
        }


        /// <summary>
        /// command to read the current-reduction-time for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ReduceCurrentTime(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.ReduceCurrentTime);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write the current-reduction-time for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <param name="reduceTimeMs">reduction time in ms time after motion is complete.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ReduceCurrentTime(Device device, Axis axis, uint reduceTimeMs)
        {
            var info = CommandStart(Commands.SettingsCmd.ReduceCurrentTime);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(reduceTimeMs);
            return info;
        }


        /// <summary>
        /// command to read the current-reduction-slope for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ReduceCurrentSlope(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.ReduceCurrentSlope);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write the current-reduction-slope for a device and axis.
        /// </summary>
        /// <param name="device">device to write run-current for.</param>
        /// <param name="axis">axis to read run-current for.</param>
        /// <param name="slope">reduce current at 10% per second, this would be 100.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ReduceCurrentSlope(Device device, Axis axis, ushort slope)
        {
            var info = CommandStart(Commands.SettingsCmd.ReduceCurrentSlope);
            info.Add((byte)device);
            info.Add((byte)axis);
            // The slope is in tenths of a percent per second, so 10 %/s is sent as 100.
            info.Add(slope);
            return info;
        }


        /// <summary>
        /// command to read UStep value for a device and axis.
        /// </summary>
        /// <param name="device">write UStep for.</param>
        /// <param name="axis">write UStep for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo UStep(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.UStep);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write UStep value for a device and axis.
        /// </summary>
        /// <param name="device">write UStep for.</param>
        /// <param name="axis">write UStep for.</param>
        /// <param name="ustep">step per revolution on motor.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo UStep(Device device, Axis axis, ushort ustep)
        {
            var info = CommandStart(Commands.SettingsCmd.UStep);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(ustep);
            return info;
        }


        /// <summary>
        /// command to read angle resolution for a device and axis.
        /// </summary>
        /// <param name="device">device to read angle resolution from.</param>
        /// <param name="axis">axis to read angle resolution from.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AngleResolution(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.AngleResolution);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write angle resolution for a device and axis.
        /// </summary>
        /// <param name="device">device to write angle resolution for.</param>
        /// <param name="axis">axis to write angle resolution for.</param>
        /// <param name="angleResolution">angle resolution.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AngleResolution(Device device, Axis axis, AngleResolution angleResolution)
        {
            var info = CommandStart(Commands.SettingsCmd.AngleResolution);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add((byte)angleResolution);
            return info;
        }


        /// <summary>
        /// command to read axis-type for a device and axis.
        /// </summary>
        /// <param name="device">device to read axis type from.</param>
        /// <param name="axis">axis to read axis type from.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AxisType(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.AxisType);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write axis-type for a device and axis.
        /// </summary>
        /// <param name="device">device to write axis type for.</param>
        /// <param name="axis">axis to write axis type for.</param>
        /// <param name="axisType">axis type.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AxisType(Device device, Axis axis, AxisType axisType)
        {
            var info = CommandStart(Commands.SettingsCmd.AxisType);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add((byte)axisType);
            return info;
        }


        /// <summary>
        /// command to read virtual-componenet-1 for a device and axis.
        /// </summary>
        /// <param name="device">device to write virutal component for.</param>
        /// <param name="axis">axis to write virtual component for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo VirtualComponent1(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.VirtualComponent1);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write virtual-component-1 for a device and axis.
        /// </summary>
        /// <param name="device">device to write virtual component for.</param>
        /// <param name="axis">axis to write virtual component for.</param>
        /// <param name="virtualComponent1">virtual component-1.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo VirtualComponent1(Device device, Axis axis, Axis virtualComponent1)
        {
            var info = CommandStart(Commands.SettingsCmd.VirtualComponent1);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add((byte)virtualComponent1);
            return info;
        }


        /// <summary>
        /// command to read vercial-component-2 for a device and axis.
        /// </summary>
        /// <param name="device">device to write virutal component for.</param>
        /// <param name="axis">axis to write virtual component for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo VirtualComponent2(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.VirtualComponent2);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write virtual-component-2 for a device and axis.
        /// </summary>
        /// <param name="device">device to write virtual component for.</param>
        /// <param name="axis">axis to write virtual component for.</param>
        /// <param name="virtualComponent2">virtual component-2.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo VirtualComponent2(Device device, Axis axis, Axis virtualComponent2)
        {
            var info = CommandStart(Commands.SettingsCmd.VirtualComponent2);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add((byte)virtualComponent2);
            return info;
        }


        /// <summary>
        /// command to read virtual angle source for a device and axis.
        /// </summary>
        /// <param name="device">device to read virutal angle source for.</param>
        /// <param name="axis">axis to read virtual angle source for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo VirtualAngleSource(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.VirtualAngleSource);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write virtual angle source for a device and axis.
        /// </summary>
        /// <param name="device">device to write virutal angle source for.</param>
        /// <param name="axis">axis to write virtual angle source for.</param>
        /// <param name="virtualAngleSource">angle source.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo VirtualAngleSource(Device device, Axis axis, Axis virtualAngleSource)
        {
            var info = CommandStart(Commands.SettingsCmd.VirtualAngleSource);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add((byte)virtualAngleSource);
            return info;
        }


        /// <summary>
        /// command to read profile axis association for a device and profile.
        /// </summary>
        /// <param name="device">device to read the profile axis assignment from.</param>
        /// <param name="profile">profile number to read.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ProfileAxisAssignment(Device device, byte profile)
        {
            var info = CommandStart(Commands.SettingsCmd.ProfileAxisAssignment);
            info.Add((byte)device);
            // The profile is sent as a raw byte. Its valid range is not checked here.
            info.Add(profile);
            return info;
        }


        /// <summary>
        /// command to write profile axis association for a device and profile.
        /// </summary>
        /// <param name="device">device to write the profile axis assignment to.</param>
        /// <param name="profile">profile number to write.</param>
        /// <param name="axisFlags">profile axis flags.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ProfileAxisAssignment(Device device, byte profile, AxisFlags axisFlags)
        {
            var info = CommandStart(Commands.SettingsCmd.ProfileAxisAssignment);
            info.Add((byte)device);
            info.Add(profile);
            // The flags are narrowed to one byte, so only the low eight axis bits are kept.
            info.Add((byte)axisFlags);
            return info;
        }


        /// <summary>
        /// command to read top speed for a device and profile.
        /// </summary>
        /// <param name="device">device to read top speed from.</param>
        /// <param name="profile">profile to read top speed from.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo TopSpeed(Device device, byte profile)
        {
            var info = CommandStart(Commands.SettingsCmd.TopSpeed);
            info.Add((byte)device);
            info.Add(profile);
            return info;
        }


        /// <summary>
        /// command to write top speed for a device and profile.
        /// </summary>
        /// <param name="device">device to write top speed to.</param>
        /// <param name="profile">profile to write top speed to.</param>
        /// <param name="top_speed_ums">top speed in microns per second.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo TopSpeed(Device device, byte profile, double top_speed_ums)
        {
            var info = CommandStart(Commands.SettingsCmd.TopSpeed);
            info.Add((byte)device);
            info.Add(profile);
            // The value is passed on as a double in microns per second. Any conversion to device
            // units is not done by this class.
            info.Add(top_speed_ums);
            return info;
        }


        /// <summary>
        /// command to read acceleration for a device and profile.
        /// </summary>
        /// <param name="device">device to read acceleration for.</param>
        /// <param name="profile">profile to read acceleration for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Acceleration(Device device, byte profile)
        {
            var info = CommandStart(Commands.SettingsCmd.Acceleartion);
            info.Add((byte)device);
            info.Add(profile);
            return info;
        }


        /// <summary>
        /// command to write acceleration for a device and profile.
        /// </summary>
        /// <param name="device">device to write acceleration for.</param>
        /// <param name="profile">profile to write acceleration for.</param>
        /// <param name="acceleration_ums2">acceleration in microns per second^2.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Acceleration(Device device, byte profile, double acceleration_ums2)
        {
            var info = CommandStart(Commands.SettingsCmd.Acceleartion);
            info.Add((byte)device);
            info.Add(profile);
            // The value is passed on as a double in microns per second squared. Any conversion to
            // device units is not done by this class.
            info.Add(acceleration_ums2);
            return info;
        }


        /// <summary>
        /// command to read the device type (MOM, Common Multiple, etc) for a device.
        /// </summary>
        /// <param name="device">device to read device type for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo DeviceType(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.DeviceType);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write the device type (MOM, Common Multiple, etc) for a device.
        /// </summary>
        /// <param name="device">device to write device type for.</param>
        /// <param name="deviceType">device type.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo DeviceType(Device device, DeviceType deviceType)
        {
            var info = CommandStart(Commands.SettingsCmd.DeviceType);
            info.Add((byte)device);
            info.Add((byte)deviceType);
            return info;
        }


        /// <summary>
        /// command to read the description string for a device.
        /// </summary>
        /// <param name="device">device to read description for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Description(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.Description);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write the description string for a device.
        /// </summary>
        /// <param name="device">write description for.</param>
        /// <param name="descrition">description string.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Description(Device device, string descrition)
        {
            // Encoding.ASCII turns any character outside 0–127 into '?'. A null string throws
            // here, before any packet is built. An empty string yields a packet holding only the
            // group, command and device bytes.
            var allDescrition = System.Text.Encoding.ASCII.GetBytes(descrition);
            var info = CommandStart(Commands.SettingsCmd.Description);
            info.Add((byte)device);
            for (var i = 0; i < allDescrition.Length; i++)
            {
                // At most 32 characters are sent, and longer text is cut off without an error. For
                // example, a 40-character string sends bytes 0–31 only. No terminator or length
                // byte is added, so the packet length alone marks where the text ends.
                if (i >= 32)
                {
                    break;
                }
                info.Add((byte)allDescrition[i]);
            }
            return info;
        }


        /// <summary>
        /// command to read the axes that are used by the stage for a given device.
        /// </summary>
        /// <param name="device">device to read axes used from.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AxesUsed(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.AxesUsed);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write the axes that are used by the stage for a given device.
        /// </summary>
        /// <param name="device">device to write axes used for.</param>
        /// <param name="used">axes used flags.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AxesUsed(Device device, AxisFlags used)
        {
            var info = CommandStart(Commands.SettingsCmd.AxesUsed);
            info.Add((byte)device);
            // The flags are narrowed to one byte, so only the low eight axis bits are kept.
            info.Add((byte)used);
            return info;
        }


        /// <summary>
        /// command to read the combined axis for a device.
        /// </summary>
        /// <param name="device">device to read the see combined axis for.</param>
        /// <param name="axis">axis flag to read see combined status.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AxisCombined(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.AxisCombined);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to query a combined setting for a device profile.
        /// </summary>
        /// <param name="device">device to read the profiles combined status.</param>
        /// <param name="profile">profile to query combined status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ProfileCombined(Device device, byte profile)
        {
            var info = CommandStart(Commands.SettingsCmd.ProfileCombined);
            info.Add((byte)device);
            info.Add(profile);
            return info;
        }


        /// <summary>
        /// command to read the device sub-type
        /// The device based on the Obvavia documentation can be of the following types:
        ///     None            - virtual stage
        ///     PatchScopeZFlip - PatchScope with axis inversion
        ///     CommonMultiple  - Common multiple
        ///     PatchScope      - patch scope
        ///     MultiPatch      - multi patch
        /// </summary>
        /// <param name="device">device to read the device sub-type for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo DeviceSubType(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.DeviceSubType);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write the device sub-type
        /// The device based on the Obvavia documentation can be of the following types:
        ///     None            - virtual stage
        ///     PatchScopeZFlip - PatchScope with axis inversion
        ///     CommonMultiple  - Common multiple
        ///     PatchScope      - patch scope
        ///     MultiPatch      - multi patch
        /// </summary>
        /// <param name="device">device to set the device sub-type for.</param>
        /// <param name="deviceSubType">device sub-type.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo DeviceSubType(Device device, DeviceType deviceSubType)
        {
            var info = CommandStart(Commands.SettingsCmd.DeviceSubType);
            info.Add((byte)device);
            info.Add((byte)deviceSubType);
            return info;
        }


        /// <summary>
        /// command to query all of the settings for a given channel off of the controller.
        /// </summary>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Map()
        {
            // Unlike the other read commands, this one carries no device byte, because the map
            // spans the whole controller.
            var info = CommandStart(Commands.SettingsCmd.Map);
            return info;
        }


        /// <summary>
        /// commanm to write the channel mapping for the controller.
        /// </summary>
        /// <param name="map">channel map array.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        /// <exception cref="InvalidDataException"></exception>
        public WriteInfo Map(ChannelMap[] map)
        {
            // The controller map always covers exactly eight channels. Any other length is
            // rejected before any bytes are written, so a short map is never sent as a partial
            // packet.
            if (map.Length != 8)
            {
                throw new InvalidDataException();
            }
            var info = CommandStart(Commands.SettingsCmd.Map);
            // Each channel adds a device byte and then an axis byte, in array order. The array
            // index is the channel number, so eight entries give 16 payload bytes after the
            // two-byte header.
            foreach (var channel in map)
            {
                info.Add((byte)channel.Device);
                info.Add((byte)channel.Axis);
            }
            return info;
        }


        /// <summary>
        /// command to read dynamic home-in offset for a device.
        /// </summary>
        /// <param name="device">device to read dynamic home-in offset for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo DynamicHomeInOffset(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.DynamicHomeInOffset);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write dynamic home-in offset for a device.
        /// </summary>
        /// <param name="device">device to write dynamic home-in offset for.</param>
        /// <param name="offset">dynamic home-in offset in counts.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo DynamicHomeInOffset(Device device, int offset)
        {
            var info = CommandStart(Commands.SettingsCmd.DynamicHomeInOffset);
            info.Add((byte)device);
            info.Add(offset);
            return info;
        }


        /// <summary>
        /// command to read use-fixed-angle status for a device and axis.
        /// </summary>
        /// <param name="device">device to read use-fixed-angle status.</param>
        /// <param name="axis">axis to read use-fixed-angle status.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo UseFixedAngle(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.UseFixedAngle);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write use-fixed-angle status for a device and axis.
        /// </summary>
        /// <param name="device">device to write use-fixed-angle status.</param>
        /// <param name="axis">axis to write use-fixed-angle status.</param>
        /// <param name="useFixedAngle">true = use fixed angle</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo UseFixedAngle(Device device, Axis axis, bool useFixedAngle)
        {
            var info = CommandStart(Commands.SettingsCmd.UseFixedAngle);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(useFixedAngle);
            return info;
        }


        /// <summary>
        /// command to read fixed angle for a device and axis.
        /// </summary>
        /// <param name="device">device to read fixed angle for.</param>
        /// <param name="axis">axis to read fixed angle for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo FixedAngle(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.FixedAngle);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write fixed angle for a device and axis.
        /// </summary>
        /// <param name="device">device to write fixed angle for.</param>
        /// <param name="axis">axis to write fixed angle for.</param>
        /// <param name="fixedAngle">fixed angle in degrees.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo FixedAngle(Device device, Axis axis, double fixedAngle)
        {
            var info = CommandStart(Commands.SettingsCmd.FixedAngle);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(fixedAngle);
            return info;
        }


        /// <summary>
        /// command to query control settings for a device.
        /// </summary>
        /// <param name="device">Device to read control settings from</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Control(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.Control);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// Command to write control settings for a device.
        /// </summary>
        /// <param name="device">device to write control settings to.</param>
        /// <param name="map">control profile</param>
        /// <param name="ppeMap">second control profile</param>
        /// <param name="reverseX">true = reverse x-axis</param>
        /// <param name="reverseY">true = reverse y-axis</param>
        /// <param name="reverseZ">true = reverse z=axis</param>
        /// <param name="slowScale">low velocity scale factor.</param>
        /// <param name="fastScale">high velocity scale factor.</param>
        /// <param name="velBtnSlow">low velocity button setting</param>
        /// <param name="velBtnFast">high velocity button setting</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Control(Device device, PplMap map, PplMap ppeMap, bool reverseX, bool reverseY, bool reverseZ, float slowScale, float fastScale, int velBtnSlow, int velBtnFast)
        {
            // The field order here is the wire layout: the two maps, the three reverse flags, the two scale
            // factors, then the two button settings. Changing the order or a parameter type shifts
            // every later field.
            var info = CommandStart(Commands.SettingsCmd.Control);
            info.Add((byte)device);
            // The enum is narrowed to one byte, so PplMap values must fit in 0–255.
            info.Add((byte)map);
            info.Add((byte)ppeMap);
            info.Add(reverseX);
            info.Add(reverseY);
            info.Add(reverseZ);
            info.Add(slowScale);
            info.Add(fastScale);
            info.Add(velBtnSlow);
            info.Add(velBtnFast);
            return info;
        }


        /// <summary>
        /// command to read reverse units status on a device.
        /// </summary>
        /// <param name="device">device to read reverse units status for.</param>
        /// <param name="axis">axis to read reverse units status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetReverseUnits(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.ReverseUnits);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write reverse units status on a device.
        /// </summary>
        /// <param name="device">device to write reverse units status for.</param>
        /// <param name="axis">axis to write reverse units status for.</param>
        /// <param name="reverse">true = reverse units</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetReverseUnits(Device device, Axis axis, bool reverse)
        {
            var info = CommandStart(Commands.SettingsCmd.ReverseUnits);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(reverse);
            return info;
        }


        /// <summary>
        /// command to read flip virtual axis status on a device.
        /// </summary>
        /// <param name="device">device to read flip virtual axis status for.</param>
        /// <param name="axis">axis to read flip virtual axis status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetFlipVirtual(Device device, Axis axis)
        {
            // This uses the FlipVirtualComponent1 id, so it reads the same setting that
            // SetFlipVirtualComponent1 writes.
            var info = CommandStart(Commands.SettingsCmd.FlipVirtualComponent1);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write flip virtual component-1 status on a device.
        /// </summary>
        /// <param name="device">device to write flip virtual component-1 status for.</param>
        /// <param name="axis">axis to write flip virtual component-1 status for.</param>
        /// <param name="flip">true = flip virtual component-1</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetFlipVirtualComponent1(Device device, Axis axis, bool flip)
        {
            var info = CommandStart(Commands.SettingsCmd.FlipVirtualComponent1);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(flip);
            return info;
        }


        /// <summary>
        /// command to read allow negative angles status on a device.
        /// </summary>
        /// <param name="device">device to read allow negative angles status for.</param>
        /// <param name="axis">axis to read allow negative angkes status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetAllowNegativeAngles(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.AllowNegativeAngles);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write allow negative angles status on a device.
        /// </summary>
        /// <param name="device">device to write allow negative angles status for.</param>
        /// <param name="axis">axis to write allow negative angles status for.</param>
        /// <param name="allow">true = allow negative angles</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetAllowNegativeAngles(Device device, Axis axis, bool allow)
        {
            var info = CommandStart(Commands.SettingsCmd.AllowNegativeAngles);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(allow);
            return info;
        }


        /// <summary>
        /// command to read objective settings for a device.
        /// </summary>
        /// <param name="device">Device to read objective settings from</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Objective(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.Objective);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write objective settings for a device.
        /// </summary>
        /// <param name="device">device to write objective settings to.</param>
        /// <param name="speed">objective velocity</param>
        /// <param name="liftDistance">distance to lift objective</param>
        /// <param name="displacementDistance">distance objective is displaced</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo Objective(Device device, int speed, int liftDistance, int displacementDistance)
        {
            var info = CommandStart(Commands.SettingsCmd.Objective);
            info.Add((byte)device);
            info.Add(speed);
            info.Add(liftDistance);
            info.Add(displacementDistance);
            return info;
        }


        /// <summary>
        /// command to read objective front description for a device.
        /// </summary>
        /// <param name="device">device to read description for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ObjectiveFrontDescription(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.ObjectiveFrontDescription);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write objective front description for a device.
        /// </summary>
        /// <param name="device">write description for.</param>
        /// <param name="descrition">description string.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ObjectiveFrontDescription(Device device, string descrition)
        {
            // Same encoding as Description: non-ASCII characters become '?', a null string throws,
            // and an empty string leaves only the device byte.
            var allDescrition = System.Text.Encoding.ASCII.GetBytes(descrition);
            var info = CommandStart(Commands.SettingsCmd.ObjectiveFrontDescription);
            info.Add((byte)device);
            for (var i = 0; i < allDescrition.Length; i++)
            {
                // Text is cut off at 32 bytes without an error, the same limit as the other
                // description writers.
                if (i >= 32)
                {
                    break;
                }
                info.Add((byte)allDescrition[i]);
            }
            return info;
        }


        /// <summary>
        /// command to read objective rear description for a device.
        /// </summary>
        /// <param name="device">device to read description for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ObjectiveRearDescription(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.ObjectiveRearDescription);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write objective rear description for a device.
        /// </summary>
        /// <param name="device">write description for.</param>
        /// <param name="descrition">description string.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo ObjectiveRearDescription(Device device, string descrition)
        {
            // Same encoding as Description: non-ASCII characters become '?', a null string throws,
            // and an empty string leaves only the device byte.
            var allDescrition = System.Text.Encoding.ASCII.GetBytes(descrition);
            var info = CommandStart(Commands.SettingsCmd.ObjectiveRearDescription);
            info.Add((byte)device);
            for (var i = 0; i < allDescrition.Length; i++)
            {
                // Text is cut off at 32 bytes without an error, the same limit as the other
                // description writers.
                if (i >= 32)
                {
                    break;
                }
                info.Add((byte)allDescrition[i]);
            }
            return info;
        }


        /// <summary>
        /// command to read step control status on a device.
        /// </summary>
        /// <param name="device">device to read step control status for.</param>
        /// <param name="axis">axis to read step control status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetStepControl(Device device, Axis axis)
        {
            var info = CommandStart(Commands.SettingsCmd.StepControl);
            info.Add((byte)device);
            info.Add((byte)axis);
            return info;
        }


        /// <summary>
        /// command to write step control status on a device.
        /// </summary>
        /// <param name="device">device to write step control status for.</param>
        /// <param name="axis">axis to write step control status for.</param>
        /// <param name="stepControl">step control status</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetStepControl(Device device, Axis axis, int stepControl)
        {
            var info = CommandStart(Commands.SettingsCmd.StepControl);
            info.Add((byte)device);
            info.Add((byte)axis);
            info.Add(stepControl);
            return info;
        }


        /// <summary>
        /// command to read follow ABCD matrix status on a device.
        /// </summary>
        /// <param name="device">device to read follow ABCD matrix status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetFollowABCD(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowABCD);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write follow ABCD matrix status on a device.
        /// </summary>
        /// <param name="device">device to write follow ABCD matrix status for.</param>
        /// <param name="matrix">follow matrix</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetFollowABCD(Device device, FollowMatrix matrix)
        {
            // The fields go out in A, B, C, D order. Reordering them changes which coefficient the
            // controller receives in each slot.
            var info = CommandStart(Commands.SettingsCmd.FollowABCD);
            info.Add((byte)device);
            info.Add(matrix.A);
            info.Add(matrix.B);
            info.Add(matrix.C);
            info.Add(matrix.D);
            return info;
        }


        /// <summary>
        /// command to read follow reverse Z status on a device.
        /// </summary>
        /// <param name="device">device to read follow reverse Z status for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetFollowReverseZ(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowReverseZ);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write follow reverse Z status on a device.
        /// </summary>
        /// <param name="device">device to write follow reverse Z status for.</param>
        /// <param name="reverse">true = reverse Z axis</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetFollowReverseZ(Device device, bool reverse)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowReverseZ);
            info.Add((byte)device);
            info.Add(reverse);
            return info;
        }


        /// <summary>
        /// command to read follow offset for a device.
        /// </summary>
        /// <param name="device">device to read follow offset for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetFollowOffset(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowOffset);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write follow offset for a device.
        /// </summary>
        /// <param name="device">device to write follow offset for.</param>
        /// <param name="offset">follow offset</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetFollowOffset(Device device, Xyz<int> offset)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowOffset);
            info.Add((byte)device);
            // The offset goes out in X, Y, Z order, one int-sized Add per component.
            info.Add(offset.X);
            info.Add(offset.Y);
            info.Add(offset.Z);
            return info;
        }


        /// <summary>
        /// command to read follow mode for a device.
        /// </summary>
        /// <param name="device">device to read follow mode for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo GetFollowMode(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowMode);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// Command to write follow mode for a device.
        /// </summary>
        /// <param name="device">device to write follow mode for.</param>
        /// <param name="mode">follow mode</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetFollowMode(Device device, FollowMode mode)
        {
            var info = CommandStart(Commands.SettingsCmd.FollowMode);
            info.Add((byte)device);
            info.Add((byte)mode);
            return info;
        }


        /// <summary>
        /// command to read patch scope settings for a device.
        /// </summary>
        /// <param name="device">device to read patch scope settings for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScope(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.PatchScope);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write patch scope settings for a device.
        /// </summary>
        /// <param name="device">device to write patch scope settings for.</param>
        /// <param name="objectiveSlowSpeed">objective slow speed</param>
        /// <param name="objectiveSlowDistance">objective slow distance</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScope(Device device, int objectiveSlowSpeed, int objectiveSlowDistance)
        {
            var info = CommandStart(Commands.SettingsCmd.PatchScope);
            info.Add((byte)device);
            info.Add(objectiveSlowSpeed);
            info.Add(objectiveSlowDistance);
            return info;
        }


        /// <summary>
        /// command to read patch cope filter-1 description for a device.
        /// </summary>
        /// <param name="device">device to read description for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScopeFilter1Description(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.PatchScopeFilter1Description);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write patch cope filter-1 description for a device.
        /// </summary>
        /// <param name="device">write description for.</param>
        /// <param name="descrition">description string.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScopeFilter1Description(Device device, string descrition)
        {
            // Same encoding as Description: non-ASCII characters become '?', a null string throws,
            // and an empty string leaves only the device byte.
            var allDescrition = System.Text.Encoding.ASCII.GetBytes(descrition);
            var info = CommandStart(Commands.SettingsCmd.PatchScopeFilter1Description);
            info.Add((byte)device);
            for (var i = 0; i < allDescrition.Length; i++)
            {
                // Text is cut off at 32 bytes without an error, the same limit as the other
                // description writers.
                if (i >= 32)
                {
                    break;
                }
                info.Add((byte)allDescrition[i]);
            }
            return info;
        }


        /// <summary>
        /// command to read patch cope filter-2 description for a device.
        /// </summary>
        /// <param name="device">device to read description for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScopeFilter2Description(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.PatchScopeFilter2Description);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write patch cope filter-2 description for a device.
        /// </summary>
        /// <param name="device">write description for.</param>
        /// <param name="descrition">description string.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScopeFilter2Description(Device device, string descrition)
        {
            // Same encoding as Description: non-ASCII characters become '?', a null string throws,
            // and an empty string leaves only the device byte.
            var allDescrition = System.Text.Encoding.ASCII.GetBytes(descrition);
            var info = CommandStart(Commands.SettingsCmd.PatchScopeFilter2Description);
            info.Add((byte)device);
            for (var i = 0; i < allDescrition.Length; i++)
            {
                // Text is cut off at 32 bytes without an error, the same limit as the other
                // description writers.
                if (i >= 32)
                {
                    break;
                }
                info.Add((byte)allDescrition[i]);
            }
            return info;
        }


        /// <summary>
        /// command to read patch cope filter-3 description for a device.
        /// </summary>
        /// <param name="device">device to read description for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScopeFilter3Description(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.PatchScopeFilter3Description);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write patch cope filter-3 description for a device.
        /// </summary>
        /// <param name="device">write description for.</param>
        /// <param name="descrition">description string.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo PatchScopeFilter3Description(Device device, string descrition)
        {
            // Same encoding as Description: non-ASCII characters become '?', a null string throws,
            // and an empty string leaves only the device byte.
            var allDescrition = System.Text.Encoding.ASCII.GetBytes(descrition);
            var info = CommandStart(Commands.SettingsCmd.PatchScopeFilter3Description);
            info.Add((byte)device);
            for (var i = 0; i < allDescrition.Length; i++)
            {
                // Text is cut off at 32 bytes without an error, the same limit as the other
                // description writers.
                if (i >= 32)
                {
                    break;
                }
                info.Add((byte)allDescrition[i]);
            }
            return info;
        }


        /// <summary>
        /// command to read has MOC flag for a device.
        /// </summary>
        /// <param name="device">device to read has MOC flag for.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo HasMOC(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.HasMOC);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to write has MOC flag for a device.
        /// </summary>
        /// <param name="device">device to write has MOC flag for.</param>
        /// <param name="hasMOC">device has MOC</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo HasMOC(Device device, bool hasMOC)
        {
            var info = CommandStart(Commands.SettingsCmd.HasMOC);
            info.Add((byte)device);
            info.Add(hasMOC);
            return info;
        }


        /// <summary>
        /// command to read auto-config status.
        /// </summary>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AutoConfig()
        {
            // There is no device byte, because this setting is controller-wide.
            var info = CommandStart(Commands.SettingsCmd.AutoConfig);
            return info;
        }


        /// <summary>
        /// command to write auto-config status.
        /// </summary>
        /// <param name="autoConfig">true = auto configure devices</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AutoConfig(bool autoConfig)
        {
            var info = CommandStart(Commands.SettingsCmd.AutoConfig);
            info.Add(autoConfig);
            return info;
        }


        /// <summary>
        /// command to read logo brightness.
        /// </summary>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo LogoBrightness()
        {
            // There is no device byte, because this setting is controller-wide.
            var info = CommandStart(Commands.SettingsCmd.LogoBrightness);
            return info;
        }


        /// <summary>
        /// command to write logo brightness.
        /// </summary>
        /// <param name="brightness">logo brightness</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo LogoBrightness(byte brightness)
        {
            var info = CommandStart(Commands.SettingsCmd.LogoBrightness);
            // The brightness is sent as a single raw byte, 0–255, with no scaling.
            info.Add(brightness);
            return info;
        }


        /// <summary>
        /// command to read the angle calibration of the 8 channels.
        /// </summary>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AngleCalibration()
        {
            // There is no device byte, because this setting is controller-wide.
            return CommandStart(Commands.SettingsCmd.AngleCalibration);
        }


        /// <summary>
        /// command to write the angle calibration of the 8 channels.
        /// </summary>
        /// <param name="calibration">zero, minus 90 and plus 90 readings per channel</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo AngleCalibration(AngleCalibration[] calibration)
        {
            var info = CommandStart(Commands.SettingsCmd.AngleCalibration);
            foreach (var item in calibration)
            {
                info.Add(item.Zero);
                info.Add(item.M90);
                info.Add(item.P90);
            }
            return info;
        }


        /// <summary>
        /// command to calibrate the angle sensor of a device at zero degrees.
        /// </summary>
        /// <param name="device">device to calibrate.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo CalibrateAngle(Device device)
        {
            var info = CommandStart(Commands.SettingsCmd.CalibrateAngle);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to calibrate the angle sensor of a device at the given angle.
        /// </summary>
        /// <param name="device">device to calibrate.</param>
        /// <param name="angle">angle the device stands at, in degrees.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo CalibrateAngle(Device device, int angle)
        {
            var info = CommandStart(Commands.SettingsCmd.CalibrateAngle);
            info.Add((byte)device);
            info.Add(angle);
            return info;
        }


        /// <summary>
        /// command to set the condenser home in position.
        /// </summary>
        /// <param name="device">device to set the condenser home in position on.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetCondenserHomeInPosition(Device device)
        {
            // No position value is sent. The controller takes the condenser's current position
            // itself.
            var info = CommandStart(Commands.SettingsCmd.CondenserHomeIn);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// command to set the condenser home out position.
        /// </summary>
        /// <param name="device">device to set the condenser home out position on.</param>
        /// <returns>PrivoNex.USB.WriteInfo</returns>
        public WriteInfo SetCondenserHomeOutPosition(Device device)
        {
            // No position value is sent. The controller takes the condenser's current position
            // itself.
            var info = CommandStart(Commands.SettingsCmd.CondenserHomeOut);
            info.Add((byte)device);
            return info;
        }


        /// <summary>
        /// Every settings packet starts with the same two bytes: the fixed group byte 3, then the
        /// command id. All other fields follow after them, so this prefix must come first. Read and
        /// write requests share the command id. Only the fields added after the device byte tell
        /// the two apart.
        /// </summary>
        private WriteInfo CommandStart(Commands.SettingsCmd command)
        {
            var info = new WriteInfo();
            // The explicit byte cast makes this go in as a single byte rather than an int.
            info.Add((byte)3);
            // The command id is narrowed to one byte. An id above 255 would wrap silently, so
            // SettingsCmd values must stay within a byte.
            info.Add((byte)command);
            return info;
        }
    }
}
