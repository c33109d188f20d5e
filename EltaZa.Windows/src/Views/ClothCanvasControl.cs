using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using EltaZa.Core.Physics;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace EltaZa.Windows.Views;

/// <summary>
/// Hanging cloth renderer: the image is mapped onto a 77-node mass-spring mesh (7 wide x 11 tall)
/// driven by <see cref="HangingClothController"/> and drawn with SkiaSharp's DrawVertices, with a
/// drop shadow under the mesh outline and a flat dark fill while no image is loaded. Hovering toggles
/// the cloth's active state.
/// </summary>
public sealed class ClothCanvasControl : SKElement
{
    // A 14 px side inset on each side and a 14 px height inset, clamped so the cloth is at least 20x20.
    private const double SideInset = 14;
    /// <summary>
    /// The height inset applies once in total, not on each side, unlike SideInset, which is
    /// doubled.
    /// </summary>
    private const double TopBottomInset = 14;
    private const double MinimumWidth = 20;
    private const double MinimumHeight = 20;

    private const int GridW = ClothGrid.Cols;
    private const int GridH = ClothGrid.Rows;
    private const int TotalGridNodes = ClothGrid.VertexCount;

    /// <summary>
    /// Shared by all instances; the triangle indices depend only on the fixed grid size.
    /// </summary>
    private static readonly ushort[] Indices = HangingClothController.BuildTriangleIndices();

    private readonly HangingClothController _cloth = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private SKBitmap? _bitmap;
    private string? _loadedPath;
    private bool _renderingHooked;

    // -------------------------------------------------------------------
    // Dependency properties
    // -------------------------------------------------------------------

    public static readonly DependencyProperty ImagePathProperty =
        DependencyProperty.Register(nameof(ImagePath), typeof(string), typeof(ClothCanvasControl),
            new PropertyMetadata(null, OnImagePathChanged));

    public string? ImagePath
    {
        get => (string?)GetValue(ImagePathProperty);
        set => SetValue(ImagePathProperty, value);
    }

    // -------------------------------------------------------------------
    // Construction and lifecycle
    // -------------------------------------------------------------------

    public ClothCanvasControl()
    {
        // Hover toggles the cloth's active state.
        MouseEnter += (_, _) => SetClothHover(true);
        MouseLeave += (_, _) => SetClothHover(false);

        // Loaded can fire again after Unloaded, for example when the flyout is hidden and shown
        // again.
        Loaded += (_, _) =>
        {
            // Re-attached after an unload: the bitmap was released, so load it again.
            if (_bitmap == null)
            {
                // LoadBitmap finds _loadedPath already cleared, so it decodes again instead of
                // returning early.
                LoadBitmap(ImagePath);
            }
            else
            {
                // The bitmap is still held, so only the drop animation and the render pump
                // restart.
                _cloth.TriggerDropImpulse(_clock.Elapsed.TotalSeconds);
                HookRenderLoop();
            }
        };
        Unloaded += (_, _) =>
        {
            // Detach the render pump and release the bitmap.
            UnhookRenderLoop();
            _bitmap?.Dispose();
            _bitmap = null;
            // Clearing the path keeps the idempotence check from skipping the next load of the
            // same file.
            _loadedPath = null;
        };
    }

    private static void OnImagePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ClothCanvasControl control)
        {
            control.LoadBitmap(e.NewValue as string);
        }
    }

    // -------------------------------------------------------------------
    // Bitmap loading
    // -------------------------------------------------------------------

    private void LoadBitmap(string? path)
    {
        // Idempotent: the same path handed back again is not decoded a second time.
        if (string.Equals(_loadedPath, path, System.StringComparison.OrdinalIgnoreCase))
        {
            // Equal paths, including two nulls, return early: no new decode, no drop impulse and
            // no repaint.
            return;
        }
        _loadedPath = path;

        // The old bitmap is released before any decode; a failed decode leaves _bitmap null and
        // the placeholder fill is drawn.
        _bitmap?.Dispose();
        _bitmap = null;

        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            try
            {
                using (var originalStream = File.OpenRead(path))
                {
                    using (var decoded = SKBitmap.Decode(originalStream))
                    {
                        if (decoded != null && decoded.Width > 0 && decoded.Height > 0)
                        {
                            // Downscale only: images larger than 220 px on either side are shrunk to fit.
                            if (decoded.Width > 220 || decoded.Height > 220)
                            {
                                // A uniform scale keeps the aspect ratio. Example: 1920x1080 gives
                                // min(0.1146, 0.2037) = 0.1146, which yields 220x123.
                                float scale = Math.Min(220f / decoded.Width, 220f / decoded.Height);
                                int width = Math.Max(1, (int)(decoded.Width * scale));
                                int height = Math.Max(1, (int)(decoded.Height * scale));
                                _bitmap = decoded.Resize(new SKImageInfo(width, height), SKFilterQuality.Low);
                            }
                            else
                            {
                                // Copied because the decoded bitmap is disposed when the using
                                // block ends.
                                _bitmap = decoded.Copy();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Undecodable or vanished file: fall through to the pre-load fill.
            }
        }

        // Runs even when decoding fails, so the empty cloth still drops and repaints.
        _cloth.TriggerDropImpulse(_clock.Elapsed.TotalSeconds);
        HookRenderLoop();
        InvalidateVisual();
    }

    // -------------------------------------------------------------------
    // Hover state
    // -------------------------------------------------------------------

    /// <summary>
    /// Sets the cloth's active (hover) state and restarts the animation.
    /// </summary>
    private void SetClothHover(bool active)
    {
        _cloth.SetActive(active, _clock.Elapsed.TotalSeconds);
        HookRenderLoop();
    }

    // -------------------------------------------------------------------
    // Render loop
    // -------------------------------------------------------------------

    private void HookRenderLoop()
    {
        // The flag keeps the handler from being subscribed twice, which would step the physics
        // twice per frame.
        if (!_renderingHooked)
        {
            _renderingHooked = true;
            CompositionTarget.Rendering += OnCompositionRendering;
        }
    }

    private void UnhookRenderLoop()
    {
        if (_renderingHooked)
        {
            _renderingHooked = false;
            CompositionTarget.Rendering -= OnCompositionRendering;
        }
    }

    private void OnCompositionRendering(object? sender, EventArgs e)
    {
        // StepTick reports whether motion continues; once it settles the pump is removed, and
        // hover or a load adds it back.
        bool keepAnimating = _cloth.StepTick(_clock.Elapsed.TotalSeconds);
        InvalidateVisual();
        if (!keepAnimating)
        {
            UnhookRenderLoop();
        }
    }

    // -------------------------------------------------------------------
    // Painting
    // -------------------------------------------------------------------

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);

        SKCanvas canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // The surface is in device pixels; work in DIPs and scale the canvas by the DPI factor.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // A zero or negative DPI scale, as reported before the control is shown, falls back to 1
        // so the division stays valid.
        float dpiX = (float)(dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0);
        float dpiY = (float)(dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0);
        float canvasW = e.Info.Width / dpiX;
        float canvasH = e.Info.Height / dpiY;

        // Inset rect, clamped to a valid positive size.
        float availableW = Math.Max((float)MinimumWidth, canvasW - (float)(SideInset * 2.0));
        float availableH = Math.Max((float)MinimumHeight, canvasH - (float)TopBottomInset);

        // Keep the image aspect within the cloth footprint.
        float targetW = availableW;
        float targetH = availableH;
        // Example: 220x123 in a 300x400 area gives height 400 and width 715, which is too wide, so
        // it becomes 300x168.
        if (_bitmap != null && _bitmap.Width > 0 && _bitmap.Height > 0)
        {
            float imageAspect = (float)_bitmap.Width / _bitmap.Height;
            targetH = availableH;
            targetW = targetH * imageAspect;
            if (targetW > availableW)
            {
                targetW = availableW;
                targetH = targetW / imageAspect;
            }
            // A 28 px floor per side, which can stretch the aspect ratio slightly for very thin
            // images.
            targetW = Math.Max(28f, targetW);
            targetH = Math.Max(28f, targetH);
        }

        _cloth.Configure(targetW, targetH);
        IReadOnlyList<System.Numerics.Vector2> points = _cloth.Points;
        // Indexing below assumes exactly GridW*GridH points; any other count skips the frame.
        if (points.Count != TotalGridNodes)
        {
            return; // Mesh not configured yet.
        }

        // The cloth is horizontally centered in the control.
        float meshMidX = (points[0].X + points[GridW - 1].X) / 2f;
        float offsetX = canvasW / 2.0f - meshMidX;

        canvas.Save();
        // Scale first, then translate, so offsetX is in DIPs like the mesh points.
        canvas.Scale(dpiX, dpiY);
        canvas.Translate(offsetX, 0);

        var skPoints = new SKPoint[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            skPoints[i] = new SKPoint(points[i].X, points[i].Y);
        }

        // Drop shadow under the mesh outline.
        using (SKPath shadowPath = BuildOutlinePath(skPoints))
        using (var shadowPaint = new SKPaint { Color = new SKColor(0, 0, 0, 75), IsAntialias = true })
        {
            canvas.Save();
            canvas.Translate(0, 4);
            canvas.DrawPath(shadowPath, shadowPaint);
            canvas.Restore();
        }

        if (_bitmap == null)
        {
            // Pre-load: fill the mesh outline with dark navy.
            using (SKPath preloadPath = BuildOutlinePath(skPoints))
            using (var preloadPaint = new SKPaint { Color = new SKColor(45, 52, 68), IsAntialias = true })
            {
                canvas.DrawPath(preloadPath, preloadPaint);
                // Restores the Save made before the shadow; the early return would otherwise leave
                // the canvas transformed.
                canvas.Restore();
            }
            return;
        }

        // Texture coordinates: the source image mapped evenly over the 7x11 grid.
        float imageW = _bitmap.Width;
        float imageH = _bitmap.Height;
        var texs = new SKPoint[points.Count];
        for (int row = 0; row < GridH; row++)
        {
            // Row 0 maps to the image's top edge and row 10 to its bottom edge, so a 220x123
            // bitmap gets v steps of 12.3.
            float v = ((float)row / (GridH - 1)) * imageH;
            for (int col = 0; col < GridW; col++)
            {
                float u = ((float)col / (GridW - 1)) * imageW;
                texs[(row * GridW) + col] = new SKPoint(u, v);
            }
        }

        // Clamp tiling stops edge texels from wrapping to the opposite side when sampling lands
        // exactly on the border.
        using var shader = SKShader.CreateBitmap(_bitmap, SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        using var vertPaint = new SKPaint
        {
            Shader = shader,
            IsAntialias = true,
            FilterQuality = SKFilterQuality.Low,
        };
        canvas.DrawVertices(SKVertexMode.Triangles, skPoints, texs, null, Indices, vertPaint);
        canvas.Restore();
    }

    /// <summary>
    /// Mesh outline walk: row 0 left -> right, column 6 down the right edge,
    /// row 10 right -> left, column 0 back up.
    /// </summary>
    private static SKPath BuildOutlinePath(SKPoint[] pts)
    {
        // Assumes pts holds the full 7x11 grid in row-major order; the first point of each later
        // segment is skipped so that no corner is added twice.
        var path = new SKPath();
        path.MoveTo(pts[0]);
        for (int col = 1; col < GridW; col++)
        {
            path.LineTo(pts[col]);
        }
        for (int row = 1; row < GridH; row++)
        {
            path.LineTo(pts[(row * GridW) + GridW - 1]);
        }
        for (int col = GridW - 2; col >= 0; col--)
        {
            path.LineTo(pts[(GridH - 1) * GridW + col]);
        }
        for (int row = GridH - 2; row >= 1; row--)
        {
            path.LineTo(pts[row * GridW]);
        }
        path.Close();
        return path;
    }
}
