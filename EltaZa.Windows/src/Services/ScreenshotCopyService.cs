using System.Windows;
using System.Windows.Media.Imaging;
using EltaZa.Core.Services;

namespace EltaZa.Windows.Services;

/// <summary>
/// Considers files in the configured screenshot folder and, when a fresh screenshot
/// lands, copies it to the clipboard with a short stabilization retry. Also hangs
/// arbitrary clipboard captures (image / text / file drops) on the rack.
/// </summary>
public sealed class ScreenshotCopyService
{
    /// <summary>
    /// Extensions match case-insensitively, so ".PNG" and ".png" are both accepted.
    /// </summary>
    private static readonly HashSet<string> SupportedExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tiff"
    };

    /// <summary>
    /// Static and shared by every instance; MinValue means nothing is suppressed until
    /// SuppressClipboardCapture is called.
    /// </summary>
    private static DateTimeOffset _suppressClipboardUntil = DateTimeOffset.MinValue;

    public static void SuppressClipboardCapture(double seconds = 2.0)
    {
        _suppressClipboardUntil = DateTimeOffset.UtcNow.AddSeconds(seconds);
    }

    private readonly string _directory;
    private readonly DateTimeOffset _startedAt;
    private readonly Action<string> _copyCallback;

    private uint _lastClipboardSeq;
    private readonly object _lock = new();
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _copied = new(StringComparer.OrdinalIgnoreCase);

    public ScreenshotCopyService(
        string? directory = null,
        DateTimeOffset? startedAt = null,
        Action<string>? copyCallback = null)
    {
        // Trailing separators are trimmed so the folder compares equal to Path.GetDirectoryName
        // output in Consider.
        _directory = Path.GetFullPath(directory ?? KnownFolders.Screenshots)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _startedAt = startedAt ?? DateTimeOffset.UtcNow;
        _copyCallback = copyCallback ?? CopyFileToClipboardAndHangOnRack;
    }

    /// <summary>
    /// Returns true when the path is in the screenshot folder and is now being handled or is
    /// already in flight; returns false for other folders, unsupported extensions, or existing
    /// files not already pending.
    /// </summary>
    public bool Consider(string filePath, bool isNewFile, Action? completion = null)
    {
        var fullPath = Path.GetFullPath(filePath);
        var dir = Path.GetDirectoryName(fullPath)?.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var ext = Path.GetExtension(fullPath);

        if (!string.Equals(dir, _directory, StringComparison.OrdinalIgnoreCase)
            || !SupportedExts.Contains(ext))
        {
            return false;
        }

        lock (_lock)
        {
            // A second event for a path already in flight is absorbed here, so only one retry loop
            // runs per file.
            if (_pending.Contains(fullPath)) return true;
            if (!isNewFile) return false;
            _pending.Add(fullPath);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Retry for a short while so renames and async writes can settle.
                for (var attempt = 0; attempt < 20; attempt++)
                {
                    var fresh = GetFreshScreenshotCreationDate(fullPath, _startedAt, DateTimeOffset.UtcNow);
                    if (fresh is { } stamp)
                    {
                        bool already;
                        lock (_lock)
                        {
                            PruneOldEntries();
                            // A repeat event for the same path and creation stamp is skipped; a
                            // recreated file with a new stamp is copied again.
                            already = _copied.TryGetValue(fullPath, out var existing) && existing == stamp;
                            if (!already) _copied[fullPath] = stamp;
                        }

                        // The callback runs outside the lock because it may block on the UI
                        // dispatcher.
                        if (!already) _copyCallback(fullPath);
                        return;
                    }

                    if (attempt < 19)
                    {
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Completion runs before the path leaves _pending, so a new event for that path
                // during completion still counts as in flight.
                completion?.Invoke();
                lock (_lock)
                {
                    _pending.Remove(fullPath);
                }
            }
        });

        return true;
    }

    /// <summary>
    /// Returns the creation time only for an existing file created after startedAt and at most 10
    /// seconds before now, with no Zone.Identifier stream; otherwise null.
    /// </summary>
    public static DateTimeOffset? GetFreshScreenshotCreationDate(
        string filePath,
        DateTimeOffset startedAt,
        DateTimeOffset now,
        Func<string, bool>? zoneChecker = null)
    {
        if (!File.Exists(filePath)) return null;

        var info = new FileInfo(filePath);
        // File.CreationTimeUtc is the file-system creation stamp.
        var fileCreatedAt = new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero);
        if (fileCreatedAt < startedAt) return null;

        var age = (now - fileCreatedAt).TotalSeconds;
        // A negative age covers creation stamps later than now, such as clock skew.
        if (age < 0 || age > 10.0) return null;

        var check = zoneChecker ?? Win32Interop.HasZoneIdentifierStream;
        if (check(filePath)) return null;

        return fileCreatedAt;
    }

    public void HandleClipboardUpdate()
    {
        // Armed by clicking a rack tile so the clipboard write EltaZa performs doesn't
        // also hang the image back on top of the rack as a fresh "picture" copy.
        if (DateTimeOffset.UtcNow < _suppressClipboardUntil) return;

        // Coalesce: SystemEvents.ClipboardUpdate can fire twice for one write.
        var seq = Win32Interop.GetClipboardSequenceNumber();
        lock (_lock)
        {
            // A sequence number of zero never counts as a duplicate, so every such event is
            // processed.
            if (seq != 0 && seq == _lastClipboardSeq) return;
            _lastClipboardSeq = seq;
        }

        // Clipboard must be read on an STA thread; marshal to the dispatcher.
        var app = System.Windows.Application.Current;
        if (app is null) return;

        app.Dispatcher.BeginInvoke(() =>
        {
            // The window is checked again because it may have been armed between queueing and
            // running this callback.
            if (DateTimeOffset.UtcNow < _suppressClipboardUntil) return;
            try
            {
                // A copied FILE (Ctrl+C on a file in Explorer). Check this BEFORE image:
                // Explorer also places a file *icon* on the clipboard, which would otherwise
                // hang a junk preview instead of the actual file.
                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList();
                    if (files is { Count: > 0 })
                    {
                        foreach (var f in files)
                        {
                            if (!string.IsNullOrEmpty(f)
                                && File.Exists(f)
                                && SupportedExts.Contains(Path.GetExtension(f)))
                            {
                                PhotoRackManager.Shared.AddPhotoFromFile(f, false);
                            }
                        }
                        // A file drop list ends handling even when no entry is a supported image,
                        // so Explorer's icon bitmap is never added.
                        return;
                    }
                }

                if (Clipboard.ContainsImage())
                {
                    var image = Clipboard.GetImage();
                    if (image is null) return;
                    PhotoRackManager.Shared.AddClipboardBitmap(image);
                }
                else if (AppSettings.Shared.HangCopiedTextOnRack && Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        PhotoRackManager.Shared.AddCopiedText(text);
                    }
                }
            }
            catch
            {
                // Clipboard can be transiently locked by another process; skip this tick.
            }
        });
    }

    private void PruneOldEntries()
    {
        // Entries older than 60 seconds are dropped, which keeps the dedup map small; a later
        // event for the same file is then copied again.
        var cutoff = DateTimeOffset.UtcNow.AddSeconds(-60.0);
        var stale = new List<string>();
        foreach (var kv in _copied)
        {
            if (kv.Value < cutoff) stale.Add(kv.Key);
        }
        foreach (var k in stale) _copied.Remove(k);
    }

    private void CopyFileToClipboardAndHangOnRack(string filePath)
    {
        if (!AppSettings.Shared.AutoCopyLastImageToClipboard)
        {
            // Even when auto-copy is off, screenshots still become the Rack's "last item".
            PhotoRackManager.Shared.AddPhotoFromFile(filePath, true);
            return;
        }

        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            try
            {
                // Armed before the write so the resulting clipboard event is ignored for 2.5
                // seconds.
                SuppressClipboardCapture(2.5);

                // Build an Explorer-compatible DataObject with both the CF_HDROP file path
                // and a decoded bitmap, so Word/Outlook/Paint all receive the picture.
                var dataObject = new DataObject();
                var files = new System.Collections.Specialized.StringCollection { filePath };
                dataObject.SetFileDropList(files);

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file now, so the bitmap does not keep the screenshot file
                // open.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(filePath);
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than this
                // dispatcher.
                bitmap.Freeze();
                dataObject.SetImage(bitmap);

                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(dataObject, true);

                // Note the post-write sequence number so the resulting clipboard event is
                // not re-processed as a copy and duplicated on the Rack.
                _lastClipboardSeq = Win32Interop.GetClipboardSequenceNumber();
            }
            catch
            {
                // Fall through — never throw out of the screenshot handler.
            }

            // The screenshot hangs on the Rack even when the clipboard was busy.
            PhotoRackManager.Shared.AddPhotoFromFile(filePath, true);
        });
    }
}
