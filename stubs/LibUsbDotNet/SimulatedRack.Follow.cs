// STAND-IN FOR THE HARDWARE: the follow calibration of the simulated Motion 8 rack (see
// SimulatedRack.cs). The host's wizard (FollowCalibrationViewModel) sets the offset at a common
// reference point, then sends point 1 after a move along X, point 2 after a move along Y and point 3
// to finish; each records the master position it carries and the device's own position. On point 3
// the rack solves the follow matrix (own XY move = ABCD × master XY move) from the reference and
// points 1 and 2, and sets reverse Z when master and device Z moved in opposite directions between
// the reference and point 3. A set it cannot solve (no reference, moves not independent) changes
// nothing.
namespace LibUsbDotNet.Simulation
{
    public sealed partial class SimulatedRack
    {
        private void FollowCalibrate(byte dev)
        {
            var p = _FollowCalibration[dev];
            if (p[0] == null || p[1] == null || p[2] == null) return;
            double Dm(int i, int k) => p[i][k] - p[0][k];
            double Df(int i, int k) => p[i][3 + k] - p[0][3 + k];
            double det = Dm(1, 0) * Dm(2, 1) - Dm(2, 0) * Dm(1, 1);
            if (det == 0) return;
            Store(36, new[] { dev }, F64s(
                (Df(1, 0) * Dm(2, 1) - Df(2, 0) * Dm(1, 1)) / det, (Df(2, 0) * Dm(1, 0) - Df(1, 0) * Dm(2, 0)) / det,
                (Df(1, 1) * Dm(2, 1) - Df(2, 1) * Dm(1, 1)) / det, (Df(2, 1) * Dm(1, 0) - Df(1, 1) * Dm(2, 0)) / det));
            double dz = Dm(3, 2) * Df(3, 2);
            if (dz != 0) Store(37, new[] { dev }, B((byte)(dz < 0 ? 1 : 0)));
        }
    }
}
