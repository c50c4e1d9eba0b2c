/*
 * Plain mutable pair of doubles X and Y, both zero unless set through the constructor or
 * properties.
 */
namespace Obvavia.LinLab3;

public class JoystickData
{
    #region Properties

    public double X { get; set; } = 0;

    public double Y { get; set; } = 0;

    #endregion

    #region Constructors

    public JoystickData() { }

    public JoystickData(double x, double y)
    {
        X = x;
        Y = y;
    }

    #endregion
}
