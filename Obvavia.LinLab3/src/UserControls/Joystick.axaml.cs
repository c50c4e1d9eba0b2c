/*
 * A round joystick control that turns left-button pointer drags into a knob position and a pair of
 * deflection values. Press, release and move events all go through ProcessMouse. It maps the
 * pointer into the outer ring and limits it to the distance the knob can travel. It then publishes
 * the result through the X and Y properties and to a SingleJoystickViewModel data context, and
 * moves Knob on the canvas. Without the left button held, the knob returns to its XAML position
 * and zero is sent to the view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.UserControls;

public partial class Joystick : UserControl
{
    /// <summary>
    /// A string to be displayed on the joystick GUI.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =  AvaloniaProperty.Register<Joystick, string>(nameof(Text), defaultValue: "");
    
    /// <summary>
    /// Special property to configure the behavior of the joystick in the X axis.
    /// </summary>
    public static readonly StyledProperty<bool> XEnabledProperty =  AvaloniaProperty.Register<Joystick, bool>(nameof(XEnabled), defaultValue: true);
    
    /// <summary>
    /// Special property to configure the behavior of the joystick in the Y axis.
    /// </summary>
    public static readonly StyledProperty<bool> YEnabledProperty =  AvaloniaProperty.Register<Joystick, bool>(nameof(YEnabled), defaultValue: true);

    public static readonly DirectProperty<Joystick, double> XProperty =
        AvaloniaProperty.RegisterDirect<Joystick, double>(nameof(X),
            o => o.X, (o,v) => o.X = v);
    
    public static readonly DirectProperty<Joystick, double> YProperty =
        AvaloniaProperty.RegisterDirect<Joystick, double>(nameof(Y),
            o => o.Y, (o,v) => o.Y = v);
    
    /// <inheritdoc cref="TextProperty" />
    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
    
    /// <inheritdoc cref="XEnabledProperty" />
    public bool XEnabled
    {
        get => GetValue(XEnabledProperty);
        set => SetValue(XEnabledProperty, value);
    }
    
    /// <inheritdoc cref="YEnabledProperty" />
    public bool YEnabled
    {
        get => GetValue(YEnabledProperty);
        set => SetValue(YEnabledProperty, value);
    }

    private double _X;
    /// <inheritdoc cref="XProperty" />
    public double X                    
    {
        get => _X;
        // SetAndRaise stores into _X and raises a change notification only when the value differs.
        set => SetAndRaise(XProperty, ref _X, value);
    }
    
    private double _Y;
    /// <inheritdoc cref="YProperty" />
    public double Y
    {
        get => _Y;
        set => SetAndRaise(YProperty, ref _Y, value);
    }
    
    // Local vars
    private readonly double _DefaultLeft;
    private readonly double _DefaultTop;

    public Joystick()
    {
        // Initialization
        InitializeComponent();
        // This must run after InitializeComponent, which creates Knob. The Canvas position set in
        // XAML becomes the rest position that the reset branch restores.
        _DefaultLeft = Knob.GetValue(Canvas.LeftProperty);
        _DefaultTop = Knob.GetValue(Canvas.TopProperty);
    }
    
    private void ProcessMouse(PointerEventArgs e)
    {
        // Any pointer event without the left button held, including plain hover moves, takes the
        // reset branch.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Center knob on mouse
            var bounds = outerRing.GetTransformedBounds();
            // Without transformed bounds for the ring, the event changes nothing.
            if (bounds != null)
            {
                var  b = bounds.Value;
            
                // Limits
                var top = b.Clip.Top-Bounds.Top;
                // The ring's clip edges are shifted by this control's Bounds origin so they can be
                // compared with pointer positions taken relative to this control.
                var left = b.Clip.Left-Bounds.Left;
                var right = b.Clip.Right-Bounds.Left;
                var bottom = b.Clip.Bottom-Bounds.Top;
                var mid_x = b.Clip.Center.X-Bounds.Left;
                var mid_y = b.Clip.Center.Y-Bounds.Top;

                var x = e.GetCurrentPoint(this).Position.X;
                var y = e.GetCurrentPoint(this).Position.Y;
                
                double x_f;
                // x_f is the pointer's fraction across the ring: 0 at its left edge, 1 at its
                // right. A disabled axis uses the ring centre instead.
                if (XEnabled)
                    x_f = (x - left) / (right-left);
                else
                    x_f = (mid_x - left) / (right - left);

                double y_f;
                if (YEnabled)
                    y_f = (y-top)/(bottom-top);
                else
                    y_f = (mid_y - top)/(bottom-top);
                
                // Move knob
                var yo = outerRing.Width/2 - x_f*outerRing.Width;
                var xo = outerRing.Height/2 - y_f*outerRing.Height;
                // yo is the horizontal offset from centre and xo the vertical one, positive toward
                // the left and upward. Atan2 takes xo as its y argument. Example: ring width 100,
                // x_f 0.75 and y_f 0.5 give yo -25, xo 0 and an angle of π.
                var at = Math.Atan2(xo, yo) ;

                var dist = Math.Sqrt(Math.Pow(yo, 2) + Math.Pow(xo, 2));
                var maxDist = (outerRing.Width - KnobRad.Width) / 2;
                // The knob centre may move at most (ring width minus knob width)/2. Farther
                // pointers keep their angle but are pulled back to that distance. With a knob of
                // width 20, maxDist is 40, so the example yields X -0.625 and Y about 0. X is
                // positive left of centre.
                if (dist > maxDist)
                    dist = maxDist;
                if (XEnabled)
                    X = Math.Cos(at) * dist / maxDist;
                else
                    X = 0;
                if (YEnabled)
                    Y = Math.Sin(at) * dist / maxDist;
                else
                    Y = 0;

                (DataContext as SingleJoystickViewModel)?.NewData(X, Y);
                
                // Negating the offset turns it back into screen direction. Subtracting half the
                // knob size makes the knob's top-left put its centre on that point, e.g. xp = 25 -
                // 10 + half the canvas width.
                var xp = -(Math.Cos(at) * dist) - KnobRad.Width / 2 + mainCanvas.Width / 2;
                var yp = -(Math.Sin(at) * dist) - KnobRad.Height / 2 + mainCanvas.Height / 2;
                
                Knob.SetValue(Canvas.LeftProperty, xp);
                Knob.SetValue(Canvas.TopProperty, yp);
            }
        } else
        {
            // Reset
            Knob.SetValue(Canvas.LeftProperty, _DefaultLeft);
            // Only the knob and the view model are reset; the X and Y properties keep their last
            // values.
            Knob.SetValue(Canvas.TopProperty, _DefaultTop);
            (DataContext as SingleJoystickViewModel)?.NewData(0,0);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Because a press runs the same code as a move, the knob jumps to the pointer immediately.
        ProcessMouse(e);
        base.OnPointerPressed(e);
    }
    
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        ProcessMouse(e);
        base.OnPointerReleased(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        ProcessMouse(e);
        base.OnPointerMoved(e);
    }
}
