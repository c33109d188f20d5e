namespace EltaZa.Core.Services;

/// <summary>
/// Full EXIF metadata for a single image file.
/// </summary>
public sealed record FileEXIFInfo(
    string   FilePath,
    long     FileSize,
    int?     PixelWidth,
    int?     PixelHeight,
    string?  CameraMake,
    string?  CameraModel,
    string?  LensModel,
    int?     Iso,
    string?  ExposureTime,
    double?  FNumber,
    double?  FocalLength,
    DateTime? ExifDateOriginal,
    DateTime? FsCreationDate,
    DateTime? FsModificationDate,
    double?   Latitude,
    double?   Longitude
)
{
    /// <summary>
    /// True when the camera EXIF timestamp and the file-system creation date
    /// differ by more than 60 seconds.
    /// </summary>
    public bool HasDateMismatch =>
        ExifDateOriginal.HasValue &&
        FsCreationDate.HasValue &&
        Math.Abs((ExifDateOriginal.Value - FsCreationDate.Value).TotalSeconds) > 60;

    /// <summary>True when both Latitude and Longitude are present.</summary>
    public bool HasGPS => Latitude.HasValue && Longitude.HasValue;
}
