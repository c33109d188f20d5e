/*
 * Shows a dragged item as a cloth mesh pinned under the cursor, drawn with SkiaSharp into an
 * offscreen square bitmap whose pixels and screen position go to Win32Interop.PresentLayeredBitmap
 * on every frame. BeginDrag loads and shrinks the item's image, shows the window, resets the
 * physics at the cursor, renders one forced frame and starts a 16 ms dispatcher timer. Each tick
 * then steps the physics toward the current cursor and repaints, throttled by _lastRenderSec.
 * EndDrag stops the timer, hides the window and releases the texture, while the reusable surface
 * bitmap lives until the window closes. Nothing animates until BeginDrag has run, because only it
 * starts the timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using EltaZa.Core.Physics;
using EltaZa.Windows.Services;
using SkiaSharp;

namespace EltaZa.Windows.Views;

public partial class FloatingClothOverlayWindow : Window
{
    /// <summary>
    /// Edge length in DIPs of the square drawing surface, whose centre sits on the cursor; at 125%
    /// scaling this becomes 550 physical pixels.
    /// </summary>
    private const double OverlayDipSize = 440;
    private readonly DispatcherTimer _timer;
    private readonly FloatingDragClothPhysics _physics = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private SKBitmap? _bitmap;
    private SKBitmap? _surfaceBitmap;
    private IntPtr _hwnd;
    /// <summary>
    /// Number of stacked items, kept at 1 or more; any value above 1 adds offset ghost copies and a
    /// count badge to the drawing.
    /// </summary>
    private int _bundleCount = 1;
    /// <summary>
    /// Clock time of the last rendered frame, used to skip unforced frames that come within 11 ms;
    /// BeginDrag resets it to 0.
    /// </summary>
    private double _lastRenderSec;
    /// <summary>
    /// One triangle index list shared by all instances, indexing vertices in the row * Cols + col
    /// order used by DrawGarment.
    /// </summary>
    private static readonly ushort[] Indices = HangingClothController.BuildTriangleIndices();

    public FloatingClothOverlayWindow()
    {
        InitializeComponent();

        // The window handle only exists once the source is initialized, so it is captured here as
        // well as in BeginDrag.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            Win32Interop.MakeClickThroughOverlay(this);
        };

        // Send is the highest dispatcher priority, so ticks are not queued behind ordinary work;
        // 16 ms is roughly 60 frames per second.
        _timer = new DispatcherTimer(DispatcherPriority.Send)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += (_, _) => StepAndRepaint();
    }

    public void BeginDrag(string imagePath, int bundleCount)
    {
        // A zero or negative count is treated as a single item.
        _bundleCount = Math.Max(1, bundleCount);
        // The previous drag's texture is released first, so a missing or undecodable file leaves
        // it null and the flat-colour garment is drawn instead.
        _bitmap?.Dispose();
        _bitmap = null;

        if (File.Exists(imagePath))
        {
            try
            {
                using var stream = File.OpenRead(imagePath);
                using var decoded = SKBitmap.Decode(stream);
                if (decoded is not null && decoded.Width > 0 && decoded.Height > 0)
                {
                    // Images larger than 240 on either side shrink uniformly to fit 240 x 240: for
                    // 960 x 480 the scale is min(0.25, 0.5) = 0.25, giving 240 x 120. Max(1, …)
                    // stops a very thin image from truncating to zero: 2000 x 4 gives 240 x 0,
                    // kept at 1.
                    if (decoded.Width > 240 || decoded.Height > 240)
                    {
                        var scale = Math.Min(240f / decoded.Width, 240f / decoded.Height);
                        var resizedWidth = Math.Max(1, (int)(decoded.Width * scale));
                        var resizedHeight = Math.Max(1, (int)(decoded.Height * scale));
                        _bitmap = decoded.Resize(new SKImageInfo(resizedWidth, resizedHeight), SKFilterQuality.Low);
                    }
                    else
                    {
                        // A copy is taken because the decoded bitmap is disposed when the using
                        // block ends.
                        _bitmap = decoded.Copy();
                    }
                }
            }
            catch
            {
                // Ignore decode failures; fallback to plain garment
            }
        }

        // The handle is read after Show because a window that has never been shown has no HWND
        // yet.
        Show();
        _hwnd = new WindowInteropHelper(this).Handle;
        Win32Interop.MakeClickThroughOverlay(this);
        var cursorMetrics = GetCursorMetrics();
        var cursorDip = cursorMetrics.DipPosition;
        var now = _clock.Elapsed.TotalSeconds;
        _lastRenderSec = 0;
        // Without a texture the physics is sized for a 120 x 160 garment.
        _physics.Reset(cursorDip, _bitmap?.Width ?? 120, _bitmap?.Height ?? 160, now);
        // Forcing bypasses the 11 ms throttle so the garment appears at once instead of waiting
        // for the first tick.
        RenderFrameImmediate(forced: true);
        _timer.Start();
    }

    public void StepAndRepaint()
    {
        // Ticks still queued after EndDrag has hidden the window do nothing.
        if (!IsVisible) return;
        RenderFrameImmediate();
    }

    public void EndDrag()
    {
        // Only the texture is released here; the surface bitmap is kept for the next drag and
        // disposed in OnClosed.
        _timer.Stop();
        Hide();
        _bitmap?.Dispose();
        _bitmap = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        _bitmap?.Dispose();
        _surfaceBitmap?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// GetCursorPos yields physical pixels, and dividing by the DPI scale gives DIPs: (1500, 900)
    /// at scale 1.5 becomes (1000, 600). The horizontal scale is used for both axes, and a
    /// non-positive scale counts as 1.
    /// </summary>
    private (Vector2 DipPosition, int PhysicalX, int PhysicalY, double DpiScale) GetCursorMetrics()
    {
        Win32Interop.GetCursorPos(out var point);

        var dpi = VisualTreeHelper.GetDpi(this);
        var dpiScale = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
        var dipX = (float)(point.X / dpiScale);
        var dipY = (float)(point.Y / dpiScale);
        return (new Vector2(dipX, dipY), point.X, point.Y, dpiScale);
    }

    private void RenderFrameImmediate(bool forced = false)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // Unforced calls within 0.011 s of the last rendered frame return without stepping the
        // physics, so the physics advances only on frames that are drawn.
        if (!forced && now - _lastRenderSec < 0.011)
            return;
        _lastRenderSec = now;

        var metrics = GetCursorMetrics();
        var cursorDip = metrics.DipPosition;
        var physicalX = metrics.PhysicalX;
        var physicalY = metrics.PhysicalY;
        var dpiScale = metrics.DpiScale;

        _physics.Step(cursorDip, now);

        // Physical surface size, at least 100 pixels: 440 × 1.25 = 550.
        var physSize = Math.Max(100, (int)Math.Round(OverlayDipSize * dpiScale));
        // The surface is reallocated only when its size changes, for example after a DPI change;
        // otherwise it is reused and cleared each frame.
        if (_surfaceBitmap == null || _surfaceBitmap.Width != physSize || _surfaceBitmap.Height != physSize)
        {
            _surfaceBitmap?.Dispose();
            _surfaceBitmap = new SKBitmap(new SKImageInfo(physSize, physSize, SKColorType.Bgra8888, SKAlphaType.Premul));
        }

        using (var canvas = new SKCanvas(_surfaceBitmap))
        {
            canvas.Clear(SKColors.Transparent);
            DrawGarment(canvas, (float)dpiScale);
        }

        // Offsets that centre the surface on the cursor: with the cursor at x = 1000 and a size of
        // 550, the left edge is 725.
        var posX = physicalX - physSize / 2;
        var posY = physicalY - physSize / 2;
        // The canvas has already been disposed, so the pixels passed here hold the finished frame.
        Win32Interop.PresentLayeredBitmap(_hwnd, _surfaceBitmap.GetPixels(), physSize, physSize, posX, posY);
    }

    private void DrawGarment(SKCanvas canvas, float dpiScale)
    {
        var localPoints = _physics.LocalPoints;
        // Until the physics holds a full grid, the frame stays transparent.
        if (localPoints.Count != ClothGrid.VertexCount) return;

        // Centres the physics window inside the overlay: a WindowSizeDip of 360 gives an offset of
        // 40.
        var halfOffset = (float)((OverlayDipSize - _physics.WindowSizeDip) / 2.0);

        canvas.Save();
        // From here on, coordinates are in DIPs and the scale converts them to physical pixels.
        canvas.Scale(dpiScale, dpiScale);

        // Map local physics coordinates to DIP space.
        var pts = new SKPoint[localPoints.Count];
        for (var index = 0; index < localPoints.Count; index++)
            pts[index] = new SKPoint(localPoints[index].X + halfOffset, localPoints[index].Y + halfOffset);

        // Bundle shadow layers (max 2 offset copies)
        if (_bundleCount > 1)
        {
            using var outlinePath = BuildOutlinePath(pts);
            using var bundleFill = new SKPaint
            {
                Color = new SKColor(0xFF, 0xFF, 0xFF, 52),
                IsAntialias = true
            };
            using var bundleStroke = new SKPaint
            {
                Color = new SKColor(0xFF, 0xFF, 0xFF, 110),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f
            };

            // At most two ghost copies are drawn, the farthest first, at (14, 8) and then at (7,
            // 4), so the nearer copy overlaps it.
            for (var offsetIndex = Math.Min(2, _bundleCount - 1); offsetIndex >= 1; offsetIndex--)
            {
                canvas.Save();
                canvas.Translate(offsetIndex * 7f, offsetIndex * 4f);
                canvas.DrawPath(outlinePath, bundleFill);
                canvas.DrawPath(outlinePath, bundleStroke);
                canvas.Restore();
            }
        }

        // Drop shadow under garment
        using (var outlinePath = BuildOutlinePath(pts))
        using (var shadowPaint = new SKPaint { Color = new SKColor(0, 0, 0, 82), IsAntialias = true })
        {
            canvas.Save();
            // The shadow is the outline shifted 6 DIPs down and drawn before the garment, so the
            // garment covers all but its lower edge.
            canvas.Translate(0, 6f);
            canvas.DrawPath(outlinePath, shadowPaint);
            canvas.Restore();
        }

        // Draw main garment with textured mesh or flat-colour fall-back
        if (_bitmap != null)
        {
            // Draw cloth using textured vertices
            var uvs = new SKPoint[localPoints.Count];
            var bitmapWidth = (float)_bitmap.Width;
            var bitmapHeight = (float)_bitmap.Height;

            // Grid vertices get texture coordinates in proportion to their row and column, so the
            // top-left vertex maps to (0, 0) and the bottom-right one to (width, height).
            for (int row = 0; row < ClothGrid.Rows; row++)
            {
                var v = (float)row / (ClothGrid.Rows - 1) * bitmapHeight;
                for (int col = 0; col < ClothGrid.Cols; col++)
                {
                    var u = (float)col / (ClothGrid.Cols - 1) * bitmapWidth;
                    uvs[row * ClothGrid.Cols + col] = new SKPoint(u, v);
                }
            }

            using var shader = SKShader.CreateBitmap(_bitmap, SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
            using var bitmapPaint = new SKPaint { Shader = shader, IsAntialias = true, FilterQuality = SKFilterQuality.Low };
            // No per-vertex colours are passed, so the colour comes from the bitmap shader alone.
            canvas.DrawVertices(SKVertexMode.Triangles, pts, uvs, null, Indices, bitmapPaint);
        }
        else
        {
            using var outlinePath = BuildOutlinePath(pts);
            using var gradPaint = new SKPaint { Color = new SKColor(0x28, 0x30, 0x42, 230), IsAntialias = true };
            canvas.DrawPath(outlinePath, gradPaint);
        }

        // Draw rope hook strap over the shoulders with camera-hook style opening.
        const float overlayCentre = (float)(OverlayDipSize / 2);
        // The overlay centre is the cursor position, because the surface is centred on the cursor.
        var hookCenter = new SKPoint(overlayCentre, overlayCentre);
        // The first and last vertices of the top row serve as the shoulders.
        var leftShoulder = pts[0];
        var rightShoulder = pts[ClothGrid.Cols - 1];
        var shoulderMid = new SKPoint((leftShoulder.X + rightShoulder.X) / 2f, (leftShoulder.Y + rightShoulder.Y) / 2f);
        // The rope bends at the point halfway between the shoulder midpoint and the hook.
        var bend = new SKPoint((shoulderMid.X + hookCenter.X) / 2f, (shoulderMid.Y + hookCenter.Y) / 2f);

        using (var hookStroke = new SKPaint
        {
            Color = new SKColor(0x66, 0x6C, 0x7C),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 5f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        })
        {
            // Strap body
            canvas.DrawLine(leftShoulder, rightShoulder, hookStroke);
            // The same paint is reused with a thinner stroke for the rope.
            hookStroke.StrokeWidth = 3f;
            using (var ropePath = new SKPath())
            {
                ropePath.MoveTo(leftShoulder);
                ropePath.LineTo(bend);
                ropePath.LineTo(rightShoulder);
                canvas.DrawPath(ropePath, hookStroke);
            }

            // Camera hook stem
            using var zigPaint = new SKPaint
            {
                Color = new SKColor(0xFF, 0xFF, 0xFF, 230),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2f,
                StrokeCap = SKStrokeCap.Round
            };
            canvas.DrawLine(bend, hookCenter, zigPaint);

            // Opening arc (camera clip mouth)
            var arcRect = new SKRect(hookCenter.X - 8f, hookCenter.Y - 4f, hookCenter.X, hookCenter.Y + 4f);
            canvas.DrawArc(arcRect, 0f, -220f, false, zigPaint);

            // Top-right colored stack badge like a camera hook stack count.
            if (_bundleCount > 1)
            {
                // A 30 x 18 DIP badge to the right of the hook; the text x of hookCenter.X + 27 is
                // its horizontal centre.
                var badgeRect = new SKRoundRect(new SKRect(hookCenter.X + 12f, hookCenter.Y - 11f, hookCenter.X + 42f, hookCenter.Y + 7f), 9f, 9f);
                using var badgeFill = new SKPaint { Color = new SKColor(0xC7, 0x33, 0xF2), IsAntialias = true };
                using var badgeStroke = new SKPaint
                {
                    Color = new SKColor(0xFF, 0xFF, 0xFF, 210),
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1f
                };
                using var badgeText = new SKPaint
                {
                    Color = SKColors.White,
                    IsAntialias = true,
                    TextSize = 10f,
                    TextAlign = SKTextAlign.Center,
                    Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
                };

                canvas.DrawRoundRect(badgeRect, badgeFill);
                canvas.DrawRoundRect(badgeRect, badgeStroke);
                canvas.DrawText($"×{_bundleCount}", hookCenter.X + 27f, hookCenter.Y + 2f, badgeText);
            }
        }

        canvas.Restore();
    }

    /// <summary>
    /// Traces the grid's border as one closed polygon: the top row left to right, the right column
    /// down, the bottom row right to left, then the left column up, skipping corners already
    /// visited. The caller disposes the returned path.
    /// </summary>
    private static SKPath BuildOutlinePath(SKPoint[] pts)
    {
        var path = new SKPath();
        path.MoveTo(pts[0]);
        for (int col = 1; col < ClothGrid.Cols; col++)
            path.LineTo(pts[col]);
        for (int row = 1; row < ClothGrid.Rows; row++)
            path.LineTo(pts[row * ClothGrid.Cols + ClothGrid.Cols - 1]);
        for (int col = ClothGrid.Cols - 2; col >= 0; col--)
            path.LineTo(pts[(ClothGrid.Rows - 1) * ClothGrid.Cols + col]);
        for (int row = ClothGrid.Rows - 2; row >= 1; row--)
            path.LineTo(pts[row * ClothGrid.Cols]);
        path.Close();
        return path;
    }
}
