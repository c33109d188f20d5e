using System.Windows.Media.Imaging;

namespace EltaZa.Windows.Services;

/// <summary>
/// One garment on the rack; PhotoRackManager persists all but Thumbnail and IsSelected.
/// </summary>
public sealed class RackPhotoItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FilePath { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public BitmapSource? Thumbnail { get; set; }
    public string? ImageFingerprint { get; set; }
    public string? CopiedText { get; set; }
    public bool IsPinned { get; set; }
    public bool IsInBasket { get; set; }
    public bool IsSelected { get; set; }

    public string FileName => Path.GetFileName(FilePath);
}
