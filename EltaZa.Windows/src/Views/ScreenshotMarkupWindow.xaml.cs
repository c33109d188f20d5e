using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EltaZa.Windows.Services;

namespace EltaZa.Windows.Views;

/// <summary>
/// Draws with a pen over a rack item's picture; Save writes the result beside the original as a
/// new PNG and hangs it in the item's place.
/// </summary>
public partial class ScreenshotMarkupWindow : Window
{
    private readonly RackPhotoItem _item;
    private readonly BitmapImage _picture = new();

    public ScreenshotMarkupWindow(RackPhotoItem item)
    {
        InitializeComponent();
        _item = item;
        _picture.BeginInit();
        _picture.CacheOption = BitmapCacheOption.OnLoad;
        _picture.UriSource = new Uri(item.FilePath);
        _picture.EndInit();
        PictureView.Source = _picture;
        // One DIP per picture pixel, so strokes land in the picture's own coordinates.
        MarkupSurface.Width = _picture.PixelWidth;
        MarkupSurface.Height = _picture.PixelHeight;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        int width = _picture.PixelWidth;
        int height = _picture.PixelHeight;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(_picture, new Rect(0, 0, width, height));
            InkLayer.Strokes.Draw(dc);
        }
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);

        var folder = Path.GetDirectoryName(_item.FilePath) ?? string.Empty;
        var newPath = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(_item.FilePath)}_Markup_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png");
        using (var stream = File.Create(newPath))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            encoder.Save(stream);
        }
        PhotoRackManager.Shared.UpdateItemFile(_item.Id, newPath);
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
