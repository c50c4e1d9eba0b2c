/*
 * Holds the read-only results of the two firmware update progress queries.
 * DeveloperConvert.AccUpdateInfo and DeveloperConvert.BobUpdateInfo read the response fields and
 * pass them to these constructors. The constructors only store the values for the properties and
 * ToString.
 */
namespace Obvavia.Motion8.Utils
{
    public class AccUpdateInfo
    {
        private AccMode _Mode;
        private AccBootState _BootState;
        private AccLoadState _LoadState;
        private uint _Remaining;
        private uint _Total;
        private AccBootError _BootError;
        private AccLoadError _LoadError;

        /// <summary>
        /// The parameter order matches the order DeveloperConvert.AccUpdateInfo reads the reply:
        /// mode, boot state and load state bytes, remaining and total as UInt32, then the boot and
        /// load error bytes. The enum values come from unchecked casts, so an undefined code is
        /// kept and ToString prints it as a number.
        /// </summary>
        public AccUpdateInfo(AccMode mode, AccBootState bootState, AccLoadState loadState, uint remaining, uint total, AccBootError bootError, AccLoadError loadError)
        {
            _Mode = mode;
            _BootState = bootState;
            _LoadState = loadState;
            _Remaining = remaining;
            _Total = total;
            _BootError = bootError;
            _LoadError = loadError;
        }

        public AccMode Mode => _Mode;
        public AccBootState BootState => _BootState;
        public AccLoadState LoadState => _LoadState;
        public uint Remaining => _Remaining;
        public uint Total => _Total;
        public AccBootError BootError => _BootError;
        public AccLoadError LoadError => _LoadError;

        public override string ToString()
        {
            return $"Mode: {Mode}, BootState: {BootState}, LoadState: {LoadState}, Remaining: {Remaining}, Total: {Total}, BootError: {BootError}, LoadError: {LoadError}";
        }
    }

    public class BobUpdateInfo
    {
        private BobStartupState _State;
        private uint _Remaining;
        private uint _Total;

        /// <summary>
        /// DeveloperConvert.BobUpdateInfo builds this from a state byte and two UInt32 values, read
        /// in the same order as these parameters.
        /// </summary>
        public BobUpdateInfo(BobStartupState state, uint remaining, uint total)
        {
            _State = state;
            _Remaining = remaining;
            _Total = total;
        }

        public BobStartupState State => _State;
        public uint Remaining => _Remaining;
        public uint Total => _Total;

        public override string ToString()
        {
            return $"State: {_State}, Remaining: {_Remaining}, Total: {_Total}";
        }
    }
}
