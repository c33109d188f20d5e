// Stands in for SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs of the NuGet package
// SkiaSharp.Views.WPF, which is not served here: the surface an SKElement hands to its painters.
namespace SkiaSharp.Views.Desktop;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }
    public SKImageInfo Info { get; }
}
