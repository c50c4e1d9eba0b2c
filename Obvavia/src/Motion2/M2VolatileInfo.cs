/*
 * Holds one snapshot of the device's changing state, parsed from a single response: axis
 * positions, approach angle, limit flags, motion and percentage values, the stored-point count and
 * hash, and the axes-settings hash. All fields are read-only and set in the constructor, so a
 * snapshot never changes after it is built. The enabled flags for each axis are derived from the
 * limit bits once, at construction.
 */
namespace Obvavia.Motion2
{
    public class M2VolatileInfo
    {
        private readonly int _X;
        private readonly int _Y;
        private readonly int _Z;
        private readonly int _A;
        private readonly bool _XAxisEnabled;
        private readonly bool _YAxisEnabled;
        private readonly bool _ZAxisEnabled;
        private readonly bool _AAxisEnabled;
        private readonly bool _ApproachEnabled;
        private readonly double _Angle;
        private readonly ushort _Limits;
        private readonly bool _IsMoving;
        private readonly double _XPercent;
        private readonly double _YPercent;
        private readonly double _ZPercent;
        private readonly double _APercent;
        private readonly int _MemoryCount;
        private readonly uint _MemoryTotalHash;
        private readonly ushort _MemoryGoto;
        private readonly ushort _AxesSettingsHash;

        public M2VolatileInfo(IResponseConverter response)
        {
            // Arguments are consumed strictly in this order from the response, so this sequence
            // must match the field order of the device's reply; reordering any line shifts every
            // later value.
            _X = response.GetNextArgument<int>();
            _Y = response.GetNextArgument<int>();
            _Z = response.GetNextArgument<int>();
            _A = response.GetNextArgument<int>();
            _ApproachEnabled = response.GetNextArgument<bool>();
            _Angle = response.GetNextArgument<double>();
            _Limits = response.GetNextArgument<ushort>();
            _IsMoving = response.GetNextArgument<bool>();
            _XPercent = response.GetNextArgument<double>();
            _YPercent = response.GetNextArgument<double>();
            _ZPercent = response.GetNextArgument<double>();
            _APercent = response.GetNextArgument<double>();
            _MemoryCount = response.GetNextArgument<int>();
            // M2StoredPointCollection compares this hash with the one from the previous snapshot
            // and reloads the stored points only when it differs; MemoryCount gives how many
            // points it then fetches.
            _MemoryTotalHash = response.GetNextArgument<uint>();
            _MemoryGoto = response.GetNextArgument<ushort>();
            _AxesSettingsHash = (ushort)response.GetNextHex();

            // Calculate new values that must be constant
            _XAxisEnabled = !(XLowerLimit && XUpperLimit);
            // These derived flags must be computed after _Limits is assigned, because the limit
            // properties read it. An axis counts as disabled only when both its lower and upper
            // limit bits are set. For example, Limits = 0b0011 makes XAxisEnabled false and leaves
            // Y and Z enabled.
            _YAxisEnabled = !(YLowerLimit && YUpperLimit);
            _ZAxisEnabled = !(ZLowerLimit && ZUpperLimit);
            // This line reads _XAxisEnabled and _ZAxisEnabled through their properties, so it has
            // to stay after those two assignments. A is enabled only when approach is on and both
            // X and Z are enabled.
            _AAxisEnabled = (ApproachEnabled && XAxisEnabled && ZAxisEnabled);
        }

        public int X => _X;
        public int Y => _Y;
        public int Z => _Z;
        public int A => _A;

        /// <summary>
        /// Builds a new Xyza value from the four raw positions on each access.
        /// </summary>
        public Xyza<int> Position => new Xyza<int>(X, Y, Z, A);

        public bool ApproachEnabled => _ApproachEnabled;

        public double Angle => _Angle;

        public ushort Limits => _Limits;

        public bool IsMoving => _IsMoving;

        public double XPercent => _XPercent;

        public double YPercent => _YPercent;

        public double ZPercent => _ZPercent;

        public double APercent => _APercent;

        public int MemoryCount => _MemoryCount;

        public uint MemoryTotalHash => _MemoryTotalHash;

        public ushort MemoryGoto => _MemoryGoto;

        public ushort AxesSettingsHash => _AxesSettingsHash;

        /// <summary>
        /// Each axis uses two bits of Limits: the higher bit is the lower limit and the lower bit
        /// is the upper limit. X uses bits 1 and 0, Y bits 3 and 2, Z bits 5 and 4, and A bits 7
        /// and 6.
        /// </summary>
        public bool XLowerLimit => (Limits & 0b10) != 0;
        public bool XUpperLimit => (Limits & 0b01) != 0;

        public bool YLowerLimit => (Limits & 0b1000) != 0;
        public bool YUpperLimit => (Limits & 0b0100) != 0;

        public bool ZLowerLimit => (Limits & 0b100000) != 0;
        public bool ZUpperLimit => (Limits & 0b010000) != 0;

        public bool ALowerLimit => (Limits & 0b10000000) != 0;
        public bool AUpperLimit => (Limits & 0b01000000) != 0;

        public bool XAxisEnabled => _XAxisEnabled;
        public bool YAxisEnabled => _YAxisEnabled;
        public bool ZAxisEnabled => _ZAxisEnabled;
        public bool AAxisEnabled => _AAxisEnabled;

        public override string ToString()
        {
            return $"X: {X}, Y: {Y}, Z: {Z}, A: {A}, ApproachEnabled: {ApproachEnabled}, Angle: {Angle}, Limits: {Limits}, IsMoving: {IsMoving}, XPercent: {XPercent}, YPercent: {YPercent}, ZPercent: {ZPercent}, APercent: {APercent}, MemoryCount: {MemoryCount}, MemoryTotalHash: {MemoryTotalHash}, MemoryGoto: {MemoryGoto}, AxesSettingsHash: {AxesSettingsHash}";
        }
    }
}
