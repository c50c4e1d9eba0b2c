/*
 * Groups per-axis position scaling for the X, Y, Z and A axes with a hash value. Each axis has an
 * unsigned 16-bit scale and a signed 32-bit offset. All fields are mutable through their
 * properties, and ToString lists them on one line.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion2
{
    public class M2PositionInfo
    {
        private ushort _XScale;
        private ushort _YScale;
        private ushort _ZScale;
        private ushort _AScale;
        private int _XOffset;
        private int _YOffset;
        private int _ZOffset;
        private int _AOffset;
        /// <summary>
        /// The hash is stored as supplied. Nothing in this class computes it from the other fields
        /// or updates it when they change.
        /// </summary>
        private int _Hash;

        /// <summary>
        /// The parameter order is all four scales, then all four offsets, then the hash. Callers
        /// must keep that order, because the neighbouring parameters share a type and a swap would
        /// still compile.
        /// </summary>
        public M2PositionInfo(ushort xScale, ushort yScale, ushort zScale, ushort aScale,
            int xOffset, int yOffset, int zOffset, int aOffset, int hash)
        {
            _XScale = xScale;
            _YScale = yScale;
            _ZScale = zScale;
            _AScale = aScale;
            _XOffset = xOffset;
            _YOffset = yOffset;
            _ZOffset = zOffset;
            _AOffset = aOffset;
            _Hash = hash;
        }

        public ushort XScale { get { return _XScale; } set { _XScale = value; } }

        public ushort YScale { get { return _YScale; } set { _YScale = value; } }

        public ushort ZScale { get { return _ZScale; } set { _ZScale = value; } }

        public ushort AScale { get { return _AScale; } set { _AScale = value; } }

        public int XOffset { get { return _XOffset; } set { _XOffset = value; } }

        public int YOffset { get { return _YOffset; } set { _YOffset = value; } }

        public int ZOffset { get { return _ZOffset; } set { _ZOffset = value; } }

        public int AOffset { get { return _AOffset; } set { _AOffset = value; } }

        public int Hash { get { return _Hash; } set { _Hash = value; } }

        public override string ToString()
        {
            return $"XScale: {_XScale}, YScale: {_YScale}, ZScale: {_ZScale}, AScale: {_AScale}, XOffset: {_XOffset}, YOffset: {_YOffset}, ZOffset: {_ZOffset}, AOffset: {_AOffset}, Hash: {_Hash}";
        }
    }
}
