/*
 * Extension methods that sort DeviceType values into stage, manipulator, SliceScope and
 * SliceScope-or-condenser groups by fixed lists, each in a plain and a nullable form, and turn an
 * Axis into its one-bit AxisFlags value.
 */
using Obvavia.Motion8;

namespace Obvavia;

public static class ExtensionMethods
{
	/// <summary>
	/// Each axis maps to one bit: axis 2 gives 1 &lt;&lt; 2, which is 4.
	/// </summary>
	public static AxisFlags ToAxisFlags(this Axis axis)
	{
		// A shift on an int uses only the low five bits of the count, so an axis value of 32 or
		// more wraps back to a low bit.
		return (AxisFlags)(1 << (byte)axis);
	}

	/// <summary>
	/// SliceScope and SliceScope2 are in the stage list, so anything IsSliceScope accepts is also a
	/// stage.
	/// </summary>
	public static bool IsStage(this DeviceType value)
	{
		return value switch
		{
			DeviceType.UMS or DeviceType.MMTP or DeviceType.MMSP or DeviceType.MMSP_Z or DeviceType.UMS_2 or DeviceType.IMTP or DeviceType.SliceScope or DeviceType.MMBP or DeviceType.SliceScope2 or DeviceType.PatchScopePro => true,
			_ => false,
		};
	}

	/// <summary>
	/// The manipulator and stage lists share no member, so no value counts as both.
	/// </summary>
	public static bool IsManipulator(this DeviceType value)
	{
		return value switch
		{
			DeviceType.PatchStar or DeviceType.Linear or DeviceType.IVM or DeviceType.PatchStarExt or DeviceType.IVM_Mini or DeviceType.IVM_3000 or DeviceType.IVM_3000_XYZ or DeviceType.MicroStar => true,
			_ => false,
		};
	}

	public static bool IsSliceScope(this DeviceType value)
	{
		if (value == DeviceType.SliceScope || value == DeviceType.SliceScope2)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Condenser is in neither the stage list nor the manipulator list, so this is the only check
	/// that accepts it.
	/// </summary>
	public static bool IsSliceScopeOrCondenser(this DeviceType value)
	{
		if (value == DeviceType.SliceScope || value == DeviceType.Condenser || value == DeviceType.SliceScope2)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The nullable overloads return false for null and otherwise use the same lists as the
	/// non-nullable ones; a change to one list must be made in both.
	/// </summary>
	public static bool IsStage(this DeviceType? value)
	{
		if (value.HasValue)
		{
			switch (value.GetValueOrDefault())
			{
				case DeviceType.UMS:
				case DeviceType.MMTP:
				case DeviceType.MMSP:
				case DeviceType.MMSP_Z:
				case DeviceType.UMS_2:
				case DeviceType.IMTP:
				case DeviceType.SliceScope:
				case DeviceType.MMBP:
				case DeviceType.SliceScope2:
				case DeviceType.PatchScopePro:
					return true;
			}
		}
		return false;
	}

	public static bool IsManipulator(this DeviceType? value)
	{
		if (value.HasValue)
		{
			switch (value.GetValueOrDefault())
			{
				case DeviceType.PatchStar:
				case DeviceType.Linear:
				case DeviceType.IVM:
				case DeviceType.PatchStarExt:
				case DeviceType.IVM_Mini:
				case DeviceType.IVM_3000:
				case DeviceType.IVM_3000_XYZ:
				case DeviceType.MicroStar:
					return true;
			}
		}
		return false;
	}

	public static bool IsSliceScope(this DeviceType? value)
	{
		if (value.HasValue)
		{
			DeviceType valueOrDefault = value.GetValueOrDefault();
			if (valueOrDefault == DeviceType.SliceScope || valueOrDefault == DeviceType.SliceScope2)
			{
				return true;
			}
		}
		return false;
	}

	public static bool IsSliceScopeOrCondenser(this DeviceType? value)
	{
		if (value.HasValue)
		{
			switch (value.GetValueOrDefault())
			{
				case DeviceType.SliceScope:
				case DeviceType.Condenser:
				case DeviceType.SliceScope2:
					return true;
			}
		}
		return false;
	}
}
