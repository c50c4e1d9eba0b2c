/*
 * Mutable pair of X and Y values, settable through either constructor.
 */
namespace Obvavia.LinLab3;

public class JoystickData
{
    public double X { get; set; }
    public double Y { get; set; }

    public JoystickData()
    {
    }

    public JoystickData(double x, double y)
    {
        X = x;
        Y = y;
    }
}
