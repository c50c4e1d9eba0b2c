/*
 * Models one stored point: up to four axis positions with axis flags, a category, extra flags and
 * a name. Every setter raises PropertyChanged so bound views refresh. Each position is kept as a
 * raw internal value, and the public Position properties show it minus a per-axis offset.
 * UpdateOffsets copies those offsets from the collection info that StoredPointCollection receives,
 * and CalculateCRC builds a checksum of the point's fields through EsCRC.
 */
using Obvavia.Motion8.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

#nullable disable
namespace Obvavia.Motion8
{
    public class StoredPoint : INotifyPropertyChanged
    {
        private string _Name;
        private ushort _Crc;
        private uint _Id;
        private int _Position0;
        private int _Position1;
        private int _Position2;
        private int _Position3;
        private int _Offset0;
        private int _Offset1;
        private int _Offset2;
        private int _Offset3;
        private AxisFlags _AxisFlags;
        private byte _CategoryId;
        private uint _OtherFlags;

        public event PropertyChangedEventHandler PropertyChanged;

        public StoredPoint()
        {
        }

        /// <summary>
        /// Fields are set directly, so building a point raises no PropertyChanged events; Name
        /// stays null until it is assigned.
        /// </summary>
        public StoredPoint(
          ushort crc,
          uint id,
          int pos0,
          int pos1,
          int pos2,
          int pos3,
          AxisFlags axisFlags,
          byte categoryId,
          uint otherFlags) : this()
        {
            _Crc = crc;
            _Id = id;
            _Position0 = pos0;
            _Position1 = pos1;
            _Position2 = pos2;
            _Position3 = pos3;
            _AxisFlags = axisFlags;
            _CategoryId = categoryId;
            _OtherFlags = otherFlags;
        }

        public string Name
        {
            get => _Name;
            set
            {
                _Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public ushort Crc
        {
            get => _Crc;
            set
            {
                _Crc = value;
                OnPropertyChanged(nameof(Crc));
            }
        }

        public uint Id
        {
            get => _Id;
            set
            {
                _Id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// This is the offset-adjusted view. With an internal value of 1000 and Offset0 of 200 it
        /// reads 800, and writing 500 stores 700 internally while leaving the offset untouched.
        /// </summary>
        public int Position0
        {
            get => InternalPosition0 - Offset0;
            set => InternalPosition0 = value + Offset0;
        }

        public int Position1
        {
            // Reads the field directly rather than through InternalPosition1; the result is the
            // same.
            get => _Position1 - Offset1;
            // Writing goes through InternalPosition1, so notifications are raised for both
            // InternalPosition1 and Position1.
            set => InternalPosition1 = value + Offset1;
        }

        public int Position2
        {
            get => _Position2 - Offset2;
            set => InternalPosition2 = value + Offset2;
        }

        public int Position3
        {
            get => _Position3 - Offset3;
            set => InternalPosition3 = value + Offset3;
        }

        /// <summary>
        /// This is the raw stored value. Changing it also notifies Position0, because the
        /// offset-adjusted view depends on it.
        /// </summary>
        public int InternalPosition0
        {
            get => _Position0;
            set
            {
                _Position0 = value;
                OnPropertyChanged(nameof(InternalPosition0));
                OnPropertyChanged(nameof(Position0));
            }
        }

        public int InternalPosition1
        {
            get => _Position1;
            set
            {
                _Position1 = value;
                OnPropertyChanged(nameof(InternalPosition1));
                OnPropertyChanged(nameof(Position1));
            }
        }

        public int InternalPosition2
        {
            get => _Position2;
            set
            {
                _Position2 = value;
                OnPropertyChanged(nameof(InternalPosition2));
                OnPropertyChanged(nameof(Position2));
            }
        }

        public int InternalPosition3
        {
            get => _Position3;
            set
            {
                _Position3 = value;
                OnPropertyChanged(nameof(InternalPosition3));
                OnPropertyChanged(nameof(Position3));
            }
        }

        /// <summary>
        /// Changing an offset keeps the internal value, so the shown Position0 shifts by the
        /// difference and its notification is raised as well.
        /// </summary>
        public int Offset0
        {
            get => _Offset0;
            set
            {
                _Offset0 = value;
                OnPropertyChanged(nameof(Offset0));
                OnPropertyChanged(nameof(Position0));
            }
        }

        public int Offset1
        {
            get => _Offset1;
            set
            {
                _Offset1 = value;
                OnPropertyChanged(nameof(Offset1));
                OnPropertyChanged(nameof(Position1));
            }
        }

        public int Offset2
        {
            get => _Offset2;
            set
            {
                _Offset2 = value;
                OnPropertyChanged(nameof(Offset2));
                OnPropertyChanged(nameof(Position2));
            }
        }

        public int Offset3
        {
            get => _Offset3;
            set
            {
                _Offset3 = value;
                OnPropertyChanged(nameof(Offset3));
                OnPropertyChanged(nameof(Position3));
            }
        }

        public AxisFlags AxisFlags
        {
            get => _AxisFlags;
            set
            {
                _AxisFlags = value;
                OnPropertyChanged(nameof(AxisFlags));
            }
        }

        public byte CategoryId
        {
            get => _CategoryId;
            set
            {
                _CategoryId = value;
                OnPropertyChanged(nameof(CategoryId));
            }
        }

        public uint OtherFlags
        {
            get => _OtherFlags;
            set
            {
                _OtherFlags = value;
                OnPropertyChanged(nameof(OtherFlags));
            }
        }

        /// <summary>
        /// Packs 30 bytes: two leading zero bytes, the 4-byte Id, the four 4-byte positions, the
        /// axis flags as one byte, a zero, the category, a zero, then the 4-byte other flags. It
        /// returns EsCRC's 16-bit CRC of these bytes. The integers come from BitConverter and so
        /// follow the machine's byte order, and Name and Crc are left out.
        /// </summary>
        public ushort CalculateCRC()
        {
            List<byte> byteList = new List<byte>()
      {
        (byte) 0,
        (byte) 0
      };
            byteList.AddRange((IEnumerable<byte>)BitConverter.GetBytes(Id));
            // Uses the offset-adjusted positions, not the internal ones, so the result changes
            // when an offset changes even if the internal values do not.
            byteList.AddRange((IEnumerable<byte>)BitConverter.GetBytes(Position0));
            byteList.AddRange((IEnumerable<byte>)BitConverter.GetBytes(Position1));
            byteList.AddRange((IEnumerable<byte>)BitConverter.GetBytes(Position2));
            byteList.AddRange((IEnumerable<byte>)BitConverter.GetBytes(Position3));
            // The cast keeps only the low byte of the flags, filling a one-byte slot that is
            // followed by a zero pad.
            byteList.Add((byte)AxisFlags);
            byteList.Add((byte)0);
            byteList.Add(CategoryId);
            byteList.Add((byte)0);
            byteList.AddRange((IEnumerable<byte>)BitConverter.GetBytes(OtherFlags));
            return EsCRC.CalculateCRC16(byteList.ToArray());
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Copies the handler to a local, so a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler changedEventHandler = PropertyChanged;
            if (changedEventHandler == null)
            {
                return;
            }

            changedEventHandler((object)this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Assigns only offsets that differ, so an unchanged offset raises no notifications. For
        /// example, current offsets 0,0,0,0 against info 0,5,0,0 raise events for Offset1 and
        /// Position1 only.
        /// </summary>
        public void UpdateOffsets(StoredPointCollectionInfo info)
        {
            if (Offset0 != info.Offset0)
            {
                Offset0 = info.Offset0;
            }

            if (Offset1 != info.Offset1)
            {
                Offset1 = info.Offset1;
            }

            if (Offset2 != info.Offset2)
            {
                Offset2 = info.Offset2;
            }

            if (Offset3 != info.Offset3)
            {
                Offset3 = info.Offset3;
            }
        }

        /// <summary>
        /// Produces a tab-separated one-line dump. The positions printed are the offset-adjusted
        /// values, and the name is not included.
        /// </summary>
        public override string ToString() => string.Format("ID:{0}\tCRC:{1}\tPos0:{2}\tPos1:{3}\tPos2:{4}\tPos3:{5}\tFlags:{6}\tCategory:{7}\tOtherFlags:{8}", (object)Id, (object)Crc, (object)Position0, (object)Position1, (object)Position2, (object)Position3, (object)AxisFlags, (object)CategoryId, (object)OtherFlags);
    }
}
