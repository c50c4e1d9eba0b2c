/*
 * Holds an optional snapshot of one axis's settings and moves it between this object and a rack.
 * Get reads each setting through its own rack getter and turns any exception into null, so a
 * setting that cannot be read is simply absent. Set writes back only the non-null properties, one
 * rack call each, and counts the writes that did not throw. A snapshot taken with Get can
 * therefore be handed to Set for another device or axis, and only the settings that were readable
 * get restored.
 */
using System;

namespace Obvavia.Motion8.Backup;

public class SettingAxis
{
    public SettingAxis()
    {
        
    }
    /// <summary>
    /// Every property is nullable. Null means "not read" after Get and "leave unchanged" for Set.
    /// </summary>
    public ushort? RunCurrent { get; set; }
    public ushort? StandbyCurrent { get; set; }
    public uint? ReduceCurrentTime { get; set; }
    public ushort? ReduceCurrentSlope { get; set; }
    public ushort? UStepTableSize { get; set; }
    public AngleResolution? AngleResolution { get; set; }
    public AxisType? AxisType { get; set; }
    public Axis? VirtualComponent1 { get; set; }
    public Axis? VirtualComponent2 { get; set; }
    public Axis? VirtualAngleSource { get; set; }
    public bool? FlipVirtual { get; set; }
    public bool? AllowNegativeAngles { get; set; }
    public double? FixedAngle { get; set; }
    public bool? ReverseUnits { get; set; }

    /// <summary>
    /// Applies the settings in a fixed order. Each write is independent: one that throws adds 0 and
    /// does not stop the rest. Example: if only RunCurrent and FixedAngle are non-null and the
    /// FixedAngle write throws, the result is 1.
    /// </summary>
    public int Set(Motion8Rack rack, Device device, Axis axis)
    {
        int count = 0;
        if (RunCurrent is not null) count += Set<ushort>(rack.SetRunCurrent, device, axis, RunCurrent.Value);
        if (StandbyCurrent is not null) count += Set<ushort>(rack.SetStandbyCurrent, device, axis, StandbyCurrent.Value);
        if (ReduceCurrentTime is not null) count += Set<uint>(rack.SetReduceCurrentTime, device, axis, ReduceCurrentTime.Value);
        if (ReduceCurrentSlope is not null) count += Set<ushort>(rack.SetReduceCurrentSlope, device, axis, ReduceCurrentSlope.Value);
        if (UStepTableSize is not null) count += Set<ushort>(rack.SetUStep, device, axis, UStepTableSize.Value);
        if (AngleResolution is not null) count += Set<AngleResolution>(rack.SetAngleResolution, device, axis, AngleResolution.Value);
        if (AxisType is not null) count += Set<AxisType>(rack.SetAxisType, device, axis, AxisType.Value);
        if (VirtualComponent1 is not null) count += Set<Axis>(rack.SetVirtualComponent1, device, axis, VirtualComponent1.Value);
        if (VirtualComponent2 is not null) count += Set<Axis>(rack.SetVirtualComponent2, device, axis, VirtualComponent2.Value);
        if (VirtualAngleSource is not null) count += Set<Axis>(rack.SetVirtualAngleSource, device, axis, VirtualAngleSource.Value);
        if (FlipVirtual is not null) count += Set<bool>(rack.SetFlipVirtual, device, axis, FlipVirtual.Value);
        if (AllowNegativeAngles is not null) count += Set<bool>(rack.SetAllowNegativeAngles, device, axis, AllowNegativeAngles.Value);
        if (FixedAngle is not null) count += Set<double>(rack.SetFixedAngle, device, axis, FixedAngle.Value);
        if (ReverseUnits is not null) count += Set<bool>(rack.SetReverseUnits, device, axis, ReverseUnits.Value);

        return count;

    }

    /// <summary>
    /// Makes one rack call per property. A failure affects only its own property, so a partial
    /// snapshot comes back rather than an exception. FixedAngle and ReverseUnits are read through
    /// the rack members of those names.
    /// </summary>
    public static SettingAxis Get(Motion8Rack rack, Device device, Axis axis) =>
        new SettingAxis
        {
            RunCurrent = GetOrNullValueType(rack.GetRunCurrent, device, axis),
            StandbyCurrent = GetOrNullValueType(rack.GetStandbyCurrent, device, axis),
            ReduceCurrentTime = GetOrNullValueType(rack.GetReduceCurrentTime, device, axis),
            ReduceCurrentSlope = GetOrNullValueType(rack.GetReduceCurrentSlope, device, axis),
            UStepTableSize = GetOrNullValueType(rack.GetUStep, device, axis),
            AngleResolution = GetOrNullValueType(rack.GetAngleResolution, device, axis),
            AxisType = GetOrNullValueType(rack.GetAxisType, device, axis),
            VirtualComponent1 = GetOrNullValueType(rack.GetVirtualComponent1, device, axis),
            VirtualComponent2 = GetOrNullValueType(rack.GetVirtualComponent2, device, axis),
            VirtualAngleSource = GetOrNullValueType(rack.GetVirtualAngleSource, device, axis),
            FlipVirtual = GetOrNullValueType(rack.GetFlipVirual, device, axis),
            AllowNegativeAngles = GetOrNullValueType(rack.GetAllowNegativeAngles, device, axis),
            FixedAngle = GetOrNullValueType(rack.FixedAngle, device, axis),
            ReverseUnits = GetOrNullValueType(rack.ReverseUnits, device, axis)
        };

    /// <summary>
    /// Any exception, whether thrown by the getter or while reading Value, becomes null, so callers
    /// cannot tell a failed read from any other failure. The struct constraint makes T? a
    /// Nullable&lt;T&gt;.
    /// </summary>
    private static T? GetOrNullValueType<T>(Func<Device, Axis, DeviceAxisValue<T>> getFunction, Device device, Axis axis) where T : struct
    {
        try
        {
            return getFunction(device, axis).Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reference-type counterpart of GetOrNullValueType. Here T? is only a nullability annotation,
    /// and a failed read returns a null reference.
    /// </summary>
    private static T? GetOrNull<T>(Func<Device, Axis, DeviceAxisValue<T>> getFunction, Device device, Axis axis) where T : class
    {
        try
        {
            return getFunction(device, axis).Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 1 when the action completes and 0 when it throws. The exception is discarded, so Set
    /// reports only the count, not which setting failed.
    /// </summary>
    private static int Set<T>(Action<Device, Axis, T> setFuction, Device device, Axis axis, T value)
    {
        try
        {
            setFuction(device, axis, value);
            return 1;
        }
        catch
        {
            return 0;
        }
    }
}
