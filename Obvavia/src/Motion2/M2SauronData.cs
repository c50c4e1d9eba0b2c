/*
 * Holds two raw bytes, a state and a position, that cannot change after construction, with a
 * one-line ToString.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion2
{
    public class M2SauronData
    {
        private readonly byte _State;
        /// <summary>
        /// Both fields are readonly, so an instance keeps the values it was constructed with.
        /// </summary>
        private readonly byte _Posiion;

        public M2SauronData(byte state, byte position)
        {
            _State = state;
            _Posiion = position;
        }

        public byte State { get { return _State; } }

        public byte Position { get { return _Posiion; } }

        public override string ToString()
        {
            return $"State: {_State}, Position: {_Posiion}";
        }
    }
}
