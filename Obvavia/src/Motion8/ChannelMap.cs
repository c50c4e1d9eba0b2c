using System;

namespace Obvavia.Motion8 {
    /// <summary>
    /// Immutable link from a channel to a device axis; two maps are equal when all three parts
    /// match.
    /// </summary>
    public class ChannelMap : IEquatable<ChannelMap> {
        readonly BobChannel _Channel;
        readonly Device _Device;
        readonly Axis _Axis;

        /// <summary>
        /// A mapping from the channel to the matching device axis
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="device"></param>
        /// <param name="axis"></param>
        public ChannelMap(BobChannel channel, Device device, Axis axis) {
            _Channel = channel;
            _Device = device;
            _Axis = axis;
        }


        /// <summary>
        /// The channel of this mapping
        /// </summary>
        public BobChannel Channel { get { return _Channel; } }

        /// <summary>
        /// The device of this mapping
        /// </summary>
        public Device Device { get { return _Device; } }

        /// <summary>
        /// The axis of this mapping
        /// </summary>
        public Axis Axis { get { return _Axis; } }

        public override bool Equals(object obj) {
            return Equals(obj as ChannelMap);
        }

        /// <summary>
        /// checks this type and makes sure all variables match
        /// </summary>
        public bool Equals(ChannelMap other) {
            if (other is null) {
                return false;
            }

            // Compares the values themselves, so separate instances with the same channel, device
            // and axis are equal.
            return other.Channel == Channel && other.Device == Device && other.Axis == Axis;
        }

        /// <summary>
        /// returns the hash of the channel, device and axis
        /// </summary>
        public override int GetHashCode() {
            // Hashes the same three parts Equals compares, so maps can serve as dictionary keys.
            return (Channel, Device, Axis).GetHashCode();
        }

        /// <summary>
        /// A null left side equals only null; otherwise comparison goes to Equals, which handles a
        /// null right side.
        /// </summary>
        public static bool operator ==(ChannelMap lhs, ChannelMap rhs) {
            // Check for null on left side.
            if (lhs is null) {
                if (rhs is null) {
                    // null == null = true.
                    return true;
                }

                // Only the left side is null.
                return false;
            }

            return lhs.Equals(rhs);
        }

        /// <summary>
        /// compare whether this is not equal to the other mapping
        /// </summary>
        public static bool operator !=(ChannelMap lhs, ChannelMap rhs) {
            return !(lhs == rhs);
        }
    }
}
