/*
 * Draws a circular usage gauge in OnRender. It draws a 270-degree track, then a progress arc on
 * top of it whose length is proportional to UsedPercent clamped to 0–100 and whose color steps at
 * 75 and 85 percent, and then the formatted percentage and a sub label in the middle. Both arcs go
 * through DrawArc, which turns a start angle and a sweep into a single StreamGeometry arc.
 * Changing either dependency property triggers a redraw, and the shared pens and brushes are built
 * once and frozen.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MemClean.Core;

namespace MemClean.App.Controls;

public sealed class UsageGaugeControl : FrameworkElement
{
    public static readonly DependencyProperty UsedPercentProperty =
        DependencyProperty.Register(nameof(UsedPercent), typeof(double), typeof(UsageGaugeControl),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SubLabelProperty =
        DependencyProperty.Register(nameof(SubLabel), typeof(string), typeof(UsageGaugeControl),
            new FrameworkPropertyMetadata(UiText.GaugeSubLabel, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Pen TrackPen;
    private static readonly Brush PrimaryTextBrush;
    private static readonly Brush SubTextBrush;
    private static readonly Typeface BoldTypeface = new(new FontFamily("Malgun Gothic"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface NormalTypeface = new(new FontFamily("Malgun Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    static UsageGaugeControl()
    {
        var trackBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0));
        trackBrush.Freeze();
        TrackPen = new Pen(trackBrush, 14) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        TrackPen.Freeze();

        var primaryBrush = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
        primaryBrush.Freeze();
        PrimaryTextBrush = primaryBrush;

        var subBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        subBrush.Freeze();
        SubTextBrush = subBrush;
    }

    public double UsedPercent
    {
        get => (double)GetValue(UsedPercentProperty);
        set => SetValue(UsedPercentProperty, value);
    }

    public string SubLabel
    {
        get => (string)GetValue(SubLabelProperty);
        set => SetValue(SubLabelProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 20 || height <= 20)
        {
            return;
        }

        // The radius is inset by 12 so the 14-wide pen (7 on each side of the path) stays inside
        // the control; a 200 x 160 control gives a radius of 68, and a radius of 8 or less draws
        // nothing.
        double radius = (Math.Min(width, height) / 2) - 12;
        if (radius <= 8)
        {
            return;
        }

        var center = new Point(width / 2, height / 2);
        // Angles are in degrees with WPF's y axis pointing down, so 0 points right and growing
        // angles turn clockwise on screen. 135 is lower left, and a 270-degree sweep ends at 405
        // (lower right), leaving the gap at the bottom.
        double startAngle = 135;
        double sweepAngle = 270;

        // 배경 트랙 회색 원호
        DrawArc(dc, center, radius, startAngle, sweepAngle, TrackPen);

        // 진행 상태 원호 (색상: 0~75 민트, 75~85 앰버, 85+ 레드)
        double clamped = Math.Clamp(UsedPercent, 0, 100);
        // At 0.2 percent or less only the track is drawn; otherwise the round caps would show a
        // dot even for a near-zero sweep.
        if (clamped > 0.2)
        {
            // The color thresholds (85 and 75) are fixed here and do not depend on the chart
            // control's ThresholdPercent; a new frozen brush and pen are created on each render.
            var progressBrush = new SolidColorBrush(
                clamped >= 85 ? Color.FromRgb(0xDC, 0x26, 0x26) :
                clamped >= 75 ? Color.FromRgb(0xD9, 0x77, 0x06) :
                                Color.FromRgb(0x0D, 0x94, 0x88));
            progressBrush.Freeze();

            var progressPen = new Pen(progressBrush, 14) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            progressPen.Freeze();

            // The sweep scales with the clamped value: 50 percent gives 135 degrees, and 100
            // percent gives the full 270.
            double targetSweep = 270.0 * (clamped / 100.0);
            DrawArc(dc, center, radius, startAngle, targetSweep, progressPen);
        }

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // 중앙 큰 퍼센트 수치표
        string mainText = CapacityFormatter.FormatUsagePercent(clamped);
        // The text is formatted from the clamped value, not from UsedPercent itself.
        var mainLabel = new FormattedText(
            mainText,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            BoldTypeface,
            27.5,
            PrimaryTextBrush,
            pixelsPerDip);

        // 중앙 하단 라벨
        var subLabel = new FormattedText(
            SubLabel ?? string.Empty,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            NormalTypeface,
            12.5,
            SubTextBrush,
            pixelsPerDip);

        // The percentage is raised 8 DIPs above the center, and the sub label starts 14 DIPs below
        // it; both are centered horizontally.
        dc.DrawText(mainLabel, new Point(center.X - mainLabel.Width / 2, center.Y - mainLabel.Height / 2 - 8));
        dc.DrawText(subLabel, new Point(center.X - subLabel.Width / 2, center.Y + 14));
    }

    private static void DrawArc(DrawingContext dc, Point center, double radius, double startAngleDeg, double sweepAngleDeg, Pen pen)
    {
        // The sweep stays below 360 because a full circle would put the end point on the start
        // point, and ArcTo between identical points draws nothing; negative sweeps become 0.
        double sweep = Math.Clamp(sweepAngleDeg, 0.0, 359.9);

        double startAngleRad = startAngleDeg * Math.PI / 180.0;
        double endAngleRad = (startAngleDeg + sweep) * Math.PI / 180.0;

        Point startPt = new(
            center.X + radius * Math.Cos(startAngleRad),
            center.Y + radius * Math.Sin(startAngleRad));

        Point endPt = new(
            center.X + radius * Math.Cos(endAngleRad),
            center.Y + radius * Math.Sin(endAngleRad));

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(startPt, isFilled: false, isClosed: false);
            // Two arcs of this radius join the points. isLargeArc picks the longer one once the
            // sweep exceeds 180 degrees, as the 270-degree track does, and Clockwise matches
            // increasing angles in y-down coordinates.
            ctx.ArcTo(endPt, new Size(radius, radius), 0.0, isLargeArc: sweep > 180, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();

        dc.DrawGeometry(null, pen, geometry);
    }
}
