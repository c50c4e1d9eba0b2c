/*
 * Defines the run and standby current pair for one axis, and a bag of device settings that groups
 * per-axis currents, microstep values, scales and reverse flags. It also nests control and
 * objective settings objects. M2DeviceSettings can only be created inside its own assembly. It
 * starts with default values, null, zero or false, until its properties are set. Its ToString
 * builds a multi-line report that embeds the nested objects' own ToString output.
 */
using Obvavia.Motion8;
using System;
using System.Text;

namespace Obvavia.Motion2
{
    /// <summary>
    /// Holds two unsigned 16-bit current values for one axis, run and standby, with no range
    /// checks.
    /// </summary>
    public class M2Currents
    {
        private ushort _Run;
        private ushort _Standby;

        public M2Currents(ushort run, ushort standby)
        {
            _Run = run;
            _Standby = standby;
        }

        public ushort Run { get { return _Run; } set { _Run = value; } }

        public ushort Standby { get { return _Standby; } set { _Standby = value; } }

        public override string ToString()
        {
            return $"Run: {_Run}, Standby: {_Standby}";
        }
    }

    public class M2DeviceSettings
    {
        /// <summary>
        /// The internal constructor stops code outside the assembly from creating instances. Every
        /// property begins at its default: null for the nullable values and references, 0 for the
        /// ushorts, and false for the flags.
        /// </summary>
        internal M2DeviceSettings()
        {
        }

        /// <summary>
        /// DeviceType and DeviceSubType use the same enum, and both are nullable, so an unset value
        /// stays null.
        /// </summary>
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

        public override string ToString()
        {
            var sb = new StringBuilder();
            // Calling ToString on a null Nullable returns an empty string, so an unset type prints
            // as "Device Type: " with no exception.
            sb.AppendLine($"Device Type: {DeviceType.ToString()}");
            sb.AppendLine($"Device Sub Type: {DeviceSubType.ToString()}");
            sb.AppendLine($"Description: {Description}");
            sb.AppendLine($"Top Speed: {TopSpeed}");
            sb.AppendLine($"Acceleration: {Acceleration}");
            sb.AppendLine($"Top Speed Z: {TopSpeedZ}");
            sb.AppendLine($"Acceleration Z: {AccelerationZ}");
            // A null M2Currents reference formats as empty text in the interpolation.
            sb.AppendLine($"X Currents: {XCurrents}");
            sb.AppendLine($"Y Currents: {YCurrents}");
            sb.AppendLine($"Z Currents: {ZCurrents}");
            sb.AppendLine($"A Currents: {ACurrents}");
            sb.AppendLine($"X UStep: {XUStep}");
            sb.AppendLine($"Y UStep: {YUStep}");
            sb.AppendLine($"Z UStep: {ZUStep}");
            sb.AppendLine($"A UStep: {AUStep}");
            sb.AppendLine($"X Scale: {XScale}");
            sb.AppendLine($"Y Scale: {YScale}");
            sb.AppendLine($"Z Scale: {ZScale}");
            sb.AppendLine($"A Scale: {AScale}");
            sb.AppendLine($"Reverse X: {ReverseX}");
            sb.AppendLine($"Reverse Y: {ReverseY}");
            sb.AppendLine($"Reverse Z: {ReverseZ}");
            sb.AppendLine($"Reverse A: {ReverseA}");
            // The nested ToString output brings its own "\n"-terminated lines, so the control
            // block spans several lines after this label.
            sb.AppendLine($"Control Settings: {ControlSettings}");
            sb.AppendLine($"Objective Settings: {ObjectiveSettings}");

            return sb.ToString();
        }
    }
}
