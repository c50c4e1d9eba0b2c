using System;
using System.Linq;

namespace Obvavia.Update.Legacy
{
    /// <summary>
    /// Recovery actions
    /// </summary>
    public enum Recovery
    {
        /// <summary>
        /// No default recovery
        /// </summary>
        None,
        /// <summary>
        /// Fix the setup
        /// </summary>
        FixSetup,
        /// <summary>
        /// Power cycle device
        /// </summary>
        PowerCycle,
        /// <summary>
        /// Reprogram - same file
        /// </summary>
        Reprogram,
        /// <summary>
        /// Force reprogram
        /// </summary>
        ForceReprogram,
        /// <summary>
        /// Unknown, cannot recover
        /// </summary>
        Unknown,

    }

    /// <summary>
    /// Error types
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// No error
        /// </summary>
        None,
        /// <summary>
        /// Error before update commences - and not recoverable
        /// </summary>
        PreUpdate,
        /// <summary>
        /// Error when attempting to enter prog mode - recoverable
        /// </summary>
        EnterProgRecoverable,
        /// <summary>
        /// Error when attempting to enter prog mode - not recoverable
        /// </summary>
        EnterProgNon,
        /// <summary>
        /// Connection error
        /// </summary>
        Connection,
        /// <summary>
        /// Exception during update
        /// </summary>
        Exception,
        /// <summary>
        /// Flash programming specific error
        /// </summary>
        Flash,
        /// <summary>
        /// Application programming error
        /// </summary>
        ProgramFail,
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,
    }

    /// <summary>
    /// The update device type, used when showing instructions to the 
    /// user is an update goes wrong.
    /// </summary>
     public enum UpdateDeviceType
   {
        /// <summary>
        /// Any device
        /// </summary>
        Any,
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,
        /// <summary>
        /// ST type
        /// </summary>
        ST,
        /// <summary>
        /// PPL type
        /// </summary>
        PPL,
        /// <summary>
        /// Acc CAN type
        /// </summary>
        AccCan,
   }

    /// <summary>
    /// The error code
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// No error
        /// </summary>
        [UpdateError(0, "No Error", ErrorType.None, UpdateDeviceType.Any,Recovery.None)]
        None,

        /// <summary>
        /// Forced fail
        /// </summary>
        [UpdateError(1000, "ST Forced Fail", ErrorType.PreUpdate, UpdateDeviceType.ST, Recovery.None)]
        STForced,
        /// <summary>
        /// file is not hex
        /// </summary>
         [UpdateError(1001, "ST Not Hex", ErrorType.PreUpdate, UpdateDeviceType.ST, Recovery.FixSetup)]
        STNotHex,
        /// <summary>
        /// Failed to load file
        /// </summary>
         [UpdateError(1002, "ST File Not Loaded", ErrorType.PreUpdate, UpdateDeviceType.ST, Recovery.FixSetup)]
        STFileNotLoaded,
        /// <summary>
        /// connection error
        /// This is typically where the device has not replied to commands.
        /// In full app, will be hence automatically restarted and then another
        /// update attempted.
        /// </summary>
        [UpdateError(1003, "ST Device Not Responding", ErrorType.Connection, UpdateDeviceType.ST, Recovery.PowerCycle)]
        STConnection,
        /// <summary>
        /// connection error
        /// This is typically where the device has not replied to commands
        /// during the programming phase
        /// In full app, will be hence automatically restarted and then another
        /// update attempted.
        /// </summary>
        [UpdateError(1004, "ST Device Not Responding During Programming", ErrorType.Connection, UpdateDeviceType.ST, Recovery.Reprogram)]
        STConnectionProg,
       /// <summary>
        /// Exception
        /// </summary>
        [UpdateError(1005, "ST Exception", ErrorType.Exception, UpdateDeviceType.ST, Recovery.Unknown)]
        STException,
        /// <summary>
        /// Device busy after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1006, "ST Erase Failed Busy", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STEraseFailedBusy,
        /// <summary>
        /// Device PG error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1007, "ST Erase Failed PG", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STEraseFailedPG,
        /// <summary>
        /// Device WRP error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1008, "ST Erase Failed WRP", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STEraseFailedWRP,
        /// <summary>
        /// Device timeout error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1009, "ST Erase Failed Timeout", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STEraseFailedTimeout,
        /// <summary>
        /// Device error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1010,"ST Erase Failed Other", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STEraseFailedOther,

        /// <summary>
        /// Programming mode not found
        /// </summary>
        [UpdateError(1011, "ST Prog Mode Not Found", ErrorType.EnterProgRecoverable, UpdateDeviceType.ST, Recovery.PowerCycle)]
        STProgNotFound,
        /// <summary>
        /// Programming mode found at wrong baud
        /// </summary>
        [UpdateError(1012, "ST Prog Mode Baud", ErrorType.EnterProgRecoverable, UpdateDeviceType.ST, Recovery.PowerCycle)]
        STProgBaud,
        /// <summary>
        /// Programming mode found at wrong baud, did not return to correct speed
        /// </summary>
        [UpdateError(1013, "ST Prog Mode Baud Up Not Found", ErrorType.EnterProgRecoverable, UpdateDeviceType.ST, Recovery.PowerCycle)]
        STProgBaudUp,

        /// <summary>
        /// Device type not loaded file 
        /// </summary>
        [UpdateError(1014, "ST File Not Device", ErrorType.PreUpdate, UpdateDeviceType.ST, Recovery.FixSetup)]
        STNotDevice,
        /// <summary>
        /// Company not loaded file
        /// </summary>
        [UpdateError(1015, "ST File Not Correct Company", ErrorType.PreUpdate, UpdateDeviceType.ST, Recovery.FixSetup)]
        STNotCompany,
        /// <summary>
        /// Flash fail, device busy
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1016, "ST Flash Failed Busy", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedBusy,
        /// <summary>
        /// Flash fail device PG error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1017, "ST Flash Failed PG", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedPG,
        /// <summary>
        /// Flash fail device WRP error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1018, "ST Flash Failed WRP", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedWRP,
        /// <summary>
        /// Flash fail device timeout error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1019, "ST Flash Failed Timeout", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedTimeout,
        /// <summary>
        /// Flash fail device error address boundary
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1020, "ST Flash Failed No AB", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedNoAB,
        /// <summary>
        /// Flash fail device verify error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1021, "ST Flash Failed Verify", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedVerify,
        /// <summary>
        /// Flash fail device other error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(1022, "ST Flash Failed Other", ErrorType.Flash, UpdateDeviceType.ST, Recovery.Reprogram)]
        STFlashFailedOther,
        
        

/// <summary>
        /// Forced fail
        /// </summary>
        [UpdateError(60, "PPL Forced Fail", ErrorType.PreUpdate, UpdateDeviceType.PPL, Recovery.None)]
        PPLForced,
        /// <summary>
        /// file is not hex
        /// </summary>
        [UpdateError(61, "PPL Not Hex", ErrorType.PreUpdate, UpdateDeviceType.PPL, Recovery.FixSetup)]
        PPLNotHex,
        /// <summary>
        /// Failed to load file
        /// </summary>
        [UpdateError(62, "PPL File Not Loaded", ErrorType.PreUpdate, UpdateDeviceType.PPL, Recovery.FixSetup)]
        PPLFileNotLoaded,
        /// <summary>
        /// connection error
        /// This is typically where the device has not replied to commands
        /// In full app, will be hence automatically restarted and then another
        /// update attempted.
        /// </summary>
        [UpdateError(63, "PPL Device Not Responding", ErrorType.Connection, UpdateDeviceType.PPL, Recovery.PowerCycle)]
        PPLConnection,
        /// <summary>
        /// connection error
        /// This is typically where the device has not replied to commands
        /// during the programming phase
        /// In full app, will be hence automatically restarted and then another
        /// update attempted.
        /// </summary>
        [UpdateError(41, "PPL Device Not Responding During Programming", ErrorType.Connection, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLConnectionProg,
       /// <summary>
        /// Exception
        /// </summary>
        [UpdateError(64, "PPL Exception", ErrorType.Exception, UpdateDeviceType.PPL, Recovery.Unknown)]
        PPLException,
        /// <summary>
        /// Device busy after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(65, "PPL Erase Failed Busy", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLEraseFailedBusy,
        /// <summary>
        /// Device PG error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(66, "PPL Erase Failed PG", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLEraseFailedPG,
        /// <summary>
        /// Device WRP error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(67, "PPL Erase Failed WRP", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLEraseFailedWRP,
        /// <summary>
        /// Device timeout error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(68, "PPL Erase Failed Timeout", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLEraseFailedTimeout,
        /// <summary>
        /// Device error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(69, "PPL Erase Failed Other", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLEraseFailedOther,

        /// <summary>
        /// Programming mode not found
        /// </summary>
        [UpdateError(70, "PPL Prog Mode Failed", ErrorType.EnterProgRecoverable, UpdateDeviceType.PPL, Recovery.PowerCycle)]
        PPLProgModeFailed,
          /// <summary>
        /// Flash fail, device busy
        /// In full app, will be retried
        /// </summary>
        [UpdateError(71, "PPL Flash Failed Busy", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLFlashFailedBusy,
        /// <summary>
        /// Flash fail device PG error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(72, "PPL Flash Failed PG", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLFlashFailedPG,
        /// <summary>
        /// Flash fail device WRP error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(73, "PPL Flash Failed WRP", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLFlashFailedWRP,
        /// <summary>
        /// Flash fail device timeout error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(74, "PPL Flash Failed Timeout", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLFlashFailedTimeout,

        /// <summary>
        /// Flash fail device other error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(75, "PPL Flash Failed Other", ErrorType.Flash, UpdateDeviceType.PPL, Recovery.Reprogram)]
        PPLFlashFailedOther,

        /// <summary>
        /// file is not a obvavia file
        /// </summary>
        [UpdateError(76, "PPL File Not Obvavia", ErrorType.PreUpdate, UpdateDeviceType.PPL, Recovery.FixSetup)]
        PPLNotObvavia,
        /// <summary>
        /// The file has no PPL programming
        /// </summary>
        [UpdateError(77, "PPL File No PPL", ErrorType.PreUpdate, UpdateDeviceType.PPL, Recovery.FixSetup)]
        PPLNoPPL,

        /// <summary>
        /// The file is not a PPL file
        /// </summary>
        [UpdateError(78, "PPL File Not PPL", ErrorType.PreUpdate, UpdateDeviceType.PPL, Recovery.FixSetup)]
        PPLFileNotPPL,


        /// <summary>
        /// ST Flash read protection error
        /// </summary>
        [UpdateError(79, "ST Read Protection Error", ErrorType.Flash, UpdateDeviceType.ST, Recovery.FixSetup)]
        STFlashReadProtection,


        /// <summary>
        /// Forced fail
        /// </summary>
        [UpdateError(80, "ACC CAN Forced Fail", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.None)]
        AccCanForced,
        /// <summary>
        /// file is not hex
        /// </summary>
        [UpdateError(81, "ACC CAN Not Hex", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.FixSetup)]
        AccCanNotHex,
        /// <summary>
        /// Failed to load file
        /// </summary>
        [UpdateError(82, "ACC CAN File Not Loaded", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.FixSetup)]
        AccCanFileNotLoaded,
        /// <summary>
        /// connection error
        /// This is typically where the device has not replied to commands
        /// In full app, will be hence automatically restarted and then another
        /// update attempted.
        /// </summary>
        [UpdateError(83, "ACC CAN Device Not Responding", ErrorType.Connection, UpdateDeviceType.AccCan, Recovery.PowerCycle)]
        AccCanConnection,
        /// <summary>
        /// connection error
        /// This is typically where the device has not replied to commands
        /// during the programming phase
        /// In full app, will be hence automatically restarted and then another
        /// update attempted.
        /// </summary>
        [UpdateError(84, "ACC CAN Device Not Responding During Programming", ErrorType.Connection, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanConnectionProg,
       /// <summary>
        /// Exception
        /// </summary>
        [UpdateError(85, "ACC CAN Exception", ErrorType.Exception, UpdateDeviceType.AccCan, Recovery.Unknown)]
        AccCanException,
        /// <summary>
        /// Device busy after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(86, "ACC CAN Erase Failed Busy", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanEraseFailedBusy,
        /// <summary>
        /// Device PG error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(87, "ACC CAN Erase Failed PG", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanEraseFailedPG,
        /// <summary>
        /// Device WRP error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(88, "ACC CAN Erase Failed WRP", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanEraseFailedWRP,
        /// <summary>
        /// Device timeout error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(89, "ACC CAN Erase Failed Timeout", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanEraseFailedTimeout,
        /// <summary>
        /// Device error after erase
        /// In full app, will be retried
        /// </summary>
        [UpdateError(90, "ACC CAN Erase Failed Other", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanEraseFailedOther,

        /// <summary>
        /// Programming mode not found
        /// </summary>
        [UpdateError(91, "ACC CAN Prog Mode Failed", ErrorType.EnterProgRecoverable, UpdateDeviceType.AccCan, Recovery.PowerCycle)]
        AccCanProgModeFailed,
          /// <summary>
        /// Flash fail, device busy
        /// In full app, will be retried
        /// </summary>
        [UpdateError(92, "ACC CAN Flash Failed Busy", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanFlashFailedBusy,
        /// <summary>
        /// Flash fail device PG error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(93, "ACC CAN Flash Failed PG", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanFlashFailedPG,
        /// <summary>
        /// Flash fail device WRP error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(94, "ACC CAN Flash Failed WRP", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanFlashFailedWRP,
        /// <summary>
        /// Flash fail device timeout error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(95, "ACC CAN Flash Failed Timeout", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanFlashFailedTimeout,

        /// <summary>
        /// Flash fail device other error
        /// In full app, will be retried
        /// </summary>
        [UpdateError(96, "ACC CAN Flash Failed Other", ErrorType.Flash, UpdateDeviceType.AccCan, Recovery.Reprogram)]
        AccCanFlashFailedOther,

        /// <summary>
        /// file is not a obvavia file
        /// </summary>
        [UpdateError(97, "ACC CAN File Not Obvavia", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.FixSetup)]
        AccCanNotObvavia,
        /// <summary>
        /// The file has no PPL programming
        /// </summary>
        [UpdateError(98, "ACC CAN File No PPL", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.FixSetup)]
        AccCanNoPPL,

        /// <summary>
        /// The file is not a PPL file
        /// </summary>
        [UpdateError(99, "ACC CAN File Not PPL", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.FixSetup)]
        AccCanFileNotPPL,


        /// <summary>
        /// Device type mismatch
        /// </summary>
        [UpdateError(100, "Device type not ACC CAN", ErrorType.PreUpdate, UpdateDeviceType.AccCan, Recovery.FixSetup)]
        AccCanTypeMismatch,
    }
}
