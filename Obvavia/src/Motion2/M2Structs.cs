/*
 * Holds a stored point whose raw coordinates can be shown as scaled and offset positions, and
 * raises PropertyChanged for data binding. When an M2PositionInfo is attached, each get and set of
 * a Position property converts through that axis's offset and scale. The InternalPosition
 * properties hold the raw values and notify both their own name and the matching Position name.
 * Replacing the info through PositionInfo or UpdatePositionInfo notifies all three Position
 * properties, since their values depend on it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Obvavia.Motion2
{
    /// <summary>
    /// With sequential layout and 1-byte packing, the order of the fields below sets their layout
    /// when this type is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public class M2StoredPoint : INotifyPropertyChanged
    {
        private String _Name;
        private int _Id;
        private int _X;
        private int _Y;
        private int _Z;
        private byte _CategoryId;
        private int _Hash;
        /// <summary>
        /// Null means positions are shown unconverted; otherwise its per-axis offset and scale
        /// convert every Position get and set.
        /// </summary>
        private M2PositionInfo _Info;

        public event PropertyChangedEventHandler PropertyChanged;

        public M2StoredPoint() { }

        /// <summary>
        /// Fields are set directly, so no PropertyChanged is raised here; Name and CategoryId keep
        /// their defaults.
        /// </summary>
        public M2StoredPoint(int id, int x, int y, int z, int hash, M2PositionInfo info)
        {
            _Id = id;
            _X = x;
            _Y = y;
            _Z = z;
            _Hash = hash;
            _Info = info;
        }

        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
                OnPropertyChanged("Id");
            }
        }

        /// <summary>
        /// Reads as scale * raw - offset, and writes store the inverse in InternalPositionX, which
        /// raises the notifications. Example: scale 2, offset 10, raw 50 reads 90; writing 90
        /// stores (90 + 10) / 2 = 50.
        /// </summary>
        public int PositionX
        {
            get
            {
                if (_Info == null)
                    return InternalPositionX;
                else
                    return CalculatePosition(InternalPositionX, _Info.XOffset, _Info.XScale);
            }
            set
            {
                if (_Info == null)
                    InternalPositionX = value;
                else
                    InternalPositionX = CalculateInternalPosition(value, _Info.XOffset, _Info.XScale);
            }
        }
        /// <summary>
        /// Same conversion as PositionX, using the Y offset and scale.
        /// </summary>
        public int PositionY
        {
            get
            {
                if (_Info == null)
                    return InternalPositionY;
                else
                    return CalculatePosition(InternalPositionY, _Info.YOffset, _Info.YScale);
            }
            set
            {
                if (_Info == null)
                    InternalPositionY = value;
                else
                    InternalPositionY = CalculateInternalPosition(value, _Info.YOffset, _Info.YScale);
            }
        }
        /// <summary>
        /// Same conversion as PositionX, using the Z offset and scale.
        /// </summary>
        public int PositionZ
        {
            get
            {
                if (_Info == null)
                    return InternalPositionZ;
                else
                    return CalculatePosition(InternalPositionZ, _Info.ZOffset, _Info.ZScale);
            }
            set
            {
                if (_Info == null)
                    InternalPositionZ = value;
                else
                    InternalPositionZ = CalculateInternalPosition(value, _Info.ZOffset, _Info.ZScale);
            }
        }

        /// <summary>
        /// Raw stored value; setting it also notifies PositionX, because that view is derived from
        /// it.
        /// </summary>
        public int InternalPositionX
        {
            get
            {
                return _X;
            }
            set
            {
                _X = value;
                OnPropertyChanged("InternalPositionX");
                OnPropertyChanged("PositionX");
            }
        }
        public int InternalPositionY
        {
            get
            {
                return _Y;
            }
            set
            {
                _Y = value;
                OnPropertyChanged("InternalPositionY");
                OnPropertyChanged("PositionY");
            }
        }
        public int InternalPositionZ
        {
            get
            {
                return _Z;
            }
            set
            {
                _Z = value;
                OnPropertyChanged("InternalPositionZ");
                OnPropertyChanged("PositionZ");
            }
        }
        /// <summary>
        /// Auto-property: it does not use the _CategoryId field and raises no PropertyChanged.
        /// </summary>
        public byte CategoryId { get; set; }
        public int Hash
        {
            get
            {
                return _Hash;
            }
            set
            {
                _Hash = value;
                OnPropertyChanged("Hash");
            }
        }
        public M2PositionInfo PositionInfo
        {
            get
            {
                return _Info;
            }
            set
            {
                // Routed through UpdatePositionInfo so the derived positions are notified again.
                this.UpdatePositionInfo(value);
            }

        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name only when it is omitted; every call
        /// in this class passes the name explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raw coordinates stay as they are; only their converted view changes, so each Position
        /// property may now read differently.
        /// </summary>
        public void UpdatePositionInfo(M2PositionInfo info)
        {
            _Info = info;
            this.OnPropertyChanged("PositionX");
            this.OnPropertyChanged("PositionY");
            this.OnPropertyChanged("PositionZ");
        }

        private static int CalculatePosition(int internalPosition, int offset, ushort scale)
        {
            // The ushort scale is promoted to int, so the product is computed in int and wraps in
            // an unchecked context if it goes beyond int range. A scale of 0 reads as -offset.
            return (scale * internalPosition) - offset;
        }

        private static int CalculateInternalPosition(int position, int offset, ushort scale)
        {
            // Integer division truncates toward zero, so a position between steps does not
            // round-trip: with scale 3 and offset 0, writing 10 stores 3, which reads back as 9. A
            // scale of 0 throws DivideByZeroException.
            return (position + offset) / scale;
        }

        public override string ToString()
        {
            // Prints raw stored coordinates, not converted positions, and leaves out Name and
            // CategoryId.
            return string.Format("Id: {0}, X: {1}, Y: {2}, Z: {3}, Hash: {4}", this._Id, this._X, this._Y, this._Z, this._Hash);
        }
    }
}
