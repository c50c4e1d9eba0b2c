/*
 * Immutable snapshot of a device's stored-point list state that StoredPointCollection.ProcessInfo
 * compares with its last one. Crc and Count detect a change, AxisFlags chooses the four axis
 * slots, and the offsets are pushed into every point.
 */
#nullable disable
namespace Obvavia.Motion8
{
    public class StoredPointCollectionInfo
    {
        private readonly Device _Device;
        private readonly ushort _Crc;
        private readonly ushort _Count;
        private readonly AxisFlags _AxisFlags;
        private readonly int _Offset0;
        private readonly int _Offset1;
        private readonly int _Offset2;
        private readonly int _Offset3;
        /// <summary>
        /// Compared with the last sync ID plus 15: at or beyond that, ProcessInfo reloads instead
        /// of replaying history, and otherwise replay runs and this becomes the next starting
        /// point.
        /// </summary>
        private readonly ushort _SyncId;

        public StoredPointCollectionInfo(
          Device device,
          ushort crc,
          ushort count,
          AxisFlags axisFlags,
          int offset0,
          int offset1,
          int offset2,
          int offset3,
          ushort syncId)
        {
            _Device = device;
            _Crc = crc;
            _Count = count;
            _AxisFlags = axisFlags;
            _Offset0 = offset0;
            _Offset1 = offset1;
            _Offset2 = offset2;
            _Offset3 = offset3;
            _SyncId = syncId;
        }

        public Device Device => _Device;

        public ushort Crc => _Crc;

        public ushort Count => _Count;

        public AxisFlags AxisFlags => _AxisFlags;

        public int Offset0 => _Offset0;

        public int Offset1 => _Offset1;

        public int Offset2 => _Offset2;

        public int Offset3 => _Offset3;

        public ushort SyncId => _SyncId;
    }
}
