namespace Obvavia;

/// <summary>
/// Represents the type of device.
/// </summary>
public enum DeviceType
{
	/// <summary>
	/// Later members count up from this 0, so IVM_3000_XYZ is 22. Add new members at the end.
	/// </summary>
	Device_None = 0,
	Linear,
	UMS,
	MMTP,
	SliceMaster,
	PatchStar,
	MMSP,
	MMSP_Z,
	MicroStar,
	UMS_2,
	IMTP,
	SliceScope,
	Condenser,
	MMBP,
	IVM,
	Custom,
	PatchStarExt,
	IVM_Mini,
	SliceScope2,
	IVM_3000,
	PatchScopePro,
	PatchScopeProTurret,
	IVM_3000_XYZ,
}
