/*
 * Builds a new file name for a media file from a date found in its name, following the naming
 * format in AppSettings.Shared. ResolveDateName tries a calendar-date pattern first, then a 10- or
 * 13-digit Unix timestamp, then the file's creation time or the current time. The date is written
 * as year-month-day with an optional time. The two static extractors can also be used on their
 * own.
 */
namespace EltaZa.Core.Services;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Extracts date stamps from media filenames and resolves user-configured naming formats.
/// </summary>
public sealed class MediaDateExtractor
{
    public static readonly MediaDateExtractor Shared = new();

    /// <summary>
    /// For example, "IMG_2023-07-14_18.30.05" yields "2023-07-14_18-30-05"; without the time part
    /// it yields "2023-07-14".
    /// </summary>
    private static readonly Regex DateRegex = new(
        @"(\d{4})[-_.](\d{2})[-_.](\d{2})(?:[-_.T](\d{2})[-_.](\d{2})[-_.](\d{2}))?",
        RegexOptions.Compiled);

    /// <summary>
    /// An underscore is a word character, so "VID-1700000000" matches but "VID_1700000000" has no
    /// word boundary before the digits and does not.
    /// </summary>
    private static readonly Regex EpochRegex = new(@"\b(\d{10}|\d{13})\b", RegexOptions.Compiled);

    public string ResolveDateName(string filePath, string type = "Photo", string prefix = "Photo")
    {
        var originalName = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        var nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
        var settings = AppSettings.Shared;

        // An empty prefix falls back to the type.
        var effectivePrefix = !string.IsNullOrEmpty(prefix) ? prefix : type;

        // With renaming off, or with OriginalName selected, the name is returned unchanged before
        // any date work.
        if (!settings.RenamePhotos || settings.PhotoNamingFormat == PhotoNamingFormat.OriginalName)
            return originalName;

        var dateStr = ExtractDateString(nameWithoutExt);

        if (dateStr is null && TryExtractEpochTimestamp(nameWithoutExt, out var epoch))
        {
            // The cast drops any milliseconds, so 1700000000123 becomes 1700000000 seconds.
            // Timestamps are shown in local time, while dates embedded in the name are used as
            // written.
            var dto = DateTimeOffset.FromUnixTimeSeconds((long)epoch);
            var dt = dto.LocalDateTime;
            dateStr = dt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        }

        if (dateStr is null)
        {
            var fallback = File.Exists(filePath) ? File.GetCreationTime(filePath) : DateTime.Now;
            dateStr = fallback.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        }

        // The extension is lowercased, so "JPG" becomes ".jpg".
        var dotExt = string.IsNullOrEmpty(ext) ? string.Empty : "." + ext;

        // For example, PrefixDate with the prefix "Photo" gives "Photo_2023-07-14.jpg", and
        // DateSuffix gives "2023-07-14_Photo.jpg".
        return settings.PhotoNamingFormat switch
        {
            PhotoNamingFormat.DateOnly => dateStr + dotExt,
            PhotoNamingFormat.PrefixDate => effectivePrefix + "_" + dateStr + dotExt,
            PhotoNamingFormat.DateSuffix => dateStr + "_" + effectivePrefix + dotExt,
            _ => originalName,
        };
    }

    public static string? ExtractDateString(string text)
    {
        var m = DateRegex.Match(text);
        if (!m.Success) return null;

        var year = m.Groups[1].Value;
        var month = m.Groups[2].Value;
        var day = m.Groups[3].Value;

        if (m.Groups[4].Success)
        {
            var h = m.Groups[4].Value;
            var mi = m.Groups[5].Value;
            var s = m.Groups[6].Value;
            return $"{year}-{month}-{day}_{h}-{mi}-{s}";
        }

        return $"{year}-{month}-{day}";
    }

    public static bool TryExtractEpochTimestamp(string text, out double epochSeconds)
    {
        epochSeconds = 0;
        var m = EpochRegex.Match(text);
        if (!m.Success) return false;

        var raw = m.Groups[1].Value;
        if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var numeric))
            return false;

        // A 13-digit value is treated as milliseconds and scaled down to seconds.
        epochSeconds = raw.Length == 13 ? numeric / 1000.0 : numeric;
        return true;
    }
}
