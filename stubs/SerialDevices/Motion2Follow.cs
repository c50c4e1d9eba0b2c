// Stand-in for the hardware: the follow part of the simulated Motion 2 (Motion2Sim.cs), as Obvavia's
// Motion2Interface.cs sends it. FOLLOW carries the master's position (one argument Z, two XY,
// three XYZ) and moves the axes to it through the follow matrix (ABCD, on XY), reverse Z (FQ Z) and
// the follow offset (FQ O = own - transformed master, set by FCAL 1 at the last master position and
// by FCAL 6 at the one it carries). FQ P is the own position. FCAL 2-4 record the master position
// they carry and the own position; FCAL 4 solves ABCD from the FCAL 1 reference and points 1 and 2
// (own XY move = ABCD × master XY move) and sets FQ Z when master and own Z moved in opposite
// directions between the reference and point 3. A set it cannot solve changes nothing.
namespace LinLab.SerialDevices;

public sealed partial class Motion2Sim
{
    int[] _Master = new int[3];                      // last master position received
    readonly int[]?[] _FollowPoints = new int[]?[4];   // reference, points 1-3: master xyz + own xyz

    int[] Own => _Pos.Take(3).Select(p => (int)Math.Round(p)).ToArray();

    double[] FollowTransform(int[] m)
    {
        var k = Get("ABCD").Split(' ').Select(D).ToArray();
        return new[] { k[0] * m[0] + k[1] * m[1], k[2] * m[0] + k[3] * m[1], Flag("FQ Z") ? -m[2] : m[2] };
    }

    void SetFollowOffset(int[] master)
    {
        var t = FollowTransform(master);
        var own = Own;
        Set("FQ O", string.Join(' ', Enumerable.Range(0, 3).Select(i => own[i] - (int)Math.Round(t[i]))));
    }

    void FollowCommands()
    {
        Commands["FQ P"] = _ => string.Join(' ', Own);
        Commands["FOLLOW"] = a =>
        {
            if (a.Length is < 1 or > 3) return BadArgs;
            var v = a.Select(I).ToArray();
            if (v.Length == 1) _Master[2] = v[0]; else v.CopyTo(_Master, 0);
            var t = FollowTransform(_Master);
            double Axis(int i) => t[i] + Num("FQ O", i);
            return v.Length switch
            {
                1 => MoveTo(null, null, Axis(2), null, true),
                2 => MoveTo(Axis(0), Axis(1), null, null, true),
                _ => MoveTo(Axis(0), Axis(1), Axis(2), null, true),
            };
        };
        Commands["FCAL 1"] = a =>
        {
            if (a.Length != 0) return BadArgs;
            SetFollowOffset(_Master);
            _FollowPoints[0] = _Master.Concat(Own).ToArray();
            return Ack;
        };
        for (int n = 1; n <= 3; n++)
        {
            int point = n;
            Commands[$"FCAL {n + 1}"] = a =>
            {
                if (a.Length != 3) return BadArgs;
                _FollowPoints[point] = a.Select(I).Concat(Own).ToArray();
                if (point == 3) FollowCalibrate();
                return Ack;
            };
        }
        Commands["FCAL 6"] = a =>
        {
            if (a.Length != 3) return BadArgs;
            _Master = a.Select(I).ToArray();
            SetFollowOffset(_Master);
            return Ack;
        };
    }

    void FollowCalibrate()
    {
        var p = _FollowPoints;
        if (p[0] == null || p[1] == null || p[2] == null) return;
        double Dm(int i, int k) => p[i]![k] - p[0]![k];
        double Df(int i, int k) => p[i]![3 + k] - p[0]![3 + k];
        double det = Dm(1, 0) * Dm(2, 1) - Dm(2, 0) * Dm(1, 1);
        if (det == 0) return;
        var abcd = new[]
        {
            (Df(1, 0) * Dm(2, 1) - Df(2, 0) * Dm(1, 1)) / det, (Df(2, 0) * Dm(1, 0) - Df(1, 0) * Dm(2, 0)) / det,
            (Df(1, 1) * Dm(2, 1) - Df(2, 1) * Dm(1, 1)) / det, (Df(2, 1) * Dm(1, 0) - Df(1, 1) * Dm(2, 0)) / det,
        };
        Set("ABCD", string.Join(' ', abcd.Select(v => F(v, "R"))));
        double dz = Dm(3, 2) * Df(3, 2);
        if (dz != 0) Set("FQ Z", dz < 0 ? "1" : "0");
    }
}
