/*
 * Draws a memory-usage line chart directly in OnRender. It draws a bordered plot area with
 * percentage gridlines and labels, an optional dashed threshold line, time labels along the
 * bottom, and the samples' UsedPercent values as a filled and stroked polyline. A change to any of
 * the five dependency properties triggers a full redraw, and the time window is recomputed on
 * every render, either from the custom start and end times or from WindowDuration ending at the
 * last sample. Samples are thinned by a stride of Count/500, samples before the window start are
 * dropped, and the last sample is appended separately, so the polyline stays at about a thousand
 * points or fewer.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MemClean.Core;

namespace MemClean.App.Controls;

public sealed class MemoryLineChartControl : FrameworkElement
{
    /// <summary>
    /// Registered with AffectsRender, like the other four properties below, so setting any of them
    /// reruns OnRender.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(
            nameof(Samples),
            typeof(IReadOnlyList<MemorySamplePoint>),
            typeof(MemoryLineChartControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to one hour; OnRender replaces values of 10 seconds or less with one hour.
    /// </summary>
    public static readonly DependencyProperty WindowDurationProperty =
        DependencyProperty.Register(
            nameof(WindowDuration),
            typeof(TimeSpan),
            typeof(MemoryLineChartControl),
            new FrameworkPropertyMetadata(TimeSpan.FromHours(1), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to 85; the dashed line is drawn only for values strictly between 0 and 100.
    /// </summary>
    public static readonly DependencyProperty ThresholdPercentProperty =
        DependencyProperty.Register(
            nameof(ThresholdPercent),
            typeof(double),
            typeof(MemoryLineChartControl),
            new FrameworkPropertyMetadata(85.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The custom start and end times only take effect when both are set; with just one set, the
    /// chart falls back to WindowDuration.
    /// </summary>
    public static readonly DependencyProperty CustomStartTimeProperty =
        DependencyProperty.Register(
            nameof(CustomStartTime),
            typeof(DateTimeOffset?),
            typeof(MemoryLineChartControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CustomEndTimeProperty =
        DependencyProperty.Register(
            nameof(CustomEndTime),
            typeof(DateTimeOffset?),
            typeof(MemoryLineChartControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Built once in the static constructor and frozen, so every instance shares them without
    /// change tracking.
    /// </summary>
    private static readonly Pen GridPen;
    private static readonly Pen BorderPen;
    private static readonly Pen ThresholdPen;
    private static readonly Pen LinePen;
    private static readonly Pen DotStrokePen;
    private static readonly Brush FillBrush;
    private static readonly Brush LabelBrush;
    private static readonly Brush ThresholdTextBrush;
    private static readonly Typeface LabelTypeface = new(
        new FontFamily("Malgun Gothic"),
        FontStyles.Normal,
        FontWeights.Normal,
        FontStretches.Normal);

    static MemoryLineChartControl()
    {
        var gridBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0));
        gridBrush.Freeze();
        GridPen = new Pen(gridBrush, 1);
        GridPen.Freeze();

        var borderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        borderBrush.Freeze();
        BorderPen = new Pen(borderBrush, 1);
        BorderPen.Freeze();

        var thresholdBrush = new SolidColorBrush(Color.FromArgb(190, 0xDC, 0x26, 0x26));
        thresholdBrush.Freeze();
        ThresholdPen = new Pen(thresholdBrush, 1.2) { DashStyle = new DashStyle([4, 4], 0) };
        ThresholdPen.Freeze();
        // The threshold label reuses the same frozen brush as the dashed line.
        ThresholdTextBrush = thresholdBrush;

        var primaryBrush = new SolidColorBrush(Color.FromRgb(0x0D, 0x94, 0x88));
        primaryBrush.Freeze();
        LinePen = new Pen(primaryBrush, 2) { LineJoin = PenLineJoin.Round };
        LinePen.Freeze();
        DotStrokePen = new Pen(Brushes.White, 1.5);
        DotStrokePen.Freeze();

        var fillPrimaryBrush = new LinearGradientBrush(
            Color.FromArgb(75, 0x0D, 0x94, 0x88),
            Color.FromArgb(6, 0x0D, 0x94, 0x88),
            new Point(0, 0),
            new Point(0, 1));
        fillPrimaryBrush.Freeze();
        FillBrush = fillPrimaryBrush;

        var labelBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        labelBrush.Freeze();
        LabelBrush = labelBrush;
    }

    /// <summary>
    /// Assigning a new list redraws the chart, but assigning the same instance again is not a
    /// property change, so adding items to the current list does not by itself trigger a redraw.
    /// </summary>
    public IReadOnlyList<MemorySamplePoint>? Samples
    {
        get => (IReadOnlyList<MemorySamplePoint>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public TimeSpan WindowDuration
    {
        get => (TimeSpan)GetValue(WindowDurationProperty);
        set => SetValue(WindowDurationProperty, value);
    }

    public double ThresholdPercent
    {
        get => (double)GetValue(ThresholdPercentProperty);
        set => SetValue(ThresholdPercentProperty, value);
    }

    public DateTimeOffset? CustomStartTime
    {
        get => (DateTimeOffset?)GetValue(CustomStartTimeProperty);
        set => SetValue(CustomStartTimeProperty, value);
    }

    public DateTimeOffset? CustomEndTime
    {
        get => (DateTimeOffset?)GetValue(CustomEndTimeProperty);
        set => SetValue(CustomEndTimeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double width = ActualWidth;
        double height = ActualHeight;
        // Below these sizes nothing is drawn at all, not even the border.
        if (width <= 80 || height <= 60)
        {
            return;
        }

        // Leaves 42 DIPs on the left for the percent labels, 12 on top, 14 on the right and 24
        // below for the time labels; a 400 x 200 control gets a plot rect at (42, 12) sized 344 x
        // 164.
        var plotRect = new Rect(42, 12, width - 42 - 14, height - 12 - 24);

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        dc.DrawRectangle(Brushes.White, BorderPen, plotRect);

        // Levels map linearly up from the plot bottom: with a 164-high plot, 25% sits 41 above
        // Bottom. The 0% and 100% lines coincide with the border, so only the three interior
        // gridlines are drawn, but all five get labels, right-aligned 6 DIPs left of the plot and
        // centered on their line.
        foreach (var level in new[] { 0, 25, 50, 75, 100 })
        {
            double y = plotRect.Bottom - (level / 100.0) * plotRect.Height;
            if (level > 0 && level < 100)
            {
                dc.DrawLine(GridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
            }

            var label = new FormattedText(
                $"{level}%",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                11,
                LabelBrush,
                pixelsPerDip);
            dc.DrawText(label, new Point(plotRect.Left - label.Width - 6, y - label.Height / 2));
        }

        double thresholdPercent = ThresholdPercent;
        if (thresholdPercent is > 0 and < 100)
        {
            double yThreshold = plotRect.Bottom - (ThresholdPercent / 100.0) * plotRect.Height;
            dc.DrawLine(ThresholdPen, new Point(plotRect.Left, yThreshold), new Point(plotRect.Right, yThreshold));

            // The label shows the threshold rounded to a whole percent (85.6 reads as 86) and uses
            // the UI culture, unlike the invariant axis labels.
            var thresholdLabel = new FormattedText(
                UiText.FormatChartThreshold((int)Math.Round(ThresholdPercent)),
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10.5,
                ThresholdTextBrush,
                pixelsPerDip);
            // Math.Max keeps the label at least 2 DIPs below the plot top when the threshold is
            // close to 100.
            dc.DrawText(thresholdLabel, new Point(plotRect.Right - thresholdLabel.Width - 6, Math.Max(plotRect.Top + 2, yThreshold - thresholdLabel.Height - 2)));
        }

        TimeSpan duration;
        DateTimeOffset windowStart;

        // A custom range is used as is when its end is after its start. If both custom times are
        // set but the end is not after the start, a one-minute window centered on the start is
        // shown. Otherwise the window ends at the last sample's timestamp, treating the last
        // element as the newest, or at the current time when there are no samples.
        if (CustomStartTime.HasValue && CustomEndTime.HasValue && CustomEndTime.Value > CustomStartTime.Value)
        {
            windowStart = CustomStartTime.Value;
            duration = CustomEndTime.Value - windowStart;
        }
        else if (CustomStartTime.HasValue && CustomEndTime.HasValue)
        {
            windowStart = CustomStartTime.Value.AddSeconds(-30);
            duration = TimeSpan.FromMinutes(1);
        }
        else
        {
            var nowSample = Samples is { Count: > 0 } ? Samples[^1].Timestamp : DateTimeOffset.Now;
            duration = WindowDuration.TotalSeconds > 10 ? WindowDuration : TimeSpan.FromHours(1);
            windowStart = nowSample - duration;
        }

        // Windows under 10 minutes show seconds, windows up to 24.5 hours show hours and minutes,
        // and longer windows add month and day; the default one-hour window uses HH:mm.
        string format = duration.TotalMinutes < 10 ? "HH:mm:ss" : duration.TotalHours <= 24.5 ? "HH:mm" : "MM/dd HH:mm";
        int xSteps = 4;
        for (int i = 0; i <= xSteps; i++)
        {
            double ratio = (double)i / xSteps;
            double x = plotRect.Left + ratio * plotRect.Width;

            if (i > 0 && i < xSteps)
            {
                dc.DrawLine(GridPen, new Point(x, plotRect.Top), new Point(x, plotRect.Bottom));
            }

            // Five labels sit at ratios 0, 0.25, 0.5, 0.75 and 1, so a one-hour window is labelled
            // in 15-minute steps from windowStart.
            var timeAtX = windowStart + TimeSpan.FromTicks((long)(duration.Ticks * ratio));
            var label = new FormattedText(
                timeAtX.ToString(format, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10.5,
                LabelBrush,
                pixelsPerDip);

            // Clamps so the first and last time labels do not overhang the plot edges; a plot
            // narrower than the label keeps it at the left edge.
            double horizontalOffset = Math.Max(plotRect.Left, Math.Min(x - label.Width / 2, plotRect.Right - label.Width));
            dc.DrawText(label, new Point(horizontalOffset, plotRect.Bottom + 5));
        }

        // Axes, gridlines and time labels are already drawn, so a null or empty list still shows
        // the framed chart with a centered message.
        if (Samples is null || Samples.Count == 0)
        {
            var noDataLabel = new FormattedText(
                UiText.ChartEmptyMessage,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                12,
                LabelBrush,
                pixelsPerDip);
            dc.DrawText(
                noDataLabel,
                new Point(
                    plotRect.Left + (plotRect.Width - noDataLabel.Width) / 2,
                    plotRect.Top + (plotRect.Height - noDataLabel.Height) / 2));
            return;
        }

        var points = new List<Point>(Math.Min(Samples.Count, 512));
        // The 1 ms floor keeps the ratio division finite even for a custom range shorter than a
        // millisecond.
        double durationMs = Math.Max(1.0, duration.TotalMilliseconds);

        // 1,200 samples give a stride of 2 and plot indices 0, 2, …, 1198, while fewer than 1,000
        // samples are all used. The 512 capacity is only an initial size.
        int stride = Math.Max(1, Samples.Count / 500);

        for (int idx = 0; idx < Samples.Count; idx += stride)
        {
            var sample = Samples[idx];
            // Samples older than the window are dropped, but later ones are kept. Clamping pins
            // them to the right edge, just as y values outside 0–100 are pinned to the bottom or
            // top.
            if (sample.Timestamp < windowStart)
            {
                continue;
            }

            double ratio = (sample.Timestamp - windowStart).TotalMilliseconds / durationMs;
            double xRatio = Math.Clamp(ratio, 0, 1);
            double yRatio = Math.Clamp(sample.UsedPercent / 100, 0, 1);
            points.Add(new Point(
                plotRect.Left + xRatio * plotRect.Width,
                plotRect.Bottom - yRatio * plotRect.Height));
        }

        // The stride can skip the final sample (index 1199 in the example above), so it is added
        // here so the line reaches the newest value. The check below skips it when the last
        // plotted point already has the same position.
        var lastSample = Samples[^1];
        if (lastSample.Timestamp >= windowStart)
        {
            double ratio = (lastSample.Timestamp - windowStart).TotalMilliseconds / durationMs;
            double xRatio = Math.Clamp(ratio, 0, 1);
            double yRatio = Math.Clamp(lastSample.UsedPercent / 100, 0, 1);
            var lastPt = new Point(
                plotRect.Left + xRatio * plotRect.Width,
                plotRect.Bottom - yRatio * plotRect.Height);

            if (points.Count == 0 || points[^1] != lastPt)
            {
                points.Add(lastPt);
            }
        }

        // A single point cannot form a line or an area, so it is shown as a slightly larger dot
        // with a white outline.
        if (points.Count == 1)
        {
            dc.DrawEllipse(LinePen.Brush, DotStrokePen, points[0], 4, 4);
            return;
        }

        if (points.Count >= 2)
        {
            var fillGeometry = new StreamGeometry();
            using (var fillCtx = fillGeometry.Open())
            {
                // The fill outline starts on the plot bottom under the first point, rises to it,
                // follows the data, and drops to the bottom under the last point; isClosed then
                // closes it along the bottom. None of these segments is stroked, so only the
                // separate line geometry below draws the visible curve.
                fillCtx.BeginFigure(new Point(points[0].X, plotRect.Bottom), isFilled: true, isClosed: true);
                fillCtx.LineTo(points[0], isStroked: false, isSmoothJoin: false);
                fillCtx.PolyLineTo(points.Skip(1).ToList(), isStroked: false, isSmoothJoin: true);
                fillCtx.LineTo(new Point(points[^1].X, plotRect.Bottom), isStroked: false, isSmoothJoin: false);
            }
            fillGeometry.Freeze();
            dc.DrawGeometry(FillBrush, null, fillGeometry);

            var lineGeometry = new StreamGeometry();
            using (var lineCtx = lineGeometry.Open())
            {
                lineCtx.BeginFigure(points[0], isFilled: false, isClosed: false);
                lineCtx.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
            }
            lineGeometry.Freeze();
            dc.DrawGeometry(null, LinePen, lineGeometry);

            // Marker dots are drawn only when there are 30 points or fewer.
            if (points.Count <= 30)
            {
                foreach (var pt in points)
                {
                    dc.DrawEllipse(LinePen.Brush, DotStrokePen, pt, 3.8, 3.8);
                }
            }
        }
    }
}
