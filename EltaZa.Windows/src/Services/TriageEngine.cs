/*
 * Files each newly arrived file by trying a fixed series of rules in order: duplicate recycling,
 * custom per-extension rules, installer recycling, image and video renaming into Pictures and
 * Videos, then PDF classification into Documents subfolders. The first rule that acts moves or
 * recycles the file and reports it through Record, which writes history and raises the two events.
 * Images that arrive in a rapid burst are held in a queue guarded by a lock and filed or ignored
 * after one dialog on the UI thread, which shares that burst state with ProcessFile. PreviewScan
 * lists what would match without moving anything, and the scheduled desktop cleanup moves
 * screenshot-named images into Pictures\Screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EltaZa.Core.Models;
using EltaZa.Core.Services;

namespace EltaZa.Windows.Services;

/// <summary>
/// Applies filing rules to newly arrived files: duplicate cleanup, custom
/// per-extension rules, installer cleanup, image and video renaming and
/// PDF sorting into document folders.
/// </summary>
public sealed class TriageEngine
{
    /// <summary>
    /// Burst state belongs to the instance, so the 30-second window only counts files passed to
    /// this same instance.
    /// </summary>
    public static readonly TriageEngine Shared = new();
    /// <summary>
    /// Raised by Record with a title and body, only while EnableNotifications is on.
    /// </summary>
    public event Action<string, string>? NotificationRequested;
    /// <summary>
    /// Raised by Record for each recorded action; the pending-installer path adds to history
    /// directly and does not raise it.
    /// </summary>
    public event Action<TriageAction>? ActionRecorded;

    /// <summary>
    /// Guards the timestamp list, the pending queue, the dialog flag and the authorization
    /// deadline, which ProcessFile and the dispatched prompt both touch.
    /// </summary>
    private readonly object _lock = new();
 /// <summary>
 /// Times of images filed in the last 30 seconds; pruned on each image arrival and counted to
 /// detect a burst.
 /// </summary>
 private readonly List<DateTimeOffset> _recentImageTimestamps = [];
    private readonly List<string> _pendingBurstQueue = [];
    /// <summary>
    /// Stays true from the first queued burst file until the prompt's answer is applied, so later
    /// images join the same queue instead of opening a second dialog.
    /// </summary>
    private bool _isBurstDialogShowing;
    /// <summary>
    /// Set 30 seconds ahead after a Yes answer; images arriving before then are filed without
    /// prompting.
    /// </summary>
    private DateTimeOffset _burstAuthorizedUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// Group 1 lazily captures the base name before a trailing "(n)", "copy" (each with an optional
    /// space, underscore or hyphen) or whitespace plus digits; "report (2)" gives "report", "photo
    /// copy" gives "photo", "IMG 2" gives "IMG", while "report_2" does not match.
    /// </summary>
    private static readonly Regex DuplicateRegex = new(
 @"^(.*?)(?:[ _-]?\(\d+\)|[ _-]?copy|\s+\d+)$",
 RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Entries carry no leading dot and compare case-insensitively, which matters for the desktop
    /// cleanup where the extension is not lowercased.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
 {
  "png", "jpg", "jpeg", "webp", "heic", "gif", "svg"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
     "mp4", "mov", "mkv", "avi", "webm", "m4v"
    };

    /// <summary>
    /// Returns the action taken, or null when the file is skipped, held for the burst prompt, or
    /// matches no rule; move failures in the custom-rule, video and PDF branches propagate to the
    /// caller because they are not caught here.
    /// </summary>
    public TriageAction? ProcessFile(string sourcePath)
    {
        // Rejects blank paths, directories and files that have already disappeared.
        if (string.IsNullOrWhiteSpace(sourcePath) || Directory.Exists(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        string fileName = Path.GetFileName(sourcePath);
        // Lowercased and without the dot, so "Photo.JPG" gives "jpg" and a file with no extension
        // gives an empty string.
        string ext = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();

        // Filter out temporary archives, browser partial downloads, or hidden files
        if (fileName.StartsWith('.') ||
            fileName.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".download", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Prevent duplicate history records
        if (HistoryManager.Shared.HasProcessed(sourcePath) || HistoryManager.Shared.IsIgnored(sourcePath))
        {
            // Ignored paths include images declined at the burst prompt, so they are never filed
            // later.
            return null;
        }

        var settings = AppSettings.Shared;

        // --- 0. Smart Duplicate Cleanup (Byte-Size Match + Recycle Bin) ---
        if (settings.AutoCleanDuplicates)
        {
            // Non-null only when the name carries a copy suffix and a file with the base name and
            // same extension exists in the same folder.
            string? originalPath = DetectOriginalFile(sourcePath);
            if (originalPath is not null)
            {
                long dupSize = new FileInfo(sourcePath).Length;
                long origSize = new FileInfo(originalPath).Length;
                // Only byte length is compared, not content; if recycling fails the file falls
                // through to the remaining rules.
                if (dupSize == origSize)
                {
                    if (RecycleBinInterop.MoveToRecycleBin(sourcePath))
                    {
                        var action = TriageAction.Create(sourcePath, null, fileName, FileCategory.Duplicate, $"Moved duplicate copy to Recycle Bin (matches {Path.GetFileName(originalPath)}).");
                        Record(action, "Duplicate Cleaned", $"{fileName} moved to Recycle Bin.");
                        return action;
                    }
                }
            }
        }

        // --- 1. Custom Per-Extension Routing Rules (overrides everything else) ---
        foreach (var rule in settings.CustomRules.Where(r => r.IsEnabled))
        {
            // The first enabled rule in list order whose extension matches wins.
            if (string.Equals(rule.FileExtension, ext, StringComparison.OrdinalIgnoreCase))
            {
                string customDir = rule.DestinationPath;
                Directory.CreateDirectory(customDir);
                string customTarget = ResolveUniqueTarget(customDir, fileName);
                File.Move(sourcePath, customTarget);
                // Custom-rule moves are recorded as Document whatever the file type.
                var action = TriageAction.Create(sourcePath, customTarget, fileName, FileCategory.Document, $"Custom Rule [{rule.Name}]: Filed to {Path.GetFileName(customDir)}");
                Record(action, "Custom Rule Applied", $"{fileName} moved to {Path.GetFileName(customDir)}");
                return action;
            }
        }

        // --- 2. Installer Setup Detection & Garbage Cleaning ---
        if (settings.AutoTrashInstallers && IsInstallerFile(fileName, ext))
        {
            // Installed means a top-level folder in a Program Files location contains the name
            // left after stripping setup words.
            if (IsCorrespondingAppInstalled(fileName))
            {
                // A failed recycle falls through to the media and PDF rules.
                if (RecycleBinInterop.MoveToRecycleBin(sourcePath))
                {
                    var action = TriageAction.Create(sourcePath, null, fileName, FileCategory.Installer, "Moved installer to Recycle Bin because the application appears installed.");
                    Record(action, "Installer Cleaned", $"{fileName} moved to Recycle Bin.");
                    return action;
                }
            }
            else
            {
                // Recorded straight to history, without the event or notification, and the
                // installer stays where it is.
                var action = TriageAction.Create(sourcePath, null, fileName, FileCategory.Installer, $"Installer detected. Will clean up once matching app is installed.");
                HistoryManager.Shared.AddAction(action);
                return action;
            }
        }

        // --- Target Destination ---
        string parentDir = Path.GetFullPath(Path.GetDirectoryName(sourcePath) ?? string.Empty);
        string desktopPath = Path.GetFullPath(KnownFolders.Desktop);
        string picturesPath = Path.GetFullPath(KnownFolders.Pictures);
        string screenshotsPath = Path.GetFullPath(KnownFolders.Screenshots);
        bool isAlreadyInRoot = string.Equals(parentDir, desktopPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(parentDir, picturesPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(parentDir, screenshotsPath, StringComparison.OrdinalIgnoreCase);

        // --- Image & Media Rename + Drop-off Sorting ---
        // Up to three images within 30s are handled immediately; further arrivals
        // in that window route through one confirmation prompt.
        if (ImageExtensions.Contains(ext) && settings.AutoSortMedia && !isAlreadyInRoot)
        {
            // Example: images at 0, 5 and 10 seconds are filed at once; a fourth at 12 seconds
            // finds three timestamps, is queued and schedules the prompt; a fifth at 15 seconds
            // sees the dialog flag and is only queued.
            bool triggerBurstPrompt = false;
            var now = DateTimeOffset.UtcNow;
            lock (_lock)
            {
                _recentImageTimestamps.RemoveAll(t => (now - t).TotalSeconds > 30);
 if (now < _burstAuthorizedUntil)
  {
      // User already confirmed the current batch — file this one immediately without re-prompting.
   _recentImageTimestamps.Add(now);
 }
  else if (_isBurstDialogShowing || _recentImageTimestamps.Count >= 3)
                {
                    // Burst detected or dialog is currently open — queue and bundle into the current prompt
  _pendingBurstQueue.Add(sourcePath);
     // Only the arrival that first sets the flag schedules the prompt, so one dialog covers the
     // burst.
     triggerBurstPrompt = !_isBurstDialogShowing;
             _isBurstDialogShowing = true;
                }
  else
                {
   // Single file arrival (likely screenshot or standalone download)
                    _recentImageTimestamps.Add(now);
      }
            }

            if (triggerBurstPrompt)
            {
      // BeginInvoke returns immediately; the queued file is filed or ignored later by the prompt,
      // so null is returned now.
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => PromptBurstImageConfirmation()));
          return null;
  }

     // Catches queued arrivals that did not schedule the prompt, so their move is left to the
     // prompt handler.
     lock (_lock)
            {
  if (_pendingBurstQueue.Contains(sourcePath, StringComparer.OrdinalIgnoreCase))
                {
            return null;
                }
            }

            // Process single file or processed images from confirmed/timed-out queue directly
            return MoveAndRenameImage(sourcePath);
 }

        // --- Video Media Sorting: Downloaded Matter ---
        if (VideoExtensions.Contains(ext) && settings.AutoSortMedia && !isAlreadyInRoot)
        {
            string videosDir = Path.Combine(KnownFolders.Videos, "Downloaded Videos");
            Directory.CreateDirectory(videosDir);

// The name comes from MediaDateExtractor and is then made unique in the target folder.
string newName = MediaDateExtractor.Shared.ResolveDateName(sourcePath, "Video", "Video");
        string target = ResolveUniqueTarget(videosDir, newName);

            File.Move(sourcePath, target);
            var action = TriageAction.Create(sourcePath, target, fileName, FileCategory.Video, $"Renamed to {Path.GetFileName(target)} & filed to Videos.");
            Record(action, "Video Saved", $"Renamed to {Path.GetFileName(target)}");
            return action;
        }

        // --- Document PDF Smart Sorting ---
        if (ext == "pdf")
        {
            // Classification runs only when at least one PDF toggle is on; each toggle then gates
            // its own category.
            if (settings.AutoSortInvoices || settings.AutoSortGeneralPDFs)
            {
                var (category, suggestedName) = DocumentClassifier.Shared.AnalyzePdf(sourcePath);

                // Skip if PDF is classified as Invoice but user disabled invoice sorting
                if (category == PDFCategory.Invoice && !settings.AutoSortInvoices)
                {
 return null;
                }
                // Skip if PDF is classified as non-invoice but user disabled general PDF sorting
 if (category != PDFCategory.Invoice && !settings.AutoSortGeneralPDFs)
      {
 return null;
                }

     // The category decides the Documents subfolder.
     string folderName = category.DestinationFolder();
                string docsDir = Path.Combine(KnownFolders.Documents, folderName);
       Directory.CreateDirectory(docsDir);

// A missing suggested name keeps the original file name; the name is used as given, extension
// included.
string newName = suggestedName ?? fileName;
 
     string target = ResolveUniqueTarget(docsDir, newName);
         File.Move(sourcePath, target);

        // Invoice maps to FileCategory.Invoice and every other category to Document.
        var action = TriageAction.Create(
         sourcePath, target, fileName,
     category == PDFCategory.Invoice ? FileCategory.Invoice : FileCategory.Document,
    $"Auto-filed to Documents/{folderName} as {Path.GetFileName(target)}");
     Record(action, $"{category.DisplayName()} Filed", $"Saved to Documents/{folderName}");
   return action;
            }
        }

        // No rule matched: the file stays in place and nothing is recorded.
        return null;
    }

    /// <summary>Shallow scan of the given folders, matching all auto-sort toggles.</summary>
    public List<DryRunMatch> PreviewScan(IEnumerable<string> folderPaths)
    {
  // Nothing is moved; unlike ProcessFile there is no duplicate check, installers are tested last,
  // and a PDF is listed once either PDF toggle is on, whatever its category.
  var matches = new List<DryRunMatch>();
        var settings = AppSettings.Shared;

  foreach (string folder in folderPaths)
        {
    if (!Directory.Exists(folder)) continue;
    // As in ProcessFile, files directly in Desktop, Pictures or Screenshots are not media drop-offs.
    bool isAlreadyInRoot = new[] { KnownFolders.Desktop, KnownFolders.Pictures, KnownFolders.Screenshots }
        .Any(root => string.Equals(Path.GetFullPath(folder), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase));

    // A folder that can't be read is left out of the preview.
    try
    {
     // Top-level files only; subfolders are not descended.
     foreach (string filePath in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
    {
   string fileName = Path.GetFileName(filePath);
   string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();

      if (fileName.StartsWith('.')) continue;

          // Match settings just like ProcessFile, where an enabled custom rule overrides the rest
     var rule = settings.CustomRules.FirstOrDefault(r => r.IsEnabled && string.Equals(r.FileExtension, ext, StringComparison.OrdinalIgnoreCase));
     if (rule != null)
     {
         matches.Add(new DryRunMatch(filePath, fileName, rule.Name, rule.DestinationPath));
         continue;
     }

     if (ImageExtensions.Contains(ext) && settings.AutoSortMedia && !isAlreadyInRoot)
       {
     matches.Add(new DryRunMatch(filePath, fileName, "Image", Path.Combine("Pictures", "Downloaded Images")));
        continue;
 }

if (VideoExtensions.Contains(ext) && settings.AutoSortMedia && !isAlreadyInRoot)
     {
      matches.Add(new DryRunMatch(filePath, fileName, "Video", Path.Combine("Videos", "Downloaded Videos")));
     continue;
       }

  if (ext == "pdf" && (settings.AutoSortInvoices || settings.AutoSortGeneralPDFs))
     {
           // Each PDF is classified during preview; the suggested name is discarded.
           var (category, _) = DocumentClassifier.Shared.AnalyzePdf(filePath);
matches.Add(new DryRunMatch(filePath, fileName, category.DisplayName(), Path.Combine("Documents", category.DestinationFolder())));
continue;
  }

 if (IsInstallerFile(fileName, ext) && settings.AutoTrashInstallers)
         {
             matches.Add(new DryRunMatch(filePath, fileName, "Installer", "Recycle Bin"));
              continue;
   }
     }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
     }
        return matches;
    }

    /// <summary>Scans the Desktop for screenshot image files and moves them into the Pictures\Screenshots folder.</summary>
    public int CleanUpDesktopScreenshots()
    {
        // Returns how many files were actually moved; the Screenshots folder is created even when
        // the Desktop is missing.
        int movedCount = 0;
        string screenshotsDir = Path.Combine(KnownFolders.Pictures, "Screenshots");
        Directory.CreateDirectory(screenshotsDir);

        if (!Directory.Exists(KnownFolders.Desktop)) return 0;

        foreach (string filePath in Directory.EnumerateFiles(KnownFolders.Desktop, "*", SearchOption.TopDirectoryOnly))
        {
            // The name is lowercased for the substring tests; the extension keeps its case because
            // the set ignores case.
            string fileName = Path.GetFileName(filePath).ToLowerInvariant();
            string ext = Path.GetExtension(filePath).TrimStart('.');

            if (ImageExtensions.Contains(ext))
            {
                // Substrings match anywhere in the name, so "My Snippet.png" counts through
                // "snip".
                if (fileName.Contains("screenshot") || fileName.Contains("snip") || fileName.Contains("capture") || fileName.Contains("scherm"))
                {
  // A move that throws is skipped silently and not counted.
  string target = ResolveUniqueTarget(screenshotsDir, Path.GetFileName(filePath));
         try
                    {
                 File.Move(filePath, target);
 movedCount++;
          }
                 catch { }
   }
            }
        }
    
      // Stamped even when nothing moved, which restarts the schedule interval.
      AppSettings.Shared.LastScheduledCleanTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return movedCount;
    }

    /// <summary>Checks if scheduled background screenshots cleanup is due, and runs it.</summary>
    public void RunScheduledCleanIfDue()
    {
        // Compared in lowercase; any value other than daily or weekly disables the scheduled
        // clean.
        string freq = AppSettings.Shared.ScheduledCleanFrequency.ToLowerInvariant();
  if (freq != "daily" && freq != "weekly") return;

        // 86400 seconds is one day and 604800 is seven.
        double intervalSeconds = freq == "daily" ? 86400 : 604800;
      long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

      // Example: last clean at 1,000,000 with daily frequency becomes due at 1,086,400 or later.
      if (now - AppSettings.Shared.LastScheduledCleanTimestamp >= intervalSeconds)
    {
 CleanUpDesktopScreenshots();
     }
    }

    /// <summary>
    /// The existence check covers queued files moved or deleted while the prompt was open; any move
    /// failure returns null instead of throwing.
    /// </summary>
    private TriageAction? MoveAndRenameImage(string sourcePath)
    {
if (!File.Exists(sourcePath)) return null;
     
        string fileName = Path.GetFileName(sourcePath);
string imagesDir = Path.Combine(KnownFolders.Pictures, "Downloaded Images");
   Directory.CreateDirectory(imagesDir);

        string newName = MediaDateExtractor.Shared.ResolveDateName(sourcePath, "Photo", "Photo");
        string target = ResolveUniqueTarget(imagesDir, newName);
        
        try
        {
        File.Move(sourcePath, target);
         var action = TriageAction.Create(sourcePath, target, fileName, FileCategory.Image, $"Renamed to {Path.GetFileName(target)} & filed to Pictures.");
     Record(action, "Image Sorted", $"Saved as {Path.GetFileName(target)}");
     return action;
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs on the UI thread; MessageBox.Show blocks until answered while ProcessFile may keep
    /// queuing from other threads.
    /// </summary>
    private void PromptBurstImageConfirmation()
    {
        List<string> queueCopy;
        lock (_lock)
        {
  queueCopy = new List<string>(_pendingBurstQueue);
        }

        // An empty queue just clears the flag so the next burst can prompt again.
        if (queueCopy.Count == 0)
 {
      lock (_lock) { _isBurstDialogShowing = false; }
            return;
 }

   var result = System.Windows.MessageBox.Show(
   $"{queueCopy.Count} more images arrived within 30 seconds.\n\nMove and rename them to Pictures\\Downloaded Images?",
   "EltaZa — Burst Images Detected",
 System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        lock (_lock)
        {
  // Files queued while the dialog was open are taken too, so the answer covers the whole burst
  // before the queue is cleared.
  queueCopy = new List<string>(_pendingBurstQueue);
  _pendingBurstQueue.Clear();
            _isBurstDialogShowing = false;

    if (result == System.Windows.MessageBoxResult.Yes)
    {
        // Yes opens a 30-second window in which further images are filed without asking.
        _burstAuthorizedUntil = DateTimeOffset.UtcNow.AddSeconds(30);
            }
        }

  // Moves happen outside the lock, so ProcessFile is not held up by file operations.
  if (result == System.Windows.MessageBoxResult.Yes)
        {
            foreach (string filePath in queueCopy)
    {
MoveAndRenameImage(filePath);
  }
        }
      else
 {
            // No marks each queued path ignored, so ProcessFile's history check skips it from then
            // on.
            foreach (string filePath in queueCopy)
 {
     HistoryManager.Shared.Ignore(filePath);
     }
        }
    }

    /// <summary>
    /// Writes history first, then raises ActionRecorded, then the notification if enabled.
    /// </summary>
    private void Record(TriageAction action, string title, string body)
    {
        HistoryManager.Shared.AddAction(action);
        ActionRecorded?.Invoke(action);
        
        if (AppSettings.Shared.EnableNotifications)
        {
            NotificationRequested?.Invoke(title, body);
        }
    }

    /// <summary>
    /// MSI and MSIX packages always count; an exe counts only if its lowercased name contains
    /// "setup" or "install", so "AppSetup.exe" is true and "app.exe" is false.
    /// </summary>
    private static bool IsInstallerFile(string fileName, string ext)
    {
        if (ext is "msi" or "msix" or "msixbundle")
        {
            return true;
        }

        if (ext == "exe")
        {
            var lower = fileName.ToLowerInvariant();
            return lower.Contains("setup") || lower.Contains("installer") || lower.Contains("install");
        }

        return false;
    }

    /// <summary>
    /// Example: "MyApp_Installer.exe" loses "Installer" to give "MyApp_", which the trim reduces to
    /// "MyApp"; "-Setup" is removed before "Setup" so its hyphen goes too.
    /// </summary>
    private static bool IsCorrespondingAppInstalled(string installerFileName)
    {
        // Guess app name from installer file name (removing "-Setup", "_Installer", etc.)
        string appName = Path.GetFileNameWithoutExtension(installerFileName)
            .Replace("-Setup", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_Setup", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Setup", "", StringComparison.OrdinalIgnoreCase)
            .Replace("-Installer", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Installer", "", StringComparison.OrdinalIgnoreCase)
            .Trim(' ', '-', '_');

        // A stripped name shorter than three characters counts as not installed.
        if (appName.Length < 3) return false;

        // Look in common Program Files folders
        string[] searchPaths = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
        };

        foreach (var path in searchPaths)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                try
                {
                    // The wildcard matches the name anywhere in a top-level folder name; an
                    // exception while listing moves on to the next location.
                    if (Directory.EnumerateDirectories(path, "*" + appName + "*", SearchOption.TopDirectoryOnly).Any())
                    {
                        return true;
                    }
                }
                catch { }
            }
        }

        return false;
    }

    /// <summary>
    /// Example: "C:\D\report (2).pdf" returns "C:\D\report.pdf" if that file exists; the extension
    /// must be identical.
    /// </summary>
    private static string? DetectOriginalFile(string duplicatePath)
    {
        string fileName = Path.GetFileNameWithoutExtension(duplicatePath);
        string ext = Path.GetExtension(duplicatePath);
        string? parent = Path.GetDirectoryName(duplicatePath);
        if (string.IsNullOrEmpty(parent)) return null;

        var m = DuplicateRegex.Match(fileName);
        if (!m.Success) return null;

        string baseName = m.Groups[1].Value.Trim();
        // A name that is only a suffix, such as "(1)", leaves an empty base and returns null.
        if (string.IsNullOrEmpty(baseName)) return null;

        string candidate = Path.Combine(parent, baseName + ext);
        if (File.Exists(candidate) && !string.Equals(candidate, duplicatePath, StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }

        return null;
    }

    /// <summary>
    /// Example: if "a.png" exists the result is "a_1.png", then "a_2.png", and so on until a free
    /// name is found.
    /// </summary>
    private static string ResolveUniqueTarget(string folder, string fileName)
    {
        string target = Path.Combine(folder, fileName);
        if (!File.Exists(target)) return target;

        string stem = Path.GetFileNameWithoutExtension(fileName);
        string ext  = Path.GetExtension(fileName);
        int attempt = 1;
        while (File.Exists(target))
        {
            target = Path.Combine(folder, $"{stem}_{attempt}{ext}");
            attempt++;
        }
        return target;
    }
}
