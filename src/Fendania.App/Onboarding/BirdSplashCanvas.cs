/*
 * Draws an animated splash of a bird outline and a wordmark, built entirely in code. The
 * constructor builds three stroked paths, an eye ellipse and a text block, all starting hidden,
 * plus a 16 ms dispatcher timer. StartAnimation records a start time. Each tick asks
 * BirdSplashTimeline.Evaluate for the frame at the elapsed seconds, and ApplyFrame pushes that
 * frame's values into dash offsets, opacities, the wordmark offset and the fill alphas. When a
 * frame reports completion, the timer stops and Completed fires. Theme colours live in shared
 * brushes that ApplyTheme recolours in place, so every element using them follows.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Fendania.Core.Auth;
using Windows.Foundation;
using Windows.UI;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Fendania.App.Onboarding;

public sealed class BirdSplashCanvas : Grid
{
    private readonly Shapes.Path _bodyPath;
    private readonly Shapes.Path _beakPath;
    private readonly Shapes.Path _wingPath;
    private readonly Shapes.Ellipse _eyeEllipse;
    private readonly TextBlock _wordmarkText;
    private readonly TranslateTransform _wordmarkTransform;
    private readonly SolidColorBrush _backgroundBrush;
    private readonly SolidColorBrush _strokeBrush;
    private readonly SolidColorBrush _bodyFillBrush;
    private readonly SolidColorBrush _wingFillBrush;
    private readonly SolidColorBrush _beakFillBrush;
    private readonly SolidColorBrush _eyeFillBrush;
    /// <summary>
    /// Ticks only trigger redraws; the position in the animation comes from the clock, not from the
    /// tick count.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Wall-clock start of the current run, set by StartAnimation; each tick measures elapsed time
    /// from it.
    /// </summary>
    private DateTimeOffset _startedAt;
    private bool _isDarkTheme;

    /// <summary>
    /// Raised after the timer has stopped on the first frame whose IsCompleted is true, so once per
    /// run unless StartAnimation is called again.
    /// </summary>
    public event EventHandler? Completed;

    public BirdSplashCanvas()
    {
        AutomationProperties.SetAutomationId(this, "SplashStage");

        // Brushes are created once and later only recoloured, so elements sharing a brush change
        // together; the three fill brushes start fully transparent (alpha 0) and gain alpha in
        // ApplyFrame.
        _backgroundBrush = new SolidColorBrush(ParseHex(BirdSplashTimeline.LightBackgroundHex));
        _strokeBrush = new SolidColorBrush(ParseHex(BirdSplashTimeline.LightStrokeHex));
        _bodyFillBrush = new SolidColorBrush(Color.FromArgb(0, 255, 201, 60));
        _wingFillBrush = new SolidColorBrush(Color.FromArgb(0, 255, 231, 163));
        _beakFillBrush = new SolidColorBrush(Color.FromArgb(0, 240, 120, 0));
        _eyeFillBrush = new SolidColorBrush(ParseHex(BirdSplashTimeline.LightStrokeHex));

        Background = _backgroundBrush;

        // One transform instance is shared by all three paths, moving geometry drawn around its
        // own origin (many coordinates are negative) into the canvas; the eye ellipse is placed
        // with Canvas coordinates instead and does not use it.
        var transform = new TranslateTransform { X = BirdSplashTimeline.TranslateX, Y = BirdSplashTimeline.TranslateY };
        // The last argument is the dash length in stroke-thickness units and must match the value
        // ApplyFrame passes for the same path, or the stroke will not start fully hidden and end
        // fully drawn.
        _bodyPath = CreateBirdStrokePath(
            CreateBodyGeometry(), _bodyFillBrush, transform,
            68);
        _beakPath = CreateBirdStrokePath(
            CreateBeakGeometry(), _beakFillBrush, transform,
            26);
        _wingPath = CreateBirdStrokePath(
            CreateWingGeometry(), _wingFillBrush, transform,
            28);

        const double eyeDiameter = 24;
        _eyeEllipse = new Shapes.Ellipse
        {
            Width = eyeDiameter,
            Height = eyeDiameter,
            Fill = _eyeFillBrush,
            Opacity = 0,
        };
        Canvas.SetLeft(_eyeEllipse, 134.5);
        Canvas.SetTop(_eyeEllipse, 61.9);

        var birdCanvas = new Canvas
        {
            Width = BirdSplashTimeline.ViewBoxWidth,
            Height = BirdSplashTimeline.ViewBoxHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        birdCanvas.Children.Add(_bodyPath);
        birdCanvas.Children.Add(_beakPath);
        birdCanvas.Children.Add(_wingPath);
        birdCanvas.Children.Add(_eyeEllipse);

        // The Viewbox scales the fixed-size canvas down to 148 by 138, so the path coordinates
        // never need rescaling.
        var birdHost = new Viewbox
        {
            Width = 148,
            Height = 138,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = birdCanvas,
        };

        // The wordmark starts 14 units low and transparent; ApplyFrame drives both values from the
        // frame.
        _wordmarkTransform = new TranslateTransform { Y = 14 };
        _wordmarkText = new TextBlock
        {
            Text = BirdSplashTimeline.Wordmark,
            FontSize = 36,
            FontWeight = FontWeights.SemiBold,
            Foreground = _strokeBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0,
            RenderTransform = _wordmarkTransform,
        };

        var stack = new StackPanel
        {
            Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(birdHost);
        stack.Children.Add(_wordmarkText);

        Children.Add(stack);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += OnAnimationTick;

        // Theme is applied once for the current state and again on each ActualThemeChanged, so a
        // switch during the animation recolours at once.
        ApplyTheme(ActualTheme == ElementTheme.Dark);
        ActualThemeChanged += (_, _) =>
        {
            ApplyTheme(ActualTheme == ElementTheme.Dark);
        };
    }

    public void StartAnimation()
    {
        // Frame 0 is applied before the timer starts, so the first render shows the hidden start
        // state rather than whatever a previous run left behind.
        _startedAt = DateTimeOffset.UtcNow;
        ApplyFrame(BirdSplashTimeline.Evaluate(0));
        _timer.Start();
    }

    public void StopAnimation()
    {
        _timer.Stop();
    }

    public void ApplyTheme(bool isDark)
    {
        _isDarkTheme = isDark;
        _backgroundBrush.Color = ParseHex(isDark
            ? BirdSplashTimeline.DarkBackgroundHex
            : BirdSplashTimeline.LightBackgroundHex);
        var stroke = ParseHex(isDark
            ? BirdSplashTimeline.DarkStrokeHex
            : BirdSplashTimeline.LightStrokeHex);
        _strokeBrush.Color = stroke;
        _eyeFillBrush.Color = stroke;
    }

    private void OnAnimationTick(object? sender, object e)
    {
        var now = DateTimeOffset.UtcNow;
        // Because elapsed time comes from the clock, late or skipped ticks do not slow the
        // animation.
        var frame = BirdSplashTimeline.Evaluate((now - _startedAt).TotalSeconds);
        ApplyFrame(frame);

        if (!frame.IsCompleted) { return; }
        _timer.Stop();
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyFrame(SplashFrameState frame)
    {
        // Stroke progress is shared by all three paths; e.g. at 0.5 the body offset is 68 × 0.5 =
        // 34, so half of its dash shows.
        ApplyStrokeDash(_bodyPath, 68, frame.StrokeProgress);
        ApplyStrokeDash(_beakPath, 26, frame.StrokeProgress);
        ApplyStrokeDash(_wingPath, 28, frame.StrokeProgress);

        _eyeEllipse.Opacity = frame.EyeOpacity;
        _wordmarkText.Opacity = frame.WordmarkOpacity;
        _wordmarkTransform.Y = frame.WordmarkOffsetY;

        // For FillProgress from 0 to 1 the alpha runs from 0 to 255; e.g. 0.5 gives
        // Math.Round(127.5) = 128 under the default to-even rounding.
        byte alpha = (byte)Math.Round(frame.FillProgress * 255);
        _bodyFillBrush.Color = Color.FromArgb(alpha, 255, 201, 60);
        _wingFillBrush.Color = Color.FromArgb(alpha, 255, 231, 163);
        _beakFillBrush.Color = Color.FromArgb(alpha, 240, 120, 0);

        // Above 0.85 the outlines take their own fill brush, so the theme stroke dissolves into
        // the fill colour; at or below it they keep the theme stroke brush.
        if (frame.FillProgress > 0.85)
        {
            _bodyPath.Stroke = _bodyFillBrush;
            _wingPath.Stroke = _wingFillBrush;
            _beakPath.Stroke = _beakFillBrush;
        }
        else
        {
            _bodyPath.Stroke = _strokeBrush;
            _wingPath.Stroke = _strokeBrush;
            _beakPath.Stroke = _strokeBrush;
        }
    }

    /// <summary>
    /// With a dash array of {d, d}, offset d shows only the gap (stroke hidden) and offset 0 shows
    /// the whole dash; progress of 1 or more floors the offset at 0.
    /// </summary>
    private static void ApplyStrokeDash(Shapes.Path path, double dashUnits, double progress)
    {
        double remaining = Math.Max(0.0, 1.0 - progress);
        path.StrokeDashOffset = dashUnits * remaining;
    }

    private Shapes.Path CreateBirdStrokePath(
        Geometry data,
        Brush fill,
        Transform transform,
        double dashTotal)
    {
        var path = new Shapes.Path
        {
            Data = data,
            Fill = fill,
            Stroke = _strokeBrush,
            StrokeThickness = 7,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // Dash values are multiples of StrokeThickness, so 68 with thickness 7 is a 476-unit dash;
        // starting the offset at the full dash hides the stroke until ApplyFrame lowers it.
        path.StrokeDashArray = new DoubleCollection { dashTotal, dashTotal };
        path.StrokeDashOffset = dashTotal;
        path.RenderTransform = transform;
        return path;
    }

    /// <summary>
    /// Closed, filled body outline made of two quadratic curves, then a large counterclockwise arc
    /// of radius 100 back to the start point.
    /// </summary>
    private static PathGeometry CreateBodyGeometry()
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(-86.6, 50.0),
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(-80.0, 80.0),
            Point2 = new Point(-86.0, 110.0),
        });
        figure.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(-48.0, 100.0),
            Point2 = new Point(-40.7, 91.4),
        });
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(-86.6, 50.0),
            Size = new Size(100.0, 100.0),
            IsLargeArc = true,
            SweepDirection = SweepDirection.Counterclockwise,
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Closed, filled triangle from three corner points.
    /// </summary>
    private static PathGeometry CreateBeakGeometry()
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(65.9, -67.0),
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new LineSegment { Point = new Point(108.9, -76.3) });
        figure.Segments.Add(new LineSegment { Point = new Point(86.8, -36.0) });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Closed teardrop made of two cubic curves that start and end at (16, 22).
    /// </summary>
    private static PathGeometry CreateWingGeometry()
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(16, 22),
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new BezierSegment
        {
            Point1 = new Point(-4, 0),
            Point2 = new Point(-50, 12),
            Point3 = new Point(-74, 44),
        });
        figure.Segments.Add(new BezierSegment
        {
            Point1 = new Point(-40, 62),
            Point2 = new Point(2, 62),
            Point3 = new Point(16, 22),
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Reads the first six hex digits after any leading '#' as red, green and blue, and always
    /// returns an opaque colour; e.g. "#1A2B3C" gives 26, 43, 60. Fewer than six digits make
    /// Substring throw, and non-hex characters make Convert.ToByte throw.
    /// </summary>
    private static Color ParseHex(string hex)
    {
        string trimmed = hex.TrimStart('#');
        byte r = Convert.ToByte(trimmed.Substring(0, 2), 16);
        byte g = Convert.ToByte(trimmed.Substring(2, 2), 16);
        byte b = Convert.ToByte(trimmed.Substring(4, 2), 16);
        return Color.FromArgb(255, r, g, b);
    }
}
