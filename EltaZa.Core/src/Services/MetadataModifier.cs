/*
 * Works out a date for media files and writes it into their timestamps, and reads or strips their
 * EXIF metadata. A date comes from the file name through a fixed series of regex patterns, then an
 * epoch-seconds fallback, and ApplyDate writes it as both creation and last-write time. The batch
 * methods call LocateExifTool once per run. When ExifTool is found they update embedded EXIF dates
 * or strip location and identity tags; without it, stripping falls back to ImageSharp. InspectEXIF
 * gathers file-system times, EXIF camera data and pixel size into one FileEXIFInfo, and ShiftDates
 * uses it to find each file's current date.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using Directory = System.IO.Directory;

namespace EltaZa.Core.Services;

public sealed class MetadataModifier
{
    public static readonly MetadataModifier Shared = new();
    /// <summary>
    /// Matches names such as "YYYY-MM-DD at HH.MM.SS". It is tried before SepPattern, which would
    /// only take the date part of such names and fall back to noon.
    /// </summary>
    private static readonly Regex ScreenshotPattern = new Regex(@"(\d{4})[-_.](\d{2})[-_.](\d{2})\s+(?:at|om)\s+(\d{2})[-_.:](\d{2})[-_.:](\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Handles "signal-YYYY-MM-DD-HHMMSS". SepPattern would match the date but not the unseparated
    /// time, so this pattern has to come first.
    /// </summary>
    private static readonly Regex SignalPattern = new Regex(@"signal[-_](\d{4})[-_](\d{2})[-_](\d{2})[-_](\d{2})(\d{2})(\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SepPattern = new Regex(@"(\d{4})[-_.](\d{2})[-_.](\d{2})(?:[-_.T ](\d{2})[-_.:](\d{2})[-_.:](\d{2}))?", RegexOptions.Compiled);
    /// <summary>
    /// Eight digits with a plausible year, month and day, optionally followed by HHMMSS. The
    /// leading non-digit or start anchor stops it from matching inside a longer run of digits.
    /// </summary>
    private static readonly Regex CompactPattern = new Regex(@"(?:^|\D)(20\d{2}|19\d{2})(0[1-9]|1[0-2])(0[1-9]|[12]\d|3[01])(?:[-_ ]?([01]\d|2[0-3])([0-5]\d)([0-5]\d))?", RegexOptions.Compiled);

    public DateTime? ExtractDateFromFilename(string nameWithoutExt)
    {
        // Soft hyphens are removed so digits split by these invisible characters still match the
        // patterns.
        var cleanStr = nameWithoutExt.Replace("\u00AD", string.Empty);

        foreach (var regex in new[] { ScreenshotPattern, SignalPattern, SepPattern, CompactPattern })
        {
            var match = regex.Match(cleanStr);
            // A pattern that matches but gives an impossible date, such as day 31 in a 30-day
            // month, falls through to the next pattern instead of ending the search.
            if (match.Success && TryBuildDate(match, out var result))
                return result;
        }

        // This runs only when no pattern gave a valid date. The Unix seconds are converted to
        // local time so they agree with the pattern results, which are built as local.
        if (MediaDateExtractor.TryExtractEpochTimestamp(cleanStr, out var seconds))
            return DateTimeOffset.FromUnixTimeSeconds((long)seconds).LocalDateTime;

        return null;
    }

    public (bool Success, DateTime? TargetDate, string Message) UpdateFileCreationDateFromFilename(string filePath)
    {
        var nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
        var date = ExtractDateFromFilename(nameWithoutExt);

        if (date == null)
            return (false, null, $"No recognizable date found in filename '{Path.GetFileName(filePath)}'");
        // TargetDate is still returned on this failure, so callers can report the date that could
        // not be written.
        if (!ApplyDate(date.Value, filePath))
            return (false, date, $"Error setting file attributes for '{Path.GetFileName(filePath)}'");

        return (true, date, $"Successfully updated creation date to {date.Value:yyyy-MM-dd HH:mm:ss}");
    }

    public bool ApplyDate(DateTime targetDate, string filePath)
    {
        // Any exception, for example from a locked file or missing permission, gives false. If
        // only the second call fails, the creation time has already been changed.
        try
        {
            File.SetCreationTime(filePath, targetDate);
            File.SetLastWriteTime(filePath, targetDate);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public int ShiftDates(IEnumerable<string> paths, TimeSpan offset)
    {
        var count = 0;
        var exifTool = LocateExifTool();
        foreach (var path in paths)
        {
            if (Directory.Exists(path) || !File.Exists(path)) continue;
            var exif = InspectEXIF(path);
            // The embedded capture date is preferred over the file-system times. The offset is
            // therefore applied to when the photo was taken, not to when the file was copied.
            var currentDate = exif.ExifDateOriginal ?? exif.FsCreationDate ?? exif.FsModificationDate;
            if (currentDate == null) continue;

            var newDate = currentDate.Value.Add(offset);
            // ExifTool rewrites the file, which changes its last-write time, so ApplyDate has to
            // run afterwards. Its exit code is ignored, and count reflects only the file-system
            // update.
            if (exifTool != null)
                RunExifTool(exifTool, "-overwrite_original", $"-AllDates={newDate:yyyy:MM:dd HH:mm:ss}", path);
            if (ApplyDate(newDate, path))
                count++;
        }
        return count;
    }

    public int ApplySequentialDates(IEnumerable<string> paths, DateTime startDate, TimeSpan step)
    {
        var count = 0;
        var idx = 0;
        var exifTool = LocateExifTool();
        // Files are ordered by name, ignoring case, so the sequence follows the file names and not
        // the order the caller passed in.
        foreach (var path in paths.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(path) || !File.Exists(path)) continue;
            // idx only advances for real files, so skipped entries leave no gaps. With a 30-second
            // step, the third file gets startDate plus 60 seconds.
            var target = startDate.AddSeconds(idx * step.TotalSeconds);
            idx++;
            if (exifTool != null)
                RunExifTool(exifTool, "-overwrite_original", $"-AllDates={target:yyyy:MM:dd HH:mm:ss}", path);
            if (ApplyDate(target, path))
                count++;
        }
        return count;
    }

    public FileEXIFInfo InspectEXIF(string filePath)
    {
        var info = new FileInfo(filePath);
        var size = info.Exists ? info.Length : 0L;
        DateTime? fsCreation = info.Exists ? info.CreationTime : null;
        DateTime? fsModify = info.Exists ? info.LastWriteTime : null;

        int? width = null;
        int? height = null;
        int? iso = null;
        string? make = null;
        string? model = null;
        string? lens = null;
        string? expTime = null;
        double? fNum = null;
        double? fLen = null;
        double? gLat = null;
        double? gLon = null;
        DateTime? dtOrig = null;

        // Unreadable or unsupported files leave every metadata field null instead of throwing.
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(filePath).ToList();
            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 != null)
            {
                make = ifd0.GetDescription(ExifDirectoryBase.TagMake)?.Trim();
                model = ifd0.GetDescription(ExifDirectoryBase.TagModel)?.Trim();
            }

            var exifSub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exifSub != null)
            {
                if (exifSub.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out var w)) width = w;
                if (exifSub.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out var h)) height = h;
                lens = exifSub.GetDescription(ExifDirectoryBase.TagLensModel)?.Trim();
                if (exifSub.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out var isoVal)) iso = isoVal;
                if (exifSub.TryGetDouble(ExifDirectoryBase.TagExposureTime, out var expVal) && expVal > 0)
                    expTime = expVal >= 1.0 ? $"{expVal:0.0}s" : $"1/{Math.Round(1.0 / expVal)}s";
                if (exifSub.TryGetDouble(ExifDirectoryBase.TagFNumber, out var fNumVal)) fNum = fNumVal;
                if (exifSub.TryGetDouble(ExifDirectoryBase.TagFocalLength, out var fLenVal)) fLen = fLenVal;
                // If the original capture time is absent, the digitized time is used instead.
                if (exifSub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var dtVal)) dtOrig = dtVal;
                else if (exifSub.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out var dtVal2)) dtOrig = dtVal2;
            }

            var gps = directories.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
            // A 0,0 coordinate is treated as no location.
            if (gps != null && !gps.IsZero)
            {
                gLat = gps.Latitude;
                gLon = gps.Longitude;
            }
        }
        catch { }

        // Image.Identify reads only the image header and fills in the pixel size when EXIF lacks
        // it. The ??= keeps any value that EXIF already supplied.
        if (width == null || height == null)
        {
            try
            {
                var imgInfo = Image.Identify(filePath);
                if (imgInfo != null)
                {
                    width ??= imgInfo.Width;
                    height ??= imgInfo.Height;
                }
            }
            catch { }
        }

        return new FileEXIFInfo(filePath, size, width, height, make, model, lens, iso, expTime, fNum, fLen, dtOrig, fsCreation, fsModify, gLat, gLon);
    }

    public int StripGPSAndPrivacyEXIF(IEnumerable<string> paths)
    {
        var count = 0;
        var exifTool = LocateExifTool();
        foreach (var path in paths)
        {
            if (!File.Exists(path)) continue;
            // The times are captured before editing, because saving the image rewrites the file
            // and would otherwise move its timestamps.
            var oldCreation = File.GetCreationTime(path);
            var oldModify = File.GetLastWriteTime(path);
            var modified = false;

            if (exifTool != null)
            {
                // -P preserves file modification date
                modified = RunExifTool(exifTool, "-overwrite_original", "-P", "-gps:all=", "-xmp:geotag=", "-Exif:CameraOwnerName=", "-Exif:BodySerialNumber=", path) == 0;
            }
            else
            {
                try
                {
                    // In this fallback, modified is set even if there is no EXIF profile, because
                    // the image has still been re-saved.
                    using var img = Image.Load(path);
                    var prof = img.Metadata.ExifProfile;
                    if (prof != null)
                    {
                        prof.RemoveValue(ExifTag.GPSLatitude);
                        prof.RemoveValue(ExifTag.GPSLatitudeRef);
                        prof.RemoveValue(ExifTag.GPSLongitude);
                        prof.RemoveValue(ExifTag.GPSLongitudeRef);
                        prof.RemoveValue(ExifTag.GPSAltitude);
                        prof.RemoveValue(ExifTag.GPSAltitudeRef);
                        prof.RemoveValue(ExifTag.GPSTimestamp);
                        prof.RemoveValue(ExifTag.GPSDateStamp);
                        prof.RemoveValue(ExifTag.OwnerName);
                        prof.RemoveValue(ExifTag.SerialNumber);
                        prof.RemoveValue(ExifTag.LensSerialNumber);
                    }
                    img.Save(path);
                    modified = true;
                }
                catch { }
            }

            if (modified)
            {
                File.SetCreationTime(path, oldCreation);
                File.SetLastWriteTime(path, oldModify);
                count++;
            }
        }
        return count;
    }

    public static string? LocateExifTool()
    {
        var appDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(appDir, "exiftool.exe"),
            Path.Combine(appDir, "Tools", "exiftool.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ExifTool", "exiftool.exe"),
            "exiftool.exe"
        };
        // Only rooted candidates are checked here. After them, each PATH directory is searched,
        // and entries that are not valid paths are skipped through the catch.
        foreach (var c in candidates)
        {
            if (Path.IsPathRooted(c) && File.Exists(c)) return c;
        }

        var pathVar = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator) ?? Array.Empty<string>();
        foreach (var p in pathVar)
        {
            try
            {
                var combined = Path.Combine(p.Trim(), "exiftool.exe");
                if (File.Exists(combined)) return combined;
            }
            catch { }
        }
        return null;
    }

    private static int RunExifTool(string toolPath, params string[] arguments)
    {
        // ArgumentList quotes each argument separately, so paths containing spaces reach ExifTool
        // intact.
        var psi = new ProcessStartInfo
        {
            FileName = toolPath,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);
        using var proc = Process.Start(psi);
        // The call blocks until ExifTool exits. -1 means that no process was started.
        proc?.WaitForExit();
        return proc?.ExitCode ?? -1;
    }

    private static bool TryBuildDate(Match match, out DateTime result)
    {
        result = default;
        if (!int.TryParse(match.Groups[1].Value, out var y) ||
            !int.TryParse(match.Groups[2].Value, out var mo) ||
            !int.TryParse(match.Groups[3].Value, out var d) ||
            mo < 1 || mo > 12 || d < 1 || d > 31)
            return false;

        // When a pattern has no time part, the date defaults to noon. A failed int.TryParse below
        // leaves 0 for that field.
        var h = 12; var mi = 0; var s = 0;
        // Every pattern has six groups, so the Success check on group 4 is what tells whether the
        // optional time was matched.
        if (match.Groups.Count > 6 && match.Groups[4].Success)
        {
            int.TryParse(match.Groups[4].Value, out h);
            int.TryParse(match.Groups[5].Value, out mi);
            int.TryParse(match.Groups[6].Value, out s);
        }

        try
        {
            result = new DateTime(y, mo, d, Math.Clamp(h, 0, 23), Math.Clamp(mi, 0, 59), Math.Clamp(s, 0, 59), DateTimeKind.Local);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
