/*
 * Holds one device's objective and filter reading, with their states and one-byte CRCs of the
 * front, rear and three filter descriptions. Value equality covers only the device, objective,
 * objective state, filter and filter state. Two readings that differ only in a description CRC
 * therefore count as equal and hash alike.
 */
using System;

#nullable disable
namespace Obvavia.Motion8
{
    public class ObjectiveInfo : IEquatable<ObjectiveInfo>
    {
        private readonly Device _Device;
        private readonly Objective _Objective;
        private readonly ObjectiveState _ObjectiveState;
        private readonly Filter _Filter;
        private readonly FilterState _FilterState;

        public ObjectiveInfo(
          Device device,
          Objective objective,
          ObjectiveState objectiveState,
          byte frontDescriptionCrc,
          byte rearDescriptionCrc,
          Filter filter,
          FilterState filterState,
          byte filter1DescriptionCrc,
          byte filter2DescriptionCrc,
          byte filter3DescriptionCrc)
        {
            _Device = device;
            _Objective = objective;
            _ObjectiveState = objectiveState;
            FrontDescriptionCrc = frontDescriptionCrc;
            RearDescriptionCrc = rearDescriptionCrc;
            _Filter = filter;
            _FilterState = filterState;
            Filter1DescriptionCrc = filter1DescriptionCrc;
            Filter2DescriptionCrc = filter2DescriptionCrc;
            Filter3DescriptionCrc = filter3DescriptionCrc;
        }

        public Device Device => _Device;

        public Objective Objective => _Objective;

        public ObjectiveState ObjectiveState => _ObjectiveState;

        public byte FrontDescriptionCrc { get; }

        public byte RearDescriptionCrc { get; }

        public Filter Filter => _Filter;

        public FilterState FilterState => _FilterState;

        public byte Filter1DescriptionCrc { get; }

        public byte Filter2DescriptionCrc { get; }

        public byte Filter3DescriptionCrc { get; }

        /// <summary>
        /// Routes through the typed overload: an argument that is not an ObjectiveInfo becomes null
        /// and so compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as ObjectiveInfo);

        public bool Equals(ObjectiveInfo p)
        {
            if (p is null)
            {
                return false;
            }

            // The cast to object forces a reference check. Writing this == p with two
            // ObjectiveInfo operands would call the overloaded operator, which calls Equals again
            // and recurses.
            if (this == (object)p)
            {
                return true;
            }

            return this.Device == p.Device && this.Objective == p.Objective && this.ObjectiveState == p.ObjectiveState && this.Filter == p.Filter && this.FilterState == p.FilterState;
        }

        /// <summary>
        /// Hashes the same five fields that Equals compares, so equal readings always produce the
        /// same hash code.
        /// </summary>
        public override int GetHashCode() => (Device, Objective, ObjectiveState, Filter, FilterState).GetHashCode();

        public static bool operator ==(ObjectiveInfo lhs, ObjectiveInfo rhs)
        {
            // Two nulls are equal, and a null compares unequal to any instance.
            return !(lhs is null) ? lhs.Equals(rhs) : rhs is null;
        }

        public static bool operator !=(ObjectiveInfo lhs, ObjectiveInfo rhs) => !(lhs == rhs);
    }
}
