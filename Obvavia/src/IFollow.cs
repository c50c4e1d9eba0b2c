using System.ComponentModel;
using Obvavia.Motion8;

namespace Obvavia;


//a device with follow commands must implement this interface to be compatible with
//the follow manager.
//device settter should start with set and getter with get
//bools should end in enable and be a property value for preservation
//enum with follow mode end in FollowMode and be a property value for preservation
public interface IFollow : INotifyPropertyChanged
{
	event EventHandler<SettingChangedEventArgs>? SettingChanged;

	event EventHandler<EventArgs>? AboutToEnableFollow;

	/// <summary>
	/// Gets a value containing the name type of device for logging messages to the device.
	/// </summary>
	string LoggingDeviceName { get; }

	/// <summary>
	/// Gets a value containing a description of what this device is used for.
	/// </summary>
	string Description { get; }

	/// <summary>
	/// The folowing methods and properties are device commands. 
	/// The command name will be constructed from the methods names and parameters
	/// like so: (Get/Set)Name(Param1, Param2, Param3).
	/// 
	/// Methods that have return values are device read commands, which will issue
	/// a request, recieve a response from the device and return an object based on the response.
	/// setter write commands may also return a value to acknoledge the command was preformed
	/// again based on the data the device returns.
	/// </summary>
	bool HasNoAxes { get; }

	void SetFollowOffset();

	Xyz<int> GetFollowOffset();

	Xyz<int> GetFollowPosition();

	void FollowMove(Xyz<int> masterPosition);

	/// <summary>
	/// Three separate calibration calls, each given the master's position as integer XYZ.
	/// </summary>
	void FollowCalibratePoint1(Xyz<int> masterPosition);
	void FollowCalibratePoint2(Xyz<int> masterPosition);
	void FollowCalibratePoint3(Xyz<int> masterPosition);

	/// <summary>
	/// Under the naming convention above, the FollowMode suffix marks this for preservation by the
	/// follow manager. Renaming it drops that.
	/// </summary>
	FollowMode FollowMode { get; set; }

	/// <summary>
	/// Named to end in Enable so the follow manager preserves it as a property value.
	/// </summary>
	bool FollowEnable { get; set; }

	bool FollowMaster { get; set; }

	void FollowZero(Xyz<int> masterPosition);

	FollowMatrix GetFollowMatrix();

	bool GetFollowReverseZ();
}
