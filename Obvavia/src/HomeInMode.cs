namespace Obvavia;

/// <summary>
/// Represents how the focus wheels move the microscope focus.
/// </summary>
public enum HomeInMode
{
	/// <summary>
	/// The movement speed changes depending how fast the wheel is spun.
	/// </summary>
	Dynamic = 0,
	/// <summary>
	/// The movement speed is constant.
	/// </summary>
	Fixed = 1,
}
