/*
 * Holds four values A to D, which the parameterless constructor sets to A=1, B=0, C=0, D=1.
 * ToString lists them in that order using the current culture's number format.
 */
namespace Obvavia;

public class FollowMatrix
{
	public double A { get; set; }

	public double B { get; set; }

	public double C { get; set; }

	public double D { get; set; }

	public FollowMatrix()
	{
		A = 1.0;
		B = 0.0;
		C = 0.0;
		D = 1.0;
	}

	public FollowMatrix(double a, double b, double c, double d)
	{
		A = a;
		B = b;
		C = c;
		D = d;
	}

	public override string ToString()
	{
		return string.Format("A:{0}, B:{1}, C:{2}, D:{3}", A, B, C, D);
	}
}
