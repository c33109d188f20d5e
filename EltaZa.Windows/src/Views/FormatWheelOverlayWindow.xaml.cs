/*
 * Shows a ring of eight format slices centred on the cursor and reports which slice the cursor
 * points into. ShowCenteredAtCursor clears the selection, shows the window and places its centre
 * on the cursor, storing that centre in DIPs. Each later call to UpdateSelectionFromCursor
 * measures the cursor's distance and angle from that stored centre, picks a slice or none, and
 * repaints only when the choice changes. OnPaintWheel draws the slices in the same angular layout,
 * highlights the selected one and writes the choice in the core. ShowCenteredAtCursor must run
 * first, since it sets the centre used by the hit test.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using EltaZa.Windows.Services;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace EltaZa.Windows.Views;

/// <summary>
/// Ext is what SelectedExt reports; Label is the text drawn on the slice.
/// </summary>
public sealed record FormatWheelOption(string Ext, string Label);

public partial class FormatWheelOverlayWindow : Window
{
    /// <summary>
    /// List order fixes the layout: slice 0 is centred directly right of the centre, and each
    /// following slice is 45 degrees further clockwise on screen.
    /// </summary>
    private static readonly IReadOnlyList<FormatWheelOption> DefaultImageOptions = new[]
    {
        new FormatWheelOption("png", "PNG"),
        new FormatWheelOption("jpg", "JPG"),
        new FormatWheelOption("webp", "WEBP"),
        new FormatWheelOption("bmp", "BMP"),
        new FormatWheelOption("tiff", "TIFF"),
        new FormatWheelOption("pdf", "PDF"),
        new FormatWheelOption("ico", "ICO"),
        new FormatWheelOption("copy", "CLIP")
    };

    /// <summary>
    /// Wheel centre in DIPs, set by ShowCenteredAtCursor and used by every hit test.
    /// </summary>
    private Point _centerScreen;
    public string? SelectedExt { get; private set; }

    public FormatWheelOverlayWindow()
    {
        InitializeComponent();

        SourceInitialized += (_, _) =>
        {
            Win32Interop.MakeClickThroughOverlay(this);
        };
    }

    public void ShowCenteredAtCursor()
    {
        Win32Interop.GetCursorPos(out var mouse);
        SelectedExt = null;

        // Calling this while the wheel is already visible just moves it and clears the selection.
        if (!IsVisible)
        {
            Show();
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        var dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        var dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;

        var cursorWpfX = mouse.X / dpiX;
        var cursorWpfY = mouse.Y / dpiY;

        // Position overlay window so mouse pointer is at its geometric center
        _centerScreen = new Point(cursorWpfX, cursorWpfY);
        // With the cursor at (800, 500) DIPs and a Width of 300, Left becomes 650.
        Left = cursorWpfX - (Width / 2.0);
        Top = cursorWpfY - (Height / 2.0);

        WheelCanvas.InvalidateVisual();
    }

    public void UpdateSelectionFromCursor()
    {
        if (!IsVisible) return;

        Win32Interop.GetCursorPos(out var mouse);
        var dpi = VisualTreeHelper.GetDpi(this);
        var dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        var dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;

        var dx = (mouse.X / dpiX) - _centerScreen.X;
        var dy = (mouse.Y / dpiY) - _centerScreen.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);

        string? newSelected = null;

        // Ring outer radius is about 140px (280px diameter / 2).
        // Inner hole radius is 40px.
        // Selection is active only when cursor travels beyond internal hole threshold
        if (distance >= 38.0 && distance <= 140.0)
        {
            var angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            // Atan2 returns degrees in (-180, 180], normalized here to [0, 360); because y grows
            // downward, the angle increases clockwise on screen.
            if (angle < 0) angle += 360.0;

            var sliceCount = DefaultImageOptions.Count;
            var sliceSweep = 360.0 / sliceCount;
            // Adding half a slice makes slice i cover i × 45 ± 22.5: an angle of 350 gives (372.5
            // % 360) / 45 = 0.27, so PNG; an angle of 100 gives 122.5 / 45 = 2.72, so WEBP.
            var index = (int)Math.Floor(((angle + (sliceSweep / 2.0)) % 360.0) / sliceSweep);
            newSelected = DefaultImageOptions[Math.Clamp(index, 0, sliceCount - 1)].Ext;
        }

        // Repaints only when the selection actually changes, including changes to or from null.
        if (!string.Equals(SelectedExt, newSelected, StringComparison.Ordinal))
        {
            SelectedExt = newSelected;
            WheelCanvas.InvalidateVisual();
        }
    }

    private void OnPaintWheel(object sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        var dpi = VisualTreeHelper.GetDpi(this);
        var dpiX = dpi.DpiScaleX > 0 ? (float)dpi.DpiScaleX : 1f;
        var dpiY = dpi.DpiScaleY > 0 ? (float)dpi.DpiScaleY : 1f;

        canvas.Save();
        // Scaling by DPI lets everything below be drawn in DIPs, matching Width and Height.
        canvas.Scale(dpiX, dpiY);

        var cx = (float)(Width / 2.0);
        var cy = (float)(Height / 2.0);
        // The outer radius sits 10 DIPs inside the smaller half-extent of the window.
        var outerR = Math.Min(cx, cy) - 10f;
        var innerR = 44f;

        var sliceCount = DefaultImageOptions.Count;
        var sliceSweep = 360f / sliceCount;

        using var fillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var strokePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            Color = new SKColor(255, 255, 255, 50)
        };

        using var textPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
            TextSize = 13.5f,
            TextAlign = SKTextAlign.Center,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
        };

        for (var i = 0; i < sliceCount; i++)
        {
            var option = DefaultImageOptions[i];
            var isSelected = string.Equals(SelectedExt, option.Ext, StringComparison.OrdinalIgnoreCase);

            // Each slice is centred on i × sweep, the same layout the hit test assumes.
            var startAngle = (float)i * sliceSweep - sliceSweep / 2f;

            using var path = CreateAnnularSector(cx, cy, innerR, outerR, startAngle, sliceSweep);

            // Fill: light translucent pink/red if selected, simple graphite dark gray if not selected
            fillPaint.Color = isSelected
                ? new SKColor(250, 59, 112, 230)
                : new SKColor(20, 23, 33, 215);  // Clean dark graphite translucent

            canvas.DrawPath(path, fillPaint);
            canvas.DrawPath(path, strokePaint);

            // Text placement
            var angleMathDeg = startAngle + sliceSweep / 2f;
            var angleMathRad = angleMathDeg * Math.PI / 180.0;
            var textMidR = (innerR + outerR) / 2f;

            var textX = cx + (float)(Math.Cos(angleMathRad) * textMidR);
            // DrawText places the baseline at y, so the 5 DIP offset roughly centres the label
            // vertically.
            var textY = cy + (float)(Math.Sin(angleMathRad) * textMidR) + 5f;

            canvas.DrawText(option.Label, textX, textY, textPaint);
        }

        // Center core graphite circle with border stroke
        using var corePaint = new SKPaint { IsAntialias = true, Color = new SKColor(15, 17, 24, 230) };
        // The core radius is innerR - 4 = 40, which leaves a 4 DIP gap inside the ring.
        canvas.DrawCircle(cx, cy, innerR - 4f, corePaint);
        canvas.DrawCircle(cx, cy, innerR - 4f, strokePaint);

        // Shows the uppercased extension rather than the label, so the "copy" slice reads COPY in
        // the core.
        var infoText = SelectedExt?.ToUpperInvariant() ?? "FORMAT";
        textPaint.TextSize = 11f;
        canvas.DrawText(infoText, cx, cy + 4f, textPaint);

        canvas.Restore();
    }

    /// <summary>
    /// Traces the outer arc forward from a new contour, then the inner arc backward; the closing
    /// lines join the two arcs into one wedge. The caller disposes the path.
    /// </summary>
    private static SKPath CreateAnnularSector(float cx, float cy, float innerR, float outerR, float startDeg, float sweepDeg)
    {
        var path = new SKPath();
        var outerRect = new SKRect(cx - outerR, cy - outerR, cx + outerR, cy + outerR);
        var innerRect = new SKRect(cx - innerR, cy - innerR, cx + innerR, cy + innerR);

        path.ArcTo(outerRect, startDeg, sweepDeg, true);
        path.ArcTo(innerRect, startDeg + sweepDeg, -sweepDeg, false);
        path.Close();

        return path;
    }
}
