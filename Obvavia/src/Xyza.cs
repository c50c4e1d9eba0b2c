using System;

namespace Obvavia {
    /// <summary>
    /// Four-component value with component-wise equality; T must be equatable so each component can
    /// be compared.
    /// </summary>
    public class Xyza<T> : IEquatable<Xyza<T>> where T : IEquatable<T> {
        public T X { get; set; }

        public T Y { get; set; }

        public T Z { get; set; }

        public T A { get; set; }

        public Xyza() {
            X = default(T);
            Y = default(T);
            Z = default(T);
            A = default(T);
        }

        public Xyza(T x, T y, T z, T a) {
            X = x;
            Y = y;
            Z = z;
            A = a;
        }
        public override string ToString() {
            return $"X: {X}, Y: {Y}, Z: {Z}, A: {A}";
        }

        public override bool Equals(object obj) {
            // A different type or null compares unequal.
            return Equals(obj as Xyza<T>);
        }

        /// <summary>
        /// checks this type and makes sure all variables match
        /// </summary>
        public bool Equals(Xyza<T> other) {
            if (other is null) {
                return false;
            }

            // Calling Equals on the other's components throws if any component of other is null.
            var x = other.X.Equals(X);
            var y = other.Y.Equals(Y);
            var z = other.Z.Equals(Z);
            var a = other.A.Equals(A);
            return x && y && z && a;
        }

        /// <summary>
        /// returns the hash of X, Y, Z and A
        /// </summary>
        public override int GetHashCode() {
            // Uses the same four components as Equals so equal values hash alike.
            return (X, Y, Z, A).GetHashCode();
        }

        /// <summary>
        /// A null left side equals only null; otherwise comparison goes to Equals, which handles a
        /// null right side.
        /// </summary>
        public static bool operator ==(Xyza<T> lhs, Xyza<T> rhs) {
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
        /// compare whether this is not equal to the other
        /// </summary>
        public static bool operator !=(Xyza<T> lhs, Xyza<T> rhs) {
            return !(lhs == rhs);
        }
    }
}
