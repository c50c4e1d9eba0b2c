namespace Obvavia.Motion8.Utils;

/// <summary>
/// Most steps pair an action with its Wait state. JumpToMain and Running have none, and Error comes
/// last, after Running.
/// </summary>
public enum BobStartupState
{
	Starting,

	EnablePower,
	PowerWait,

	ModeCheck,
	ModeCheckWait,

	BootVersion,
	BootVersionWait,

	Crc,
	CrcWait,

	Erase,
	EraseWait,

	SetAddress,
	SetAddressWait,

	Program,
	ProgramWait,

	MainValid,
	MainValidWait,

	JumpToMain,

	Version,
	VersionWait,

	LimitModeDetect,
	LimitModeDetectSet,

	Running,    // fully started and operational now
	Error,      // if anything wrong comes back

	// first boot after an update, and why the settings are being rebuilt
	FirstBoot,
	ReasonFull,
	ReasonInvalid,
	ReasonMix,
	ReasonMM,
	ReasonMode,
}
