/*
 * Defines the byte codes for the device command protocol and one shared entry point to the
 * instance-based command builders. Every request built in this code starts with a Cmd value as its
 * first byte, which picks a command group. A second byte from that group's enum follows, such as
 * FollowCmd for Follow, and the builders then append any arguments. The Command class hands out
 * one builder per group, created on first use and reused afterwards, so callers go through
 * properties such as Command.Follow rather than constructing builders themselves.
 */
namespace Obvavia.Motion8.Commands
{
    internal class Commands
    {

        /// <summary>
        /// Written as the first byte of each request. IsResponseMismatch compares it, and the
        /// second byte, against the start of the response, so a reply from another group counts as
        /// a mismatch.
        /// </summary>
        public enum Cmd : byte
        {
            DeviceInfo = 0,
            Developer = 1,
            Move = 2,
            Settings = 3,
            StoredPoints = 4,
            Follow = 5
        }

        public static class Command
        {
            /// <summary>
            /// These fields start null and are filled by the matching property on its first read;
            /// every later access returns that same instance.
            /// </summary>
            private static MoveCommand? _Move;
            private static SettingsCommand? _Settings;
            private static StoredPointsCommand? _StoredPoints;
            private static FollowCommand? _Follow;

            public static MoveCommand Move
            {
                get
                {
                    if (_Move == null)
                    {
                        _Move = new MoveCommand();
                    }

                    return _Move;
                }
            }

            public static SettingsCommand Settings
            {
                get
                {
                    if (_Settings == null)
                    {
                        _Settings = new SettingsCommand();
                    }

                    return _Settings;
                }
            }

            public static StoredPointsCommand StoredPoints
            {
                get
                {
                    if (_StoredPoints == null)
                    {
                        _StoredPoints = new StoredPointsCommand();
                    }

                    return _StoredPoints;
                }
            }

            /// <summary>
            /// FollowCommand's constructor also creates its FollowConvert, so the shared Follow
            /// builder and the converter behind its Convert property are both created only once.
            /// </summary>
            public static FollowCommand Follow
            {
                get
                {
                    if (_Follow == null)
                    {
                        _Follow = new FollowCommand();
                    }

                    return _Follow;
                }
            }
        }

        /// <summary>
        /// Members after Default take implicit values counting up by one, so GetVersion is 1 and
        /// AccInfoPort2 is 19. Inserting or reordering members changes the bytes sent, so new codes
        /// belong at the end.
        /// </summary>
        public enum DeviceInfoCmd : byte
        {
            Default = 0,
            GetVersion,
            GetTemperatures,
            GetPSU,
            GetBob,
            GetDro,
            GetMapping,
            GetAngles,
            AxisCurrents,
            DeviceCount,
            ChannelCount,
            AxisCount,
            ProfileCount,
            Uid,
            BobVersions,
            SnailData,
            DebugInfo,
            Objective,
            AccInfoPort1,
            AccInfoPort2
        }

        public enum DevCmd : byte
        {
            Default = 0,
            VelocityXYZ,
            SetDacTransform,
            SetFan,
            SetBobPower,
            BobCan,
            ChannelScale,
            Bootloader,
            AccBoot,
            AccFitted,
            Test,
            LostTrafficReconnect,
            Logo,
            AccLoad,
            AccUpdateInfo,
            AccLinked,
            AccLinkedInfo,
            BobUpdateInfo,
            FactoryReset
        }

        /// <summary>
        /// Implicit numbering gives Velocity 1, Absolute 3, IsMoving 15 and CondenserHomeOut 17;
        /// the byte underlying type caps any code at 255.
        /// </summary>
        public enum MoveCmd : byte
        {
            Default = 0,
            Velocity,
            Relative,
            Absolute,
            Step,
            HomeIn,
            HomeOut,
            GracefulStop,
            AbruptStop,
            SnailDistance,
            SnailStop,
            SnailGotoPrevious,
            SetPosition,
            Objective,
            Filter,
            IsMoving,
            CondenserHomeIn,
            CondenserHomeOut
        }

        /// <summary>
        /// This enum starts at Reload = 0 instead of Default, so StepSize is 1 and CalibrateAngle
        /// is 50.
        /// </summary>
        public enum SettingsCmd : byte
        {
            Reload = 0,
            StepSize,
            HomeIn,
            HomeInMode,
            HomeOut,
            TopSpeed,
            Acceleartion,
            RunCurrent,
            StandbyCurrent,
            ReduceCurrentTime,
            ReduceCurrentSlope,
            UStep,
            AngleResolution,
            AxisType,
            VirtualComponent1,
            VirtualComponent2,
            VirtualAngleSource,
            ProfileAxisAssignment,
            DeviceType,
            Description,
            AxesUsed,
            AxisCombined,
            ProfileCombined,
            DeviceSubType,
            Map,
            DynamicHomeInOffset,
            UseFixedAngle,
            FixedAngle,
            Control,
            ReverseUnits,
            FlipVirtualComponent1,
            AllowNegativeAngles,
            Objective,
            ObjectiveFrontDescription,
            ObjectiveRearDescription,
            StepControl,
            FollowABCD,
            FollowReverseZ,
            FollowOffset,
            FollowMode,
            PatchScope,
            PatchScopeFilter1Description,
            PatchScopeFilter2Description,
            PatchScopeFilter3Description,
            HasMOC,
            AutoConfig,
            LogoBrightness,
            CondenserHomeIn,
            CondenserHomeOut,
            AngleCalibration,
            CalibrateAngle
        }

        /// <summary>
        /// The trailing comma after History is allowed in C# and adds no member; History is 14.
        /// </summary>
        public enum StoredPointsCmd : byte
        {
            Default = 0,
            Info,
            Add,
            Delete,
            DeleteId,
            EditId,
            Move,
            Get,
            GetId,
            Clear,
            Goto,
            GotoNext,
            GotoPrevious,
            GotoId,
            History,
        }

        /// <summary>
        /// FollowCommand writes these as its second byte: Position 1, Move 2, CalibratePoint1 to 3
        /// are 4 to 6, Enable 7 and Zero 8.
        /// </summary>
        public enum FollowCmd : byte
        {
            Default = 0,
            Position,
            Move,
            SetOffset,
            CalibratePoint1,
            CalibratePoint2,
            CalibratePoint3,
            Enable,
            Zero
        }
    }
}
