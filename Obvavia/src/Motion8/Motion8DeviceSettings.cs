/*
 * Holds one device's settings as mutable properties; the profile and axis lists start empty and
 * have no setters, so callers add to them rather than replace them.
 */
using System.Collections.Generic;

namespace Obvavia.Motion8;

public class Motion8DeviceSettings
{
	/// <summary>
	/// Only code in this assembly can create an instance.
	/// </summary>
	internal Motion8DeviceSettings()
	{
		Profiles = new List<ProfileSettings>();
		Axes     = new List<AxisSettings>();
	}

	public DeviceType DeviceType { get; set; }

	public DeviceType DeviceSubType { get; set; }

	public bool HasMoc { get; set; }

	public string? Description { get; set; }

	public AxisFlags AxesUsed { get; set; }

	public List<ProfileSettings> Profiles { get; }

	public List<AxisSettings> Axes { get; }

	public ControlSettings? ControlSettings { get; set; }

	public ObjectiveSettings? ObjectiveSettings { get; set; }

	public PatchScopeSettings? PatchScopeSettings { get; set; }
}
