/*
 * Shows an image in a fixed 880 by 560 panel, with zoom and pan held in a scale transform followed
 * by a translate transform, both centred on the image. The mouse wheel and the minus and plus
 * buttons all lead to Apply, which clamps the scale to 1–6 and adjusts the shift so the anchor
 * point stays in place. Dragging while zoomed in moves the shift directly. Every change ends in
 * ClampShift, which keeps the image covering the view, and zoom changes also refresh the
 * percentage and the reset button's highlight through UpdateChrome. Double-tap and the reset
 * button return to scale 1 with no shift.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Fendania.Core.Localization;

namespace Fendania.App.Pages;

/// <summary>
/// Full-window image preview with pointer zoom, drag pan
/// and a "see everything" reset.
/// </summary>
internal sealed class ZoomableImageView : Grid
{
    private readonly ScaleTransform _scale;
    private readonly TranslateTransform _shift;
    private readonly TextBlock _percent;
    private readonly Button _whole;
    /// <summary>
    /// True only between a press on the zoomed image and its release or capture loss; the start
    /// point and shift origin below are the drag's baseline.
    /// </summary>
    private bool _drag;
    private Windows.Foundation.Point _dragStart;
    private double _originX;
    private double _originY;
    public ZoomableImageView(ImageSource source, UiLanguage lang)
    {
        _scale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
        _shift = new TranslateTransform();
        _percent = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        _whole = new Button();

        Width = 880;
        Height = 560;
        var image = new Image
        {
            Source = source,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
        };
        // Scale is applied before translation, so the shift is measured in view units rather than
        // scaled image units.
        var group = new TransformGroup();
        group.Children.Add(_scale);
        group.Children.Add(_shift);
        image.RenderTransform = group;

        // Steps of 0.8 and 1.25 about the centre undo each other, and one wheel notch gives about
        // the same factors.
        var minus = StepButton("−", () => Step(0.8));
        var plus = StepButton("+", () => Step(1.25));
        _whole.Content = I18n.L(lang, "Whole image", "看全图");
        _whole.Foreground = new SolidColorBrush(Colors.White);
        _whole.Click += delegate { Reset(); };

        var controls = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { minus, _percent, plus, _whole },
            },
        };
        _percent.Foreground = new SolidColorBrush(Colors.White);
        Children.Add(image);
        Children.Add(controls);

        // The clip keeps the zoomed image inside the panel, and re-clamping is needed because the
        // pan limits depend on the current size.
        SizeChanged += delegate { Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, ActualWidth, ActualHeight) }; ClampShift(); };
        PointerWheelChanged += OnWheel;
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleased;
        PointerCaptureLost += (_, _) => _drag = false;
        DoubleTapped += (_, _) => Reset();
        UpdateChrome();
    }

    private static Button StepButton(string label, Action action)
    {
        var button = new Button { Content = label, Foreground = new SolidColorBrush(Colors.White) };
        button.Click += delegate { action(); };
        return button;
    }

    private void OnWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A standard notch is 120, so one notch multiplies the scale by e^0.22 ≈ 1.246 and a
        // reverse notch by about 0.803; the anchor is the pointer measured from the centre,
        // matching the transform origin.
        double delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0) { return; }
        var point = e.GetCurrentPoint(this).Position;
        Apply(_scale.ScaleX * Math.Exp(delta / 120.0 * 0.22),
              point.X - ActualWidth / 2.0, point.Y - ActualHeight / 2.0);
        e.Handled = true;
    }

    private void OnPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Panning starts only when zoomed in beyond 1 and the press hit the image itself, so
        // presses on the control buttons are left alone; capture keeps moves arriving after the
        // pointer leaves the panel.
        if (_scale.ScaleX <= 1.001 || e.OriginalSource is not Image) { return; }
        _drag = true;
        _dragStart = e.GetCurrentPoint(this).Position;
        _originX = _shift.X;
        _originY = _shift.Y;
        CapturePointer(e.Pointer);
    }

    private void OnMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_drag) { return; }
        var point = e.GetCurrentPoint(this).Position;
        // The offset is taken from the drag's starting shift, not added up per move, so clamping
        // on one move loses no ground on later moves.
        _shift.X = _originX + point.X - _dragStart.X;
        _shift.Y = _originY + point.Y - _dragStart.Y;
        ClampShift();
    }

    private void OnReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_drag) { return; }
        _drag = false;
        ReleasePointerCapture(e.Pointer);
    }

    private void Step(double factor) => Apply(_scale.ScaleX * factor, 0, 0);

    private void Reset()
    {
        _scale.ScaleX = _scale.ScaleY = 1;
        _shift.X = _shift.Y = 0;
        UpdateChrome();
    }

    /// <summary>
    /// Keeps the image point under the anchor fixed: that point sits at (anchor − shift) / previous
    /// from the centre and must land on the anchor at the new scale. E.g. from scale 1 and shift 0,
    /// zooming to 2 at anchor X 100 gives shift 100 − 100 × 2 = −100. The previous scale is floored
    /// to avoid dividing by zero.
    /// </summary>
    private void Apply(double next, double anchorX, double anchorY)
    {
        double previous = Math.Max(_scale.ScaleX, 0.000001);
        double clamped = Math.Clamp(next, 1.0, 6.0);
        _shift.X = anchorX - (anchorX - _shift.X) * clamped / previous;
        _shift.Y = anchorY - (anchorY - _shift.Y) * clamped / previous;
        _scale.ScaleX = _scale.ScaleY = clamped;
        ClampShift();
        UpdateChrome();
    }

    private void ClampShift()
    {
        if (_scale.ScaleX <= 1.001)
        {
            _shift.X = _shift.Y = 0;
            return;
        }
        // The scaled image overhangs each side by size × (scale − 1) / 2, so e.g. width 880 at
        // scale 2 allows shifts of ±440; at scale 1 the shift is forced to zero.
        double maxX = Math.Max(0, ActualWidth * (_scale.ScaleX - 1) / 2.0);
        double maxY = Math.Max(0, ActualHeight * (_scale.ScaleY - 1) / 2.0);
        _shift.X = Math.Clamp(_shift.X, -maxX, maxX);
        _shift.Y = Math.Clamp(_shift.Y, -maxY, maxY);
    }

    private void UpdateChrome()
    {
        // E.g. scale 1.246 shows "125%"; within 0.02 of 1, the reset button is drawn in its active
        // state.
        _percent.Text = Math.Round(_scale.ScaleX * 100).ToString() + "%";
        bool isWhole = Math.Abs(_scale.ScaleX - 1.0) < 0.02;
        _whole.FontWeight = isWhole ? FontWeights.SemiBold : FontWeights.Normal;
        _whole.Background = new SolidColorBrush(isWhole
            ? Windows.UI.Color.FromArgb(72, 255, 255, 255) : Windows.UI.Color.FromArgb(24, 255, 255, 255));
    }
}
