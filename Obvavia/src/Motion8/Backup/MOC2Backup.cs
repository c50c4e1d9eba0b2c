/*
 * Captures a rack's configuration into snapshot objects with nullable members and writes such a
 * snapshot back, at rack, device, axis and profile level. Each Get reads settings through helpers
 * that swallow exceptions and store null or default, so a snapshot can be partial. Each Set writes
 * only the non-null members, catches failures one setting at a time, and returns a count.
 * SettingRack.Set adds up the counts from the device Set calls, and each device adds the counts
 * from its axis, profile and follow Set calls.
 */
using System;
using System.Collections.Generic;
using Obvavia.Motion2;

namespace Obvavia.Motion8.Backup
{
    //SettingRack is the root level setting class, getting a settings object from a rack and setting it on another rack should copy the settings between them
    //the devices and axes can be individually copied too
    public class SettingDevice
    {
        /// <summary>
        /// Null on any member means it was not captured or is not to be written; Set skips it.
        /// </summary>
        public DeviceType? Type { get; set; }
        public DeviceType? SubType { get; set; }
        public bool? HasMOC { get; set; }
        public String Description { get; set; }
        public AxisFlags? AxesUsed { get; set; }
        /// <summary>
        /// Each axis is paired with its settings, because the axis is needed to address the write.
        /// </summary>
        public List<Tuple<Axis, SettingAxis>> Axis { get; set; }
        /// <summary>
        /// The list position is the profile number: index p is written to profile (byte)p.
        /// </summary>
        public List<SettingProfile> Profile { get; set; }
        public ControlSettings Control { get; set; }
        public ObjectiveSettings Objective { get; set; }
        public SettingFollow Follow { get; set; }
        public PatchScopeSettings Patchscope { get; set; }
        public string Filter1Description { get; set; }
        public string Filter2Description { get; set; }
        public string Filter3Description { get; set; }
        /// <summary>
        /// Members are written in declaration order, and a failing write is skipped while the rest
        /// still run. Control, Objective and Patchscope each go out in one combined call, which
        /// counts as one.
        /// </summary>
        public int Set(Motion8Rack rack, Device device)
        {
            int i = 0;
            if (Type.HasValue) i += this.Set(rack.SetDeviceType, device, Type.Value);
            if (SubType.HasValue) i += this.Set(rack.SetDeviceSubType, device, SubType.Value);
            if (HasMOC.HasValue) i += this.Set(rack.SetHasMOC, device, HasMOC.Value);
            if (Description != null) i += this.Set(rack.SetDescription, device, Description);
            if (AxesUsed.HasValue) i += this.Set(rack.SetAxesUsed, device, AxesUsed.Value);
            if (Axis != null)
                foreach (Tuple<Axis, SettingAxis> item in Axis)
                    i += item.Item2.Set(rack, device, item.Item1);
            if (Profile != null)
                for (int p = 0; p < Profile.Count; p++)
                    i += Profile[p].Set(rack, device, (byte)p);
            if (Control != null)
            {
                // Any exception from the combined write is swallowed and simply not counted.
                try
                {
                    rack.SetControlSettings(device, Control.Map, Control.PpeMap, Control.ReverseX, Control.ReverseY, Control.ReverseZ, Control.SlowScale, Control.FastScale, Control.VelocityButtonSlowSpeed, Control.VelocityButtonFastSpeed);
                    i++;
                }
                catch { }
            }
            if (Objective != null)
            {
                try
                {
                    rack.SetObjectiveSettings(device, Objective.Speed, Objective.LiftDistance, Objective.DisplacementDistance);
                   i++;
                }
                catch { }
            }
            // Follow counts each of its own writes, so it can add up to four.
            if (Follow != null)
                i += Follow.Set(rack, device);

            if (Patchscope != null)
            {
                try
                {
                    rack.SetPatchScopeSettings(device, Patchscope.ObjectiveSlowSpeed, Patchscope.ObjectiveSlowDistance);
                    i++;
                }
                catch { }
            }

            if (Filter1Description != null)
                i += this.Set(rack.SetPatchScopeFilter1Description, device, Filter1Description);
            if (Filter2Description != null)
                i += this.Set(rack.SetPatchScopeFilter2Description, device, Filter2Description);
            if (Filter3Description != null)
                i += this.Set(rack.SetPatchScopeFilter3Description, device, Filter3Description);


            return i;
        }

        /// <summary>
        /// Builds a snapshot by reading every setting. A read that throws leaves its member null,
        /// or default for the descriptions; axis and profile entries come from their own Get
        /// methods.
        /// </summary>
        public static SettingDevice Get(Motion8Rack rack, Device device)
        {
            SettingDevice settings = new SettingDevice();

            settings.Type = GetDeviceValueOrNullValueType(rack.GetDeviceType, device);
            settings.SubType = GetDeviceValueOrNullValueType(rack.GetDeviceSubType, device);
            settings.HasMOC = GetDeviceValueOrNullValueType(rack.GetHasMOC, device);
            settings.Description = GetDeviceValueOrNull(rack.GetDescription, device);
            settings.AxesUsed = GetDeviceValueOrNullValueType(rack.GetAxesUsed, device);

            settings.Axis = new List<Tuple<Axis, SettingAxis>>();
            // One entry per value of the Axis enum, in enum order.
            foreach (Object axis in Enum.GetValues(typeof(Axis)))
            {
                SettingAxis ax = SettingAxis.Get(rack, device, (Axis)axis);
                Tuple<Axis, SettingAxis> t = new Tuple<Axis, SettingAxis>((Axis)axis, ax);
                settings.Axis.Add(t);
            }
            settings.Profile = new List<SettingProfile>();
            // Falls back to 3 profiles when reading ProfileCount throws; the error is logged and
            // capture goes on.
            int profileCount = 3;
            try
            {
                profileCount = rack.ProfileCount;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error getting profile count, continuing with default");
            }
            // Because p is a byte, this loop ends only when profileCount is at most 255.
            for (byte p = 0; p < profileCount; p++)
                settings.Profile.Add(SettingProfile.Get(rack, device, p));

            // These getters return the whole settings object rather than a DeviceValue, so
            // GetOrNull is used instead of the DeviceValue helpers.
            settings.Control = GetOrNull(rack.GetControlSettings, device);
            settings.Objective = GetOrNull(rack.GetObjectiveSettings, device);
            settings.Follow = SettingFollow.Get(rack, device);
            settings.Patchscope = GetOrNull(rack.GetPatchScopeSettings, device);

            settings.Filter1Description = GetDeviceValueOrNull(rack.GetPatchScopeFilter1Description, device);
            settings.Filter2Description = GetDeviceValueOrNull(rack.GetPatchScopeFilter2Description, device);
            settings.Filter3Description = GetDeviceValueOrNull(rack.GetPatchScopeFilter3Description, device);

            return settings;
        }

        /// <summary>
        /// Unwraps DeviceValue&lt;T&gt;.Value. Any exception, whether from the read or from
        /// accessing Value, yields default(T), which is null for string.
        /// </summary>
        static T GetDeviceValueOrNull<T>(Func<Device, DeviceValue<T>> getFunction, Device device)
        {
            try
            {
                return getFunction(device).Value;
            }
            catch { }
            return default;
        }

        /// <summary>
        /// Returns null rather than default, so a failed read stays distinct from a real zero or
        /// false.
        /// </summary>
        static T? GetDeviceValueOrNullValueType<T>(Func<Device, DeviceValue<T>> getFunction, Device device) where T : struct
        {
            try
            {
                return getFunction(device).Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Used for getters that return the setting directly, without a DeviceValue wrapper.
        /// </summary>
        static T GetOrNull<T>(Func<Device, T> getFunction, Device device)
        {
            try
            {
                return getFunction(device);
            }
            catch { }
            return default;
        }

        /// <summary>
        /// Turns a write into 1 on success and 0 on any exception, so callers can add up the
        /// results.
        /// </summary>
        int Set<T>(Action<Device, T> setFuction, Device device, T value)
        {
            try
            {
                setFuction(device, value);
                return 1;
            }
            catch { }
            return 0;
        }
    }
    public class SettingFollow
    {
        public FollowMatrix Matrix { get; set; }
        public bool? ReverseZ { get; set; }
        public Xyz<int> Offset { get; set; }
        public FollowMode? Mode { get; set; }
        /// <summary>
        /// Writes up to four settings, and each counts only if it doesn't throw.
        /// </summary>
        public int Set(Motion8Rack rack, Device device)
        {
            int i = 0;
            if (Matrix != null) i += this.Set(rack.SetFollowMatrix, device, Matrix);
            // For a bool?, comparing with null is the same check as HasValue.
            if (ReverseZ != null) i += this.Set(rack.SetFollowReverseZ, device, ReverseZ.Value);
            if (Offset != null) i += this.Set(rack.SetFollowOffset, device, Offset);
            if (Mode != null) i += this.Set(rack.SetFollowMode, device, Mode.Value);
            return i;
        }
        /// <summary>
        /// If a read throws, Matrix and Offset become null and ReverseZ and Mode have no value.
        /// </summary>
        public static SettingFollow Get(Motion8Rack rack, Device device)
        {
            return new SettingFollow()
            {
                Matrix = GetOrNull(rack.GetFollowMatrix, device),
                ReverseZ = GetOrNullValueType(rack.GetFollowReverseZ, device),
                Offset = GetOrNull(rack.GetFollowOffset, device),
                Mode = GetOrNullValueType(rack.GetFollowMode, device),
            };
        }
        static T? GetOrNullValueType<T>(Func<Device, DeviceValue<T>> getFunction, Device device) where T : struct
        {
            try
            {
                return getFunction(device).Value;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// The class constraint lets a failed read return null explicitly.
        /// </summary>
        static T GetOrNull<T>(Func<Device, DeviceValue<T>> getFunction, Device device) where T : class
        {
            try
            {
                return getFunction(device).Value;
            }
            catch { }
            return null;
        }
        int Set<T>(Action<Device, T> setFuction, Device device, T value)
        {
            try
            {
                setFuction(device, value);
                return 1;
            }
            catch { }
            return 0;
        }
    }
    public class SettingProfile
    {
        /// <summary>
        /// Public fields rather than properties; null means the value is skipped on write.
        /// </summary>
        public AxisFlags? AxisAssignment;
        public double? TopSpeed;
        public double? Acceleration;
        /// <summary>
        /// Every write is addressed by device plus profile number.
        /// </summary>
        public int Set(Motion8Rack rack, Device device, byte profile)
        {
            int i = 0;
            if (AxisAssignment != null) i += this.Set(rack.SetProfileAxisAssignment, device, profile, AxisAssignment.Value);
            if (TopSpeed != null) i += this.Set(rack.SetTopSpeed, device, profile, TopSpeed.Value);
            if (Acceleration != null) i += this.Set(rack.SetAcceleration, device, profile, Acceleration.Value);
            return i;
        }
        public static SettingProfile Get(Motion8Rack rack, Device device, byte profile)
        {
            return new SettingProfile()
            {
                AxisAssignment = GetOrNullValueType(rack.GetProfileAxisAssignment, device, profile),
                TopSpeed = GetOrNullValueType(rack.GetTopSpeed, device, profile),
                Acceleration = GetOrNullValueType(rack.GetAcceleration, device, profile),
            };
        }
        /// <summary>
        /// Unlike the device-level helpers, the getter also takes the profile number.
        /// </summary>
        static T? GetOrNullValueType<T>(Func<Device, byte, DeviceProfileValue<T>> getFunction, Device device, byte profile) where T : struct
        {
            try
            {
                return getFunction(device, profile).Value;
            }
            catch { }
            return null;
        }
        static T GetOrNull<T>(Func<Device, byte, DeviceProfileValue<T>> getFunction, Device device, byte profile) where T : class
        {
            try
            {
                return getFunction(device, profile).Value;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Same 1-or-0 counting, with the profile number passed through to the setter.
        /// </summary>
        int Set<T>(Action<Device, byte, T> setFuction, Device device, byte profile, T value)
        {
            try
            {
                setFuction(device, profile, value);
                return 1;
            }
            catch { }
            return 0;
        }
    }
    public class SettingRack
    {
        /// <summary>
        /// Filled by Get from UidString, but Set does not write it.
        /// </summary>
        public String UID { get; set; }
        /// <summary>
        /// Get fills only Device1 and Device2.
        /// </summary>
        public List<Tuple<Device, SettingDevice>> Devices { get; set; }
        public ChannelMap[] Map { get; set; }
        public bool? AutoConfig { get; set; }
        public byte? LogoBrightness { get; set; }
        public AngleCalibration[] AngleCalibration { get; set; }
        /// <summary>
        /// Devices are written first, then Map, AutoConfig, LogoBrightness and AngleCalibration,
        /// each counted as one write.
        /// </summary>
        public int Set(Motion8Rack rack)
        {
            int i = 0;
            if (Devices != null)
                foreach (Tuple<Device, SettingDevice> item in Devices)
                    i += item.Item2.Set(rack, item.Item1);
            // The whole channel map array goes out in one call.
            if (Map != null) i += this.Set(rack.SetMap, Map);
            if (AutoConfig != null) i += this.Set(rack.SetAutoConfig, AutoConfig.Value);
            if (LogoBrightness != null) i += this.Set(rack.SetLogoBrightness, LogoBrightness.Value);
            if (AngleCalibration != null) i += this.Set(rack.SetAngleCalibration, AngleCalibration);
            return i;
        }
        public static SettingRack Get(Motion8Rack rack)
        {
            SettingRack settings = new SettingRack();

            List<Tuple<Device, SettingDevice>> devices = new List<Tuple<Device, SettingDevice>>();
            devices.Add(new Tuple<Device, SettingDevice>(Device.Device1, SettingDevice.Get(rack, Device.Device1)));
            devices.Add(new Tuple<Device, SettingDevice>(Device.Device2, SettingDevice.Get(rack, Device.Device2)));
            settings.Devices = devices;

            // Mapping and UidString are properties, so they are wrapped inline instead of through
            // the Func helpers; a throw leaves them null.
            try
            {
                settings.Map = rack.Mapping;
            }
            catch { }
            settings.AutoConfig = GetOrNullValueType(rack.GetAutoConfig);
            settings.LogoBrightness = GetOrNullValueType(rack.GetLogoBrightness);

            try
            {
                settings.UID = rack.UidString;
            }
            catch { }

            settings.AngleCalibration = GetOrNull(rack.GetAngleCalibration);

            return settings;
        }

        /// <summary>
        /// Rack-level getters take no device, hence Func&lt;T&gt; here.
        /// </summary>
        static T? GetOrNullValueType<T>(Func<T> getFunction) where T : struct
        {
            try
            {
                return getFunction();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// An exception during the read yields null, which Set then skips.
        /// </summary>
        static T GetOrNull<T>(Func<T> getFunction) where T : class
        {
            try
            {
                return getFunction();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns 1 when the setter completes and 0 when it throws.
        /// </summary>
        int Set<T>(Action<T> setFuction, T value)
        {
            try
            {
                setFuction(value);
                return 1;
            }
            catch { }
            return 0;
        }
    }
}
