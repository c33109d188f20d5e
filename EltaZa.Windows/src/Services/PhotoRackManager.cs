/*
 * Keeps one shared, persisted rack of captured images and copied-text swatches in an observable
 * collection the UI can bind to. Adders for files, clipboard bitmaps and text run on the WPF
 * dispatcher, skip or merge duplicates among active items, insert new items at the front, trim by
 * age and count, rewrite rack.json and raise RackChanged. Removing only flags items as in the
 * basket and pushes the batch on an undo stack, so UndoLastRemoval can flag them back. The
 * constructor loads the saved rack before any handler can subscribe, so loading raises no events.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EltaZa.Core.Services;

namespace EltaZa.Windows.Services;

public sealed class PhotoRackManager
{
    /// <summary>
    /// The single instance; the private constructor runs once, creating the data folder and loading
    /// rack.json.
    /// </summary>
    public static readonly PhotoRackManager Shared = new();
    /// <summary>
    /// Holds active and basket items together, so most queries filter on IsInBasket; adds insert at
    /// index 0, so without moves the end holds the oldest insertions.
    /// </summary>
    public ObservableCollection<RackPhotoItem> Items { get; } = new();
    public event Action? RackChanged;
    public event Action? ScreenshotAutoPopRequested;

    private readonly string _persistPath;
    /// <summary>
    /// Each entry is one removal batch holding the same item objects as Items, so popping restores
    /// exactly that batch.
    /// </summary>
    private readonly Stack<List<RackPhotoItem>> _undoStack = new();

    private PhotoRackManager()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaZa");
        Directory.CreateDirectory(dir);
        _persistPath = Path.Combine(dir, "rack.json");
        Load();
    }

    public void AddPhotoFromFile(string filePath, bool autoPop = true)
    {
        if (!File.Exists(filePath)) return;
        // With no Application.Current the add is skipped silently; Invoke blocks the caller until
        // the work is done.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // A path already held by an active item is ignored, compared case-insensitively;
            // basket items with that path do not block, so a removed capture can be added again.
            if (Items.Any(i => string.Equals(i.FilePath, filePath, StringComparison.OrdinalIgnoreCase) && !i.IsInBasket)) return;

            var thumbnail = LoadThumbnail(filePath);
            // The fingerprint comes from the 220-pixel-wide thumbnail, so its size prefix is the
            // thumbnail's, e.g. "220x110:" for a 1920x960 file.
            var fingerprint = thumbnail is not null ? ComputeFingerprint(thumbnail) : null;
            if (fingerprint is not null)
            {
                // An active item with the same image content is retargeted to the new path in
                // place, keeping its position, pin and id; no new item, trimming or auto-pop
                // follows.
                var existingActive = Items.FirstOrDefault(i => !i.IsInBasket && string.Equals(i.ImageFingerprint, fingerprint, StringComparison.Ordinal));
                if (existingActive is not null)
                {
                    existingActive.FilePath = filePath;
                    existingActive.Thumbnail = thumbnail;
                    Save();
                    RackChanged?.Invoke();
                    return;
                }
            }

            Items.Insert(0, new RackPhotoItem
            {
                FilePath = filePath,
                CreatedAt = DateTimeOffset.UtcNow,
                Thumbnail = thumbnail,
                ImageFingerprint = fingerprint
            });
            // Trimming runs before Save so the persisted rack is already within the limits.
            ApplyLimits();
            Save();
            RackChanged?.Invoke();
            // Auto-pop needs both the caller's flag and the setting, and only fires for a newly
            // inserted item.
            if (autoPop && AppSettings.Shared.AutoPopRackOnScreenshot)
                ScreenshotAutoPopRequested?.Invoke();
        });
    }

    public void AddClipboardBitmap(BitmapSource bitmap)
    {
        // Computed on the calling thread before dispatching; if it fails it is null and the
        // duplicate check below is skipped, so the bitmap is always added.
        var fingerprint = ComputeFingerprint(bitmap);
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (fingerprint is not null)
            {
                var exists = Items.Any(i => !i.IsInBasket && string.Equals(i.ImageFingerprint, fingerprint, StringComparison.Ordinal));
                if (exists) return;
            }

            // The bitmap is written to a PNG first because items refer to images by path; if
            // writing fails nothing is added.
            var saved = SaveClipboardBitmap(bitmap);
            if (saved == null) return;
            Items.Insert(0, new RackPhotoItem
            {
                FilePath = saved,
                CreatedAt = DateTimeOffset.UtcNow,
                Thumbnail = LoadThumbnail(saved),
                ImageFingerprint = fingerprint
            });
            ApplyLimits();
            Save();
            RackChanged?.Invoke();
            if (AppSettings.Shared.AutoPopRackOnScreenshot)
                ScreenshotAutoPopRequested?.Invoke();
        });
    }

    public void AddCopiedText(string text)
    {
        // Example: with RackCopiedTextMaxLetters 5, "  Hello world " trims to "Hello world" and
        // previews as "Hello…".
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return;
        var maxLetters = AppSettings.Shared.RackCopiedTextMaxLetters;
        var preview = trimmed.Length > maxLetters ? trimmed[..maxLetters] + "…" : trimmed;

        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Duplicates are matched on the full trimmed text, not the shortened preview.
            if (Items.Any(i => !i.IsInBasket && string.Equals(i.CopiedText, trimmed, StringComparison.Ordinal))) return;
            // Each text gets its own new PNG; exceptions from rendering are not caught here and
            // reach the caller through Invoke.
            var swatchPath = RenderTextSwatchPng(preview);
            Items.Insert(0, new RackPhotoItem
            {
                FilePath = swatchPath,
                CopiedText = trimmed,
                CreatedAt = DateTimeOffset.UtcNow,
                Thumbnail = LoadThumbnail(swatchPath)
            });
            ApplyLimits();
            Save();
            RackChanged?.Invoke();
        });
    }

    public void CopyItemToClipboard(RackPhotoItem item)
    {
        // Suppression is requested before the clipboard is written so it is already in place when
        // the clipboard changes.
        ScreenshotCopyService.SuppressClipboardCapture(2.5);
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Clipboard calls can throw when another process holds the clipboard; such failures
            // are ignored.
            try
            {
                // Text items put only their text on the clipboard, never their swatch image.
                if (item.CopiedText is not null) { Clipboard.SetText(item.CopiedText); return; }
                if (!File.Exists(item.FilePath)) return;
                // Image items are offered both as a file drop and as a bitmap, so targets
                // accepting either format can paste them.
                var data = new DataObject();
                data.SetFileDropList(new System.Collections.Specialized.StringCollection { item.FilePath });
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file now, so the file is not held open by the clipboard
                // image.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(item.FilePath);
                image.EndInit();
                image.Freeze();
                data.SetImage(image);
                // Passing true asks the clipboard to keep the data after this process exits.
                Clipboard.SetDataObject(data, true);
            }
            catch { }
        });
    }

    public void CopyFilePathToClipboard(RackPhotoItem item)
    {
        if (string.IsNullOrEmpty(item.FilePath)) return;
        ScreenshotCopyService.SuppressClipboardCapture(1.5);
        // Not dispatched, so the caller must already be on an STA thread as the WPF Clipboard
        // requires.
        try { Clipboard.SetText(item.FilePath); } catch { }
    }

    public void UpdateItemFile(Guid id, string newPath)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item == null || !File.Exists(newPath)) return;
        item.FilePath = newPath;
        var thumb = LoadThumbnail(newPath);
        item.Thumbnail = thumb;
        // If the new file yields no thumbnail, the old fingerprint stays; basket items can be
        // updated too, and no duplicate check runs.
        if (thumb is not null) item.ImageFingerprint = ComputeFingerprint(thumb);
        Save();
        RackChanged?.Invoke();
    }

    public void TogglePin(Guid id)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item == null) return;
        item.IsPinned = !item.IsPinned;
        Save();
        RackChanged?.Invoke();
    }

    /// <summary>
    /// Selection is not persisted: there is no Save here and PersistedRackEntry has no selection
    /// field.
    /// </summary>
    public void ToggleSelection(Guid id)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item == null) return;
        item.IsSelected = !item.IsSelected;
        RackChanged?.Invoke();
    }

    /// <summary>
    /// Offsets count active slots only. Example: Items [A, B(basket), C, D], MoveItem(A, +1):
    /// active [A, C, D], target C at full index 2, Move(0, 2) gives [B, C, A, D].
    /// </summary>
    public void MoveItem(Guid id, int slotOffset)
    {
        if (slotOffset == 0) return;
        var activeItems = Items.Where(i => !i.IsInBasket).ToList();
        var fromActive = activeItems.FindIndex(i => i.Id == id);
        if (fromActive < 0) return;
        // Offsets past either end clamp to the first or last active slot; Count is at least 1 here
        // since the item was found.
        var toActive = Math.Clamp(fromActive + slotOffset, 0, activeItems.Count - 1);
        if (toActive == fromActive) return;

        var source = activeItems[fromActive];
        var target = activeItems[toActive];
        var fromAll = Items.IndexOf(source);
        var toAll = Items.IndexOf(target);
        if (fromAll < 0 || toAll < 0 || fromAll == toAll) return;
        Items.Move(fromAll, toAll);
        Save();
        RackChanged?.Invoke();
    }

    public void SelectAll()
    {
        // Only active items become selected; ClearSelection below clears basket items too.
        foreach (var item in Items.Where(i => !i.IsInBasket))
            item.IsSelected = true;
        RackChanged?.Invoke();
    }

    public void ClearSelection()
    {
        foreach (var item in Items) item.IsSelected = false;
        RackChanged?.Invoke();
    }

    public void MoveAllToBasket()
    {
        var active = Items.Where(i => !i.IsInBasket).ToList();
        // Empty batches are not pushed, so an undo never pops a batch with nothing in it.
        if (active.Count == 0) return;
        _undoStack.Push(active);
        foreach (var item in active) { item.IsInBasket = true; item.IsSelected = false; }
        Save();
        RackChanged?.Invoke();
    }

    public void RemoveItems(IEnumerable<Guid> ids)
    {
        // Unknown ids are ignored; items already in the basket are still included in the pushed
        // batch.
        var idSet = new HashSet<Guid>(ids);
        var toRemove = Items.Where(i => idSet.Contains(i.Id)).ToList();
        if (toRemove.Count == 0) return;
        _undoStack.Push(toRemove);
        foreach (var item in toRemove) { item.IsInBasket = true; item.IsSelected = false; }
        Save();
        RackChanged?.Invoke();
    }

    public void UndoLastRemoval()
    {
        if (_undoStack.Count == 0) return;
        // Items trimmed out of Items meanwhile are reinserted at the front; items still present
        // keep their place. No limits are applied, so the rack can exceed RackMaxHangers until the
        // next add.
        foreach (var item in _undoStack.Pop())
        {
            item.IsInBasket = false;
            if (!Items.Contains(item)) Items.Insert(0, item);
        }
        Save();
        RackChanged?.Invoke();
    }

    public async Task<string> ExtractTextWithWinRtOcrAsync(string imagePath)
    {
        try
        {
            if (!File.Exists(imagePath)) return string.Empty;
            // The script loads the WinRT imaging and OCR types, awaits their async calls through a
            // generic AsTask, decodes the image, tries the user's profile languages then en-US,
            // and writes the text as UTF-8; with no engine it prints nothing and the result is
            // empty.
            var script =
                "$ErrorActionPreference = 'Stop'\n" +
                "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n" +
                "$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]\n" +
                "function Await($op, $t) {\n" +
                "    $m = $asTaskGeneric.MakeGenericMethod($t)\n" +
                "    $m.Invoke($null, @($op)).GetAwaiter().GetResult()\n" +
                "}\n" +
                "[void][Windows.Storage.StorageFile,Windows.Storage,ContentType=WindowsRuntime]\n" +
                "[void][Windows.Graphics.Imaging.BitmapDecoder,Windows.Graphics.Imaging,ContentType=WindowsRuntime]\n" +
                "[void][Windows.Media.Ocr.OcrEngine,Windows.Media.Ocr,ContentType=WindowsRuntime]\n" +
                "$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($env:ELTAZA_OCR_PATH)) ([Windows.Storage.StorageFile])\n" +
                "$stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])\n" +
                "$decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])\n" +
                "$bmp = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])\n" +
                "$engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()\n" +
                "if ($null -eq $engine) {\n" +
                "    [void][Windows.Globalization.Language,Windows.Globalization,ContentType=WindowsRuntime]\n" +
                "    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage([Windows.Globalization.Language]::new('en-US'))\n" +
                "}\n" +
                "if ($null -ne $engine) {\n" +
                "    $res = Await ($engine.RecognizeAsync($bmp)) ([Windows.Media.Ocr.OcrResult])\n" +
                "    [Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" +
                "    Write-Output $res.Text\n" +
                "}";
            // -EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The image path travels in an environment variable, so quotes or other characters in
            // it never become part of the script text.
            psi.Environment["ELTAZA_OCR_PATH"] = imagePath;
            using var proc = Process.Start(psi);
            if (proc == null) return string.Empty;
            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // stall the child while this method waits.
            var output = await proc.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await proc.WaitForExitAsync().ConfigureAwait(false);
            return output.Trim();
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Age trimming runs only when RackRetentionMinutes is at most RackLongestRetentionMinutes;
    /// with 60, every unpinned item created over 60 minutes ago is removed, basket items included.
    /// The count cap then drops unpinned active items from the end: with a cap of 3 and 5 such
    /// items, the last two go. Removed items leave Items entirely; their files stay on disk.
    /// </summary>
    private void ApplyLimits()
    {
        var retentionMinutes = AppSettings.Shared.RackRetentionMinutes;
        if (retentionMinutes <= AppSettings.RackLongestRetentionMinutes)
        {
            var cutoff = DateTimeOffset.UtcNow.AddMinutes(-retentionMinutes);
            for (var i = Items.Count - 1; i >= 0; i--)
                if (!Items[i].IsPinned && Items[i].CreatedAt < cutoff)
                    Items.RemoveAt(i);
        }
        var max = AppSettings.Shared.RackMaxHangers;
        while (Items.Count(i => !i.IsPinned && !i.IsInBasket) > max)
        {
            var last = Items.LastOrDefault(i => !i.IsPinned && !i.IsInBasket);
            if (last == null) break;
            Items.Remove(last);
        }
    }

    private static string? ComputeFingerprint(BitmapSource source)
    {
        try
        {
            // Math.Max keeps a zero width or height from dividing by zero.
            var scaleX = 16d / Math.Max(1, source.PixelWidth);
            var scaleY = 16d / Math.Max(1, source.PixelHeight);
            var transform = new FormatConvertedBitmap(new TransformedBitmap(source, new ScaleTransform(scaleX, scaleY)), PixelFormats.Gray8, null, 0);
            var pixels = new byte[16 * 16];
            transform.CopyPixels(pixels, 16, 0);
            var sb = new StringBuilder(pixels.Length);
            // Each gray byte keeps its top 4 bits as one hex digit, e.g. 200 becomes 12, "C", so
            // small brightness differences within one 16-level band still match.
            foreach (var b in pixels) sb.Append((b >> 4).ToString("X"));
            // The size prefix separates images whose coarse 16x16 pattern agrees but whose pixel
            // sizes differ.
            return $"{source.PixelWidth}x{source.PixelHeight}:{sb}";
        }
        catch { return null; }
    }

    private static string? SaveClipboardBitmap(BitmapSource bitmap)
    {
        try
        {
            var saveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaZa", "Snips");
            Directory.CreateDirectory(saveDir);
            // Names use local time to the millisecond under the Snips folder.
            var path = Path.Combine(saveDir, $"Snip_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.png");
            using var stream = File.Create(path);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            return path;
        }
        catch { return null; }
    }

    private static BitmapSource? LoadThumbnail(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // Decoding at width 220 with no height set keeps the aspect ratio and limits memory; a
            // missing or unreadable file returns null.
            bmp.DecodePixelWidth = 220;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private static string RenderTextSwatchPng(string previewText)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaZa", "TextSwatches");
        Directory.CreateDirectory(dir);
        var outPath = Path.Combine(dir, $"Text_{Guid.NewGuid():N}.png");
        const int size = 220;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // A dark 220x220 rounded tile; the 16-pixel text inset matches MaxTextWidth and
            // MaxTextHeight of size minus 32, and text beyond that box is cut off.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(18, 20, 26)), new Pen(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), 1), new Rect(0, 0, size, size), 18, 18);
            var text = new FormattedText(previewText, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 17, Brushes.White, 1.0)
            {
                MaxTextWidth = size - 32,
                MaxTextHeight = size - 32
            };
            dc.DrawText(text, new Point(16, 16));
        }
        // At 96 DPI one unit is one pixel, so the PNG is exactly 220x220.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        using var stream = File.Create(outPath);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        encoder.Save(stream);
        return outPath;
    }

    private void Save()
    {
        try
        {
            // The whole list is rewritten, basket items included; thumbnails and selection are not
            // stored, and write failures are ignored, leaving the old file.
            var data = Items.Select(i => new PersistedRackEntry(i.Id, i.FilePath, i.CreatedAt, i.IsPinned, i.IsInBasket, i.CopiedText, i.ImageFingerprint)).ToList();
            File.WriteAllText(_persistPath, JsonSerializer.Serialize(data));
        }
        catch { }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_persistPath)) return;
            var entries = JsonSerializer.Deserialize<List<PersistedRackEntry>>(File.ReadAllText(_persistPath)) ?? [];
            foreach (var e in entries)
            {
                // Entries whose file no longer exists are dropped; fingerprints missing from older
                // files are recomputed from the thumbnail. Limits are not applied and no event is
                // raised.
                if (!File.Exists(e.FilePath)) continue;
                var thumbnail = LoadThumbnail(e.FilePath);
                Items.Add(new RackPhotoItem
                {
                    Id = e.Id, FilePath = e.FilePath, CreatedAt = e.CreatedAt,
                    IsPinned = e.IsPinned, IsInBasket = e.IsInBasket,
                    CopiedText = e.CopiedText,
                    ImageFingerprint = e.ImageFingerprint ?? (thumbnail is not null ? ComputeFingerprint(thumbnail) : null),
                    Thumbnail = thumbnail
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// The property names are the JSON keys in rack.json, so renaming one stops older files from
    /// filling that field.
    /// </summary>
    private sealed record PersistedRackEntry(
        Guid Id,
        string FilePath,
        DateTimeOffset CreatedAt,
        bool IsPinned,
        bool IsInBasket,
        string? CopiedText,
        string? ImageFingerprint);
}
