/*
 * Groups seven values of one type, one per axis X, Y, Z, A, C, O and F, all set once at
 * construction.
 */
namespace Obvavia.Motion8 {
    public class AxesValues<T> {
        public T X { get; }

        public T Y { get; }

        public T Z { get; }

        public T A { get; }
        public T C { get; }
        public T O { get; }
        public T F { get; }

        public AxesValues(T x, T y, T z, T a, T c, T o, T f) {
            X = x;
            Y = y;
            Z = z;
            A = a;
            C = c;
            O = o;
            F = f;
        }
    }
}
