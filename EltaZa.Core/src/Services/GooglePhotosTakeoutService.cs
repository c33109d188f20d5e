/*
 * Pairs Google Photos Takeout media files with their JSON sidecars and writes the recovered
 * metadata back into the media. ScanDirectoryForPairs indexes the top-level JSON files by name and
 * calls MatchForMediaFile for each file with a known media extension. MatchForMediaFile tries a
 * list of candidate sidecar names, then parses the taken time, description and coordinates.
 * ProcessBatch keeps only matches with a date and, when MetadataModifier finds ExifTool, writes
 * dates, GPS and descriptions in one ExifTool run driven by a temporary argument file. It then
 * applies the date to each file through MetadataModifier, hands each sidecar to the caller's trash
 * callback, and tallies the outcome in a TakeoutBatchReport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EltaZa.Core.Services
{
    /// <summary>
    /// JsonPath is null when no sidecar was found, and Title holds the media file name rather than
    /// any title from the JSON.
    /// </summary>
    public sealed record TakeoutMatchResult(
        string ImagePath,
        string JsonPath,
        DateTimeOffset? TakenDate,
        string Title,
        string Description,
        double? Latitude,
        double? Longitude
    );

    /// <summary>
    /// MatchedCount counts only matches that carry a date; after ProcessBatch, ModifiedCount plus
    /// FailedCount equals MatchedCount.
    /// </summary>
    public sealed class TakeoutBatchReport
    {
        public int MatchedCount { get; set; }
        public int ModifiedCount { get; set; }
        public int FailedCount { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }

    /// <summary>
    /// Google Photos / Takeout JSON metadata importer and repair pipeline.
    /// Features name-matching fallbacks, handling of truncated metadata file names (over 46 chars),
    /// and batch execution through a single ExifTool child process.
    /// </summary>
    public sealed class GooglePhotosTakeoutService
    {
        public static readonly GooglePhotosTakeoutService Shared = new GooglePhotosTakeoutService();

        /// <summary>
        /// Matches a trailing "(digits)" on the name without extension, for example the "(1)" in
        /// "IMG_0001(1)".
        /// </summary>
        private static readonly Regex DuplicateParenRegex = new Regex(@"\(\d+\)$", RegexOptions.Compiled);
        /// <summary>
        /// Entries carry no leading dot and compare case-insensitively against Path.GetExtension
        /// output with the dot trimmed.
        /// </summary>
        private static readonly HashSet<string> MediaExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "jpg", "jpeg", "png", "heic", "heif", "webp", "gif", "tiff", "tif", "mp4", "mov", "avi", "m4v", "mkv"
        };

        /// <summary>
        /// Scans a directory for a sidecar Google Photos JSON matching the media filename,
        /// falling back to standard duplicate suffix naming conventions (e.g. "IMG_0001(1).jpg" -> "IMG_0001.jpg.supplemental-metadata(1).json").
        /// </summary>
        public TakeoutMatchResult MatchForMediaFile(string mediaPath, IReadOnlyDictionary<string, string> jsonLookup = null)
        {
            string dir = Path.GetDirectoryName(mediaPath) ?? string.Empty;
            string fileName = Path.GetFileName(mediaPath);
            string nameWithoutExt = Path.GetFileNameWithoutExtension(mediaPath);
            // The dot is trimmed so that ext can be rejoined into candidate names; a file without
            // an extension gives an empty string.
            string ext = Path.GetExtension(mediaPath).TrimStart('.');

            // Order matters because the first existing candidate wins; for "IMG_0001.jpg" this
            // tries "IMG_0001.jpg.supplemental-metadata.json", then ".suppl.json",
            // "IMG_0001.jpg.json", "IMG_0001.supplemental-metadata.json" and "IMG_0001.json".
            var possibleJsonNames = new List<string>
            {
                fileName + ".supplemental-metadata.json",
                fileName + ".suppl.json",
                fileName + ".json",
                nameWithoutExt + ".supplemental-metadata.json",
                nameWithoutExt + ".json",
                nameWithoutExt + "." + ext + ".json"
            };

            // Handle duplicate suffixes such as "(1)", "(2)"
            Match m = DuplicateParenRegex.Match(nameWithoutExt);
            if (m.Success)
            {
                // For "IMG_0001(1).jpg", dup is "(1)" and prefix is "IMG_0001", adding
                // "IMG_0001.jpg.supplemental-metadata(1).json", "IMG_0001.jpg(1).json" and
                // "IMG_0001(1).json".
                string dup = m.Value;
                string prefix = nameWithoutExt.Substring(0, m.Index);
                possibleJsonNames.Add($"{prefix}.{ext}.supplemental-metadata{dup}.json");
                possibleJsonNames.Add($"{prefix}.{ext}{dup}.json");
                possibleJsonNames.Add($"{prefix}{dup}.json");
            }

            // A name longer than 46 characters also tries its first 46 characters plus ".json"; a
            // 60-character name drops its last 14 characters.
            if (fileName.Length > 46)
            {
                possibleJsonNames.Add(fileName.Substring(0, 46) + ".json");
            }

            string foundJson = null;
            if (jsonLookup != null)
            {
                foreach (var candidate in possibleJsonNames)
                {
                    // Candidates are lowercased before lookup, so a caller's dictionary with a
                    // case-sensitive comparer needs lowercase keys; ScanDirectoryForPairs builds a
                    // case-insensitive one.
                    if (jsonLookup.TryGetValue(candidate.ToLowerInvariant(), out var path))
                    {
                        foundJson = path;
                        break;
                    }
                }
            }
            else if (Directory.Exists(dir))
            {
                // Without a lookup, each candidate is probed on disk, and case sensitivity follows
                // the file system.
                foreach (var candidate in possibleJsonNames)
                {
                    string candidatePath = Path.Combine(dir, candidate);
                    if (File.Exists(candidatePath))
                    {
                        foundJson = candidatePath;
                        break;
                    }
                }

                // Final fallback: scan for any JSON starting with the full file name (case-insensitive)
                if (foundJson == null)
                {
                    // The trailing dot keeps "img_1.jpg" from matching "img_1.jpgx.json". This
                    // prefix scan runs only in the disk-probing mode, never when a lookup is
                    // supplied.
                    string lowerPrefix = fileName.ToLowerInvariant() + ".";
                    foundJson = Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault(p => Path.GetFileName(p).ToLowerInvariant().StartsWith(lowerPrefix, StringComparison.Ordinal));
                }
            }

            DateTimeOffset? takenDate = null;
            string description = null;
            double? lat = null;
            double? lon = null;

            if (foundJson != null && File.Exists(foundJson))
            {
                try
                {
                    string jsonStr = File.ReadAllText(foundJson);
                    // A read or parse failure lands in the catch, so any field not yet read stays
                    // null while JsonPath still names the sidecar; ProcessBatch then skips the
                    // match if it has no date.
                    using var doc = JsonDocument.Parse(jsonStr);
                    var root = doc.RootElement;

                    // photoTakenTime preferred over creationTime
                    if (TryExtractTimestamp(root, "photoTakenTime", out var photoTime))
                    {
                        takenDate = photoTime;
                    }
                    else if (TryExtractTimestamp(root, "creationTime", out var creationTime))
                    {
                        takenDate = creationTime;
                    }

                    if (root.TryGetProperty("description", out var descEl) && descEl.ValueKind == JsonValueKind.String)
                    {
                        description = descEl.GetString();
                    }

                    if (root.TryGetProperty("geoData", out var geoEl) && geoEl.ValueKind == JsonValueKind.Object)
                    {
                        // A value that is not a JSON number throws from TryGetDouble and is caught
                        // below; values read before that point are kept.
                        if (geoEl.TryGetProperty("latitude", out var latEl) && latEl.TryGetDouble(out double latVal))
                            lat = latVal;
                        if (geoEl.TryGetProperty("longitude", out var lonEl) && lonEl.TryGetDouble(out double lonVal))
                            lon = lonVal;
                    }
                }
                catch
                {
                    // Corrupt or incomplete sidecar JSON
                }
            }

            return new TakeoutMatchResult(
                mediaPath,
                foundJson,
                takenDate,
                fileName,
                description,
                lat,
                lon
            );
        }

        /// <summary>
        /// Scans a directory containing media and their sidecar JSONs.
        /// </summary>
        public List<TakeoutMatchResult> ScanDirectoryForPairs(string directoryPath)
        {
            // A missing directory yields an empty list rather than an exception.
            if (!Directory.Exists(directoryPath))
                return new List<TakeoutMatchResult>();

            // Only the top level is enumerated, so media and sidecars in subfolders are not
            // paired.
            var files = Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly).ToList();
            var jsonLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // Keys are bare file names compared case-insensitively, which
                    // MatchForMediaFile relies on when it lowercases candidates.
                    jsonLookup[Path.GetFileName(f)] = f;
                }
            }

            var results = new List<TakeoutMatchResult>();
            foreach (var file in files)
            {
                string ext = Path.GetExtension(file).TrimStart('.');
                if (MediaExtensions.Contains(ext))
                {
                    results.Add(MatchForMediaFile(file, jsonLookup));
                }
            }

            return results;
        }

        /// <summary>
        /// Batch apply of dates, GPS and descriptions through a single ExifTool invocation when ExifTool is available,
        /// followed by a per-file date write for every match.
        /// </summary>
        public TakeoutBatchReport ProcessBatch(IReadOnlyList<TakeoutMatchResult> matches, Action<string> trashFile, Action<int, int> progress = null)
        {
            var report = new TakeoutBatchReport();
            // Matches without a taken date are dropped here and do not appear in any count.
            var validMatches = matches.Where(m => m.TakenDate != null).ToList();
            report.MatchedCount = validMatches.Count;

            if (validMatches.Count == 0) return report;

            // When ExifTool is not found, the batch step is skipped and only the per-file date
            // pass below runs.
            string exePath = MetadataModifier.LocateExifTool();
            if (exePath != null)
            {
                // Single-process argfile generation
                var argLines = new List<string>();
                foreach (var match in validMatches)
                {
                    // EXIF dates carry no offset, so the UTC timestamp is converted to this
                    // machine's local time and formatted as "yyyy:MM:dd HH:mm:ss".
                    DateTime localTime = match.TakenDate.Value.LocalDateTime;
                    string exifDateStr = localTime.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);

                    // Each file's block ends with "-execute", so ExifTool treats every file as a
                    // separate command inside one process; "-overwrite_original" avoids backup
                    // copies, and "-P" keeps the file's modification time.
                    argLines.Add("-overwrite_original");
                    argLines.Add("-P");
                    argLines.Add("-DateTimeOriginal=" + exifDateStr);
                    argLines.Add("-CreateDate=" + exifDateStr);
                    argLines.Add("-ModifyDate=" + exifDateStr);

                    // Coordinates of exactly 0,0 are treated as absent; otherwise the sign becomes
                    // the reference, so a latitude of -33.5 is written as 33.5 with ref S.
                    if (match.Latitude != null && match.Longitude != null && (match.Latitude.Value != 0.0 || match.Longitude.Value != 0.0))
                    {
                        argLines.Add("-GPSLatitude=" + Math.Abs(match.Latitude.Value).ToString(CultureInfo.InvariantCulture));
                        argLines.Add("-GPSLatitudeRef=" + (match.Latitude.Value >= 0 ? "N" : "S"));
                        argLines.Add("-GPSLongitude=" + Math.Abs(match.Longitude.Value).ToString(CultureInfo.InvariantCulture));
                        argLines.Add("-GPSLongitudeRef=" + (match.Longitude.Value >= 0 ? "E" : "W"));
                    }

                    if (!string.IsNullOrEmpty(match.Description))
                    {
                        // Each line of the argument file is one argument, so a line break in the
                        // description would split it; line breaks are replaced with spaces.
                        argLines.Add("-ImageDescription=" + match.Description.Replace('\r', ' ').Replace('\n', ' '));
                    }

                    argLines.Add(match.ImagePath);
                    argLines.Add("-execute");
                }

                // A GUID in the name keeps concurrent batches from sharing one argument file.
                string argFile = Path.Combine(Path.GetTempPath(), $"sorta_exif_batch_{Guid.NewGuid():N}.txt");
                try
                {
                    File.WriteAllLines(argFile, argLines, Encoding.UTF8);
                    var psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = "-@ \"" + argFile + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    using (var proc = Process.Start(psi))
                    {
                        // Waiting for the ExifTool run to finish keeps it from writing to files
                        // while the per-file pass below is also writing to them.
                        proc?.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    // A failure here adds one error message but changes no count, and the per-file
                    // pass still runs.
                    report.Errors.Add(ex.Message);
                }
                finally
                {
                    // Deletion failures are ignored so that cleanup cannot replace the report.
                    try { if (File.Exists(argFile)) File.Delete(argFile); } catch { }
                }
            }

            // This pass runs for every dated match, whether or not ExifTool ran.
            for (int i = 0; i < validMatches.Count; i++)
            {
                TakeoutMatchResult match = validMatches[i];
                try
                {
                    DateTime localTime = match.TakenDate.Value.LocalDateTime;
                    MetadataModifier.Shared.ApplyDate(localTime, match.ImagePath);

                    // The sidecar is handed to the trash callback only after ApplyDate succeeds;
                    // if ApplyDate throws, the sidecar stays and FailedCount rises.
                    if (trashFile != null && match.JsonPath != null && File.Exists(match.JsonPath))
                    {
                        trashFile(match.JsonPath);
                    }

                    report.ModifiedCount++;
                }
                catch (Exception ex)
                {
                    report.FailedCount++;
                    report.Errors.Add(ex.Message);
                }

                // Progress is reported after each file, whether it succeeded or failed, as (done,
                // total).
                progress?.Invoke(i + 1, validMatches.Count);
            }

            return report;
        }

        /// <summary>
        /// Reads root[propertyName].timestamp as Unix seconds, whether it is stored as a string or
        /// a number; the result has a zero offset.
        /// </summary>
        private static bool TryExtractTimestamp(JsonElement root, string propertyName, out DateTimeOffset result)
        {
            result = default;
            if (!root.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.Object)
                return false;

            if (!prop.TryGetProperty("timestamp", out var tsEl))
                return false;

            // JsonElement.ToString on a number returns its raw text, so both storage forms reach
            // the same parse.
            string tsStr = tsEl.ValueKind == JsonValueKind.String ? tsEl.GetString() : tsEl.ToString();
            if (double.TryParse(tsStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double seconds))
            {
                // The cast truncates fractions, so "12.9" becomes 12 seconds after the epoch; an
                // out-of-range value throws and is caught in MatchForMediaFile.
                result = DateTimeOffset.FromUnixTimeSeconds((long)seconds);
                return true;
            }

            return false;
        }
    }
}
