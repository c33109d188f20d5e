/*
 * Holds one shared list of loaded file paths and feeds it to four tool panels: rename preview and
 * apply, metadata inspection and editing, Takeout sidecar matching, and image, data and PDF
 * conversion. Files come from the constructor, drag and drop, or the file and folder dialogs. All
 * of these go through AddPaths, which skips duplicates ignoring case and records a last folder,
 * then RefreshAllViews rebuilds the grids. Panel switching and refreshes do nothing until the
 * window is loaded, so the Loaded handler does the first layout and refresh. Handlers that change
 * files on disk then refresh a grid or rebuild the list from the last folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EltaZa.Core.Services;
using EltaZa.Windows.Services;

namespace EltaZa.Windows.Views
{
    public partial class StudioWindow : Window
    {
        /// <summary>
        /// Paths the tools act on, in the order they were added, with no duplicates ignoring case.
        /// The list is rewritten after rename, undo and redo.
        /// </summary>
        private readonly List<string> _loadedFiles = new List<string>();
        /// <summary>
        /// Folder used for Takeout rescans, undo and redo reloads, and the Explorer start point.
        /// The first file sets it only when it is null. Any added folder or scanned Takeout folder
        /// replaces it, and clearing files does not reset it.
        /// </summary>
        private string? _lastFolderPath;

        // Managers
        private readonly PowerRenameEngine _magicEngine = new PowerRenameEngine();
        /// <summary>
        /// Result of the most recent Takeout scan. OnRunTakeoutFixClick refuses to run while it is
        /// empty.
        /// </summary>
        private List<TakeoutMatchResult> _takeoutMatches = new List<TakeoutMatchResult>();

        /// <summary>
        /// Paths given here are added before the window is loaded, so AddPaths updates the summary
        /// text but RefreshAllViews returns early. The Loaded handler does the first refresh.
        /// </summary>
        public StudioWindow(StudioTab initialTab = StudioTab.MagicRename, IEnumerable<string>? initialFiles = null)
        {
            InitializeComponent();

            // Runs once the native window handle exists. If the backdrop is applied, a dark brush
            // with alpha 145 of 255 replaces the background so the effect shows through.
            this.SourceInitialized += (_, _) =>
            {
                if (Win32Interop.ApplyWindows11Backdrop(this, darkMode: false))
                {
                    this.Background = new SolidColorBrush(Color.FromArgb(145, 13, 15, 23));
                }
            };

            // OnStudioTabChanged and RefreshAllViews both return early before IsLoaded is true.
            // Calling them here shows the panel for the tab checked in the constructor and fills
            // the grids.
            this.Loaded += (_, _) =>
            {
                OnStudioTabChanged(this, new RoutedEventArgs());
                RefreshAllViews();
            };

            if (initialFiles != null)
            {
                AddPaths(initialFiles);
            }

            // OnStudioTabChanged returns early before load, so the panel for this choice is shown
            // by the Loaded handler. Unknown values fall back to Magic Rename.
            switch (initialTab)
            {
                case StudioTab.Metadata: TabMetadata.IsChecked = true; break;
                case StudioTab.Takeout: TabTakeout.IsChecked = true; break;
                case StudioTab.Converter: TabConverter.IsChecked = true; break;
                default: TabMagicRename.IsChecked = true; break;
            }
        }

        /// <summary>
        /// Unlike the constructor, an unrecognized value leaves the current tab checked.
        /// </summary>
        public void SelectTab(StudioTab tab)
        {
            switch (tab)
            {
                case StudioTab.MagicRename: TabMagicRename.IsChecked = true; break;
                case StudioTab.Metadata: TabMetadata.IsChecked = true; break;
                case StudioTab.Takeout: TabTakeout.IsChecked = true; break;
                case StudioTab.Converter: TabConverter.IsChecked = true; break;
            }
        }

        /// <summary>
        /// A file path is added once. A directory adds only its top-level files, with no recursion.
        /// Paths that are neither are ignored. Example: adding C:\a\x.jpg and then folder C:\b sets
        /// _lastFolderPath to C:\a first, then to C:\b.
        /// </summary>
        public void AddPaths(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                if (File.Exists(path))
                {
                    // The ignore-case check treats C:\A.jpg and c:\a.jpg as the same file, so only
                    // the first spelling is kept.
                    if (!_loadedFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        _loadedFiles.Add(path);
                    }
                    // A file sets the folder only when none is known yet, while a directory always
                    // replaces it.
                    if (_lastFolderPath == null) _lastFolderPath = Path.GetDirectoryName(path);
                }
                else if (Directory.Exists(path))
                {
                    _lastFolderPath = path;
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
                    {
                        if (!_loadedFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                        {
                            _loadedFiles.Add(file);
                        }
                    }
                }
            }

            // The count covers the whole list, not just this call's additions.
            LoadedSummaryText.Text = $"{_loadedFiles.Count} file(s) loaded" + (_lastFolderPath != null ? $" (folder: {_lastFolderPath})" : "");
            RefreshAllViews();
        }

        /// <summary>
        /// Each refresh rescans the last folder for Takeout pairs, so any change to the file list
        /// also replaces _takeoutMatches and the Takeout grid.
        /// </summary>
        private void RefreshAllViews()
        {
            if (!this.IsLoaded) return;
            
            RefreshMagicRenamePreview();
            RefreshMetadataGrid();
            if (!string.IsNullOrEmpty(_lastFolderPath) && Directory.Exists(_lastFolderPath))
            {
                LoadTakeoutFromFolder(_lastFolderPath);
            }
        }

        private void OnStudioTabChanged(object sender, RoutedEventArgs e)
        {
            // Exactly one panel ends up visible. If no tab is checked, the Converter panel is the
            // one that fades in.
            if (!this.IsLoaded) return;

            PanelMagicRename.Visibility = TabMagicRename.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelMetadata.Visibility = TabMetadata.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelTakeout.Visibility = TabTakeout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelConverter.Visibility = TabConverter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // Simple fade transition
            var visiblePanel = TabMagicRename.IsChecked == true ? PanelMagicRename : 
                               TabMetadata.IsChecked == true ? PanelMetadata :
                               TabTakeout.IsChecked == true ? PanelTakeout : PanelConverter;
            
            // Each call restarts the fade on the visible panel, from opacity 0.25 to 1.0 over 140
            // ms, so the panel is partly visible at once.
            var animation = new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(140));
            visiblePanel.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        // --- Drag & Drop Bucket ---
        private void OnFilesDragOver(object sender, DragEventArgs e)
        {
            // Only the file-drop format is accepted, with a copy cursor. Setting Handled stops
            // further handling of the drag event.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnFilesDropped(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                AddPaths(paths);
                // The count is of dropped items, so a dropped folder counts as one even though all
                // its top-level files were added.
                StudioStatusText.Text = $"Loaded {paths.Length} dropped item(s) from Windows Explorer.";
            }
        }

        private void OnPickFilesClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "Select Files for EltaZa Studio"
            };
            if (dialog.ShowDialog(this) == true)
            {
                AddPaths(dialog.FileNames);
            }
        }

        private void OnPickFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select Folder from Windows Explorer"
            };
            if (dialog.ShowDialog(this) == true)
            {
                AddPaths(new[] { dialog.FolderName });
            }
        }

        private void OnOpenExplorerClick(object sender, RoutedEventArgs e)
        {
            string start = _lastFolderPath ?? KnownFolders.Downloads;
            // Opens the first loaded file if there is one. Otherwise it opens the last folder, and
            // failing that, Downloads.
            Win32Interop.OpenInWindowsExplorer(_loadedFiles.FirstOrDefault() ?? start);
        }

        private void OnClearFilesClick(object sender, RoutedEventArgs e)
        {
            // _lastFolderPath is kept, so the Explorer button, undo and redo still use the
            // previous folder.
            _loadedFiles.Clear();
            LoadedSummaryText.Text = "0 files loaded — drag files from Windows Explorer anywhere onto this window.";
            RefreshAllViews();
            // RefreshAllViews rescans the last folder when it still exists, so the Takeout list is
            // cleared after it, together with the grid, and a fix needs a new scan.
            _takeoutMatches.Clear();
            TakeoutGrid.ItemsSource = null;
        }

        // --- 1. Magic Rename ---
        private void OnMagicSettingChanged(object sender, RoutedEventArgs e) => RefreshMagicRenamePreview();
        private void OnMagicTextChanged(object sender, TextChangedEventArgs e) => RefreshMagicRenamePreview();

        private void OnInsertMagicToken(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string token)
            {
                // Tokens belong to the format pattern, so inserting one switches the mode to
                // Format (index 0). Setting Text raises TextChanged, and moving the caret to the
                // end lets typing continue after the token.
                CmbMagicMode.SelectedIndex = 0;
                TxtMagicPattern.Text += token;
                TxtMagicPattern.CaretIndex = TxtMagicPattern.Text.Length;
            }
        }

        /// <summary>
        /// Copies every setting from the controls into the shared engine, then rebuilds the
        /// previews. OnApplyMagicRenameClick reads no controls and relies on the engine still
        /// holding these values.
        /// </summary>
        private void RefreshMagicRenamePreview()
        {
            if (!this.IsLoaded) return;

            bool isFormat = CmbMagicMode.SelectedIndex == 0;
            FormatInputsPanel.Visibility = isFormat ? Visibility.Visible : Visibility.Collapsed;
            ReplaceInputsPanel.Visibility = isFormat ? Visibility.Collapsed : Visibility.Visible;

            _magicEngine.Mode = isFormat ? PowerRenameMode.Format : PowerRenameMode.Replace;
            _magicEngine.FormatPattern = TxtMagicPattern.Text;
            _magicEngine.FindText = TxtMagicFind.Text;
            _magicEngine.ReplaceText = TxtMagicReplace.Text;
            _magicEngine.MatchCase = ChkMatchCase.IsChecked ?? false;
            // Unparseable fields fall back to start 1 and 3 digits. For example, an empty start
            // field with digits "4" gives start 1 with 4 digits.
            _magicEngine.CounterStart = int.TryParse(TxtCounterStart.Text, out int cs) ? cs : 1;
            _magicEngine.CounterDigits = int.TryParse(TxtCounterDigits.Text, out int cd) ? cd : 3;
            _magicEngine.CountOnlyDuplicates = ChkDupOnly.IsChecked ?? false;
            _magicEngine.RemoveNumbers = ChkRemoveNumbers.IsChecked ?? false;
            _magicEngine.RemoveSymbols = ChkRemoveSymbols.IsChecked ?? false;

            // Index 0, or any index outside 1 to 3, keeps the original case.
            _magicEngine.CaseMode = CmbCaseMode.SelectedIndex switch
            {
                1 => PowerRenameCaseMode.Lowercase,
                2 => PowerRenameCaseMode.Uppercase,
                3 => PowerRenameCaseMode.TitleCase,
                _ => PowerRenameCaseMode.Keep
            };

            var previews = _magicEngine.BuildPreviews(_loadedFiles);
            MagicPreviewGrid.ItemsSource = previews;
        }

        private void OnApplyMagicRenameClick(object sender, RoutedEventArgs e)
        {
            if (_loadedFiles.Count == 0)
            {
                StudioStatusText.Text = "Add or drop files first before applying Magic Rename.";
                return;
            }

            // Previews are rebuilt at apply time rather than taken from the grid, so they use the
            // current files and the settings from the last refresh.
            var previews = _magicEngine.BuildPreviews(_loadedFiles);
            int ops = _magicEngine.Execute(previews);

            // Update file list to renamed paths
            _loadedFiles.Clear();
            foreach (var item in previews)
            {
                string newPath = Path.Combine(Path.GetDirectoryName(item.SourcePath) ?? string.Empty, item.ProposedName);
                _loadedFiles.Add(File.Exists(newPath) ? newPath : item.SourcePath);
            }

            RefreshAllViews();
            StudioStatusText.Text = $"✨ Magic Rename completed: renamed {ops} file(s). (Undo available)";
        }

        private void OnMagicUndoClick(object sender, RoutedEventArgs e)
        {
            // The undo manager is shared. Afterwards the list is rebuilt from the whole last
            // folder, so files loaded from other folders drop out and unloaded files in that
            // folder come in. Without a folder, the list is left as it was.
            ExplorerUndoRedoManager.Shared.PerformUndo();
            if (!string.IsNullOrEmpty(_lastFolderPath) && Directory.Exists(_lastFolderPath))
            {
                _loadedFiles.Clear();
                AddPaths(new[] { _lastFolderPath });
            }
            StudioStatusText.Text = "Undid last Magic Rename operation.";
        }

        private void OnMagicRedoClick(object sender, RoutedEventArgs e)
        {
            // Reloads the list the same way as undo.
            ExplorerUndoRedoManager.Shared.PerformRedo();
            if (!string.IsNullOrEmpty(_lastFolderPath) && Directory.Exists(_lastFolderPath))
            {
                _loadedFiles.Clear();
                AddPaths(new[] { _lastFolderPath });
            }
            StudioStatusText.Text = "Redid Magic Rename operation.";
        }

        // --- 2. Metadata Editor ---
        private void RefreshMetadataGrid()
        {
            if (!this.IsLoaded) return;

            var rows = new List<MetadataRow>();
            foreach (var file in _loadedFiles)
            {
                // Missing files are skipped, so the grid can have fewer rows than the loaded
                // count.
                if (!File.Exists(file)) continue;
                var info = MetadataModifier.Shared.InspectEXIF(file);
                // Dimensions show as width×height only when a width is known. Dates use a 24-hour
                // sortable format, and GPS is rounded to four decimals, so 48.858370 shows as
                // 48.8584.
                rows.Add(new MetadataRow(
                    file,
                    Path.GetFileName(file),
                    info.PixelWidth.HasValue ? $"{info.PixelWidth}×{info.PixelHeight}" : "--",
                    info.ExifDateOriginal?.ToString("yyyy-MM-dd HH:mm:ss") ?? "--",
                    info.FsCreationDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "--",
                    info.HasGPS ? $"{info.Latitude:F4}, {info.Longitude:F4}" : "--",
                    info
                ));
            }
            MetadataGrid.ItemsSource = rows;
        }

        private void OnMetadataSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the info stored in the row, so the details reflect the last grid refresh, not
            // the file's current state.
            if (!this.IsLoaded || !(MetadataGrid.SelectedItem is MetadataRow row)) return;
            var f = row.RawInfo;
            ExifDetailBox.Text = $"File: {row.FileName}\n" +
                                 $"Size: {f.FileSize:N0} bytes\n" +
                                 $"Dimensions: {row.Dimensions}\n" +
                                 $"Camera: {f.CameraMake} {f.CameraModel}\n" +
                                 $"Lens: {f.LensModel ?? "--"}\n" +
                                 $"ISO: {f.Iso?.ToString() ?? "--"}   f/{f.FNumber?.ToString("0.0") ?? "--"}   Exp: {f.ExposureTime ?? "--"}\n" +
                                 $"EXIF Taken: {row.ExifDateStr}\n" +
                                 $"NTFS Created: {row.FsCreatedStr}\n" +
                                 $"NTFS Modified: {f.FsModificationDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "--"}\n" +
                                 $"GPS: {(f.HasGPS ? $"{f.Latitude:F5}, {f.Longitude:F5}" : "None")}";
        }

        private void OnSyncDatesFromFilenameClick(object sender, RoutedEventArgs e)
        {
            int count = 0;
            foreach (var file in _loadedFiles)
            {
                // Only calls that report success are counted, and the status shows that count
                // against the whole list.
                var (success, _, _) = MetadataModifier.Shared.UpdateFileCreationDateFromFilename(file);
                if (success) count++;
            }
            RefreshMetadataGrid();
            StudioStatusText.Text = $"Synced NTFS creation/modified dates from filename on {count} of {_loadedFiles.Count} file(s).";
        }

        private void OnStripGpsExifClick(object sender, RoutedEventArgs e)
        {
            int count = MetadataModifier.Shared.StripGPSAndPrivacyEXIF(_loadedFiles);
            RefreshMetadataGrid();
            StudioStatusText.Text = $"Stripped GPS & privacy EXIF metadata from {count} file(s).";
        }

        private void OnShiftDatesClick(object sender, RoutedEventArgs e)
        {
            // Invariant culture makes "1.5" parse the same on every locale, and NumberStyles.Any
            // allows a sign. The format "+0.##;-0.##;0" prints 1.5 as +1.5, -2 as -2 and 0 as 0.
            if (!double.TryParse(TxtShiftHours.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double hours))
            {
                StudioStatusText.Text = "Enter valid numeric hours (e.g. -2 or 1.5).";
                return;
            }
            int count = MetadataModifier.Shared.ShiftDates(_loadedFiles, TimeSpan.FromHours(hours));
            RefreshMetadataGrid();
            StudioStatusText.Text = $"Shifted timestamps by {hours:+0.##;-0.##;0}h on {count} file(s).";
        }

        private void OnApplySequentialDatesClick(object sender, RoutedEventArgs e)
        {
            // The start time is parsed with the current culture. An unparseable step falls back to
            // 10 seconds, so each file is placed 10 s after the previous one.
            if (!DateTime.TryParse(TxtSeqStart.Text, out var start))
            {
                StudioStatusText.Text = "Enter start time as yyyy-MM-dd HH:mm:ss.";
                return;
            }
            double stepSec = double.TryParse(TxtSeqStepSec.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 10.0;
            int count = MetadataModifier.Shared.ApplySequentialDates(_loadedFiles, start, TimeSpan.FromSeconds(stepSec));
            RefreshMetadataGrid();
            StudioStatusText.Text = $"Assigned sequential timestamps (+{stepSec}s each) to {count} file(s).";
        }

        // --- 3. Google Photos Takeout Fix ---
        private void OnScanTakeoutFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Select Google Photos Takeout Album Folder" };
            if (dialog.ShowDialog(this) == true)
            {
                // Storing the folder makes later refreshes rescan it, and undo and redo reload the
                // file list from it.
                _lastFolderPath = dialog.FolderName;
                LoadTakeoutFromFolder(dialog.FolderName);
            }
        }

        private void LoadTakeoutFromFolder(string folderPath)
        {
            _takeoutMatches = GooglePhotosTakeoutService.Shared.ScanDirectoryForPairs(folderPath);
            // Each row shows the JSON sidecar status, the taken date converted to local time, and
            // coordinates only when both latitude and longitude are present.
            var rows = _takeoutMatches.Select(m => new TakeoutRow(
                m,
                Path.GetFileName(m.ImagePath),
                m.JsonPath != null ? "✓ JSON" : "Missing",
                m.TakenDate?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "--",
                m.Latitude.HasValue && m.Longitude.HasValue ? $"{m.Latitude:F4}, {m.Longitude:F4}" : "--"
            )).ToList();

            TakeoutGrid.ItemsSource = rows;
            int matched = _takeoutMatches.Count(m => m.JsonPath != null);
            TakeoutSummaryText.Text = $"Scanned {Path.GetFileName(folderPath)}: {matched} of {_takeoutMatches.Count} media files matched with JSON sidecars.";
        }

        private void OnRunTakeoutFixClick(object sender, RoutedEventArgs e)
        {
            if (_takeoutMatches.Count == 0)
            {
                StudioStatusText.Text = "Scan a Google Photos Takeout folder first.";
                return;
            }

            // When checked, the callback moves whatever path the batch hands it to the Recycle
            // Bin. Otherwise null is passed and no callback runs.
            bool trash = ChkTrashTakeoutJson.IsChecked == true;
            var report = GooglePhotosTakeoutService.Shared.ProcessBatch(
                _takeoutMatches,
                trash ? new Action<string>(p => RecycleBinInterop.MoveToRecycleBin(p)) : null);

            // Rescans after the batch so the grid shows the processed state.
            if (!string.IsNullOrEmpty(_lastFolderPath))
            {
                LoadTakeoutFromFolder(_lastFolderPath);
            }
            StudioStatusText.Text = $"Takeout Restore complete: {report.ModifiedCount} restored, {report.FailedCount} failed.";
        }

        // --- 4. Converter & PDFs ---
        private void OnBatchConvertImagesClick(object sender, RoutedEventArgs e)
        {
            // Several indices share a format: 1 and 6 give Png, while 5, 7, 0 and any other index
            // give Jpg.
            var format = CmbConvertFormat.SelectedIndex switch
            {
                1 => TargetImageFormat.Png,
                2 => TargetImageFormat.Bmp,
                3 => TargetImageFormat.Tiff,
                4 => TargetImageFormat.Gif,
                5 => TargetImageFormat.Jpg,
                6 => TargetImageFormat.Png,
                7 => TargetImageFormat.Jpg,
                _ => TargetImageFormat.Jpg
            };

            var result = BatchConverterService.Shared.ConvertBatch(_loadedFiles, format);
            StudioStatusText.Text = $"Converted {result.Successful}/{result.Total} image(s) to .{format.Extension()}.";
        }

        private void OnBatchConvertDataClick(object sender, RoutedEventArgs e)
        {
            // Only csv, tsv and json files are tried, including ones already in the target format.
            // A file whose conversion throws is skipped and not counted.
            string format = CmbDataFormat.SelectedIndex switch { 1 => "csv", 2 => "tsv", _ => "json" };
            int count = 0;
            foreach (var file in _loadedFiles)
            {
                string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                if (ext == "csv" || ext == "tsv" || ext == "json")
                {
                    try
                    {
                        BatchConverterService.Shared.ConvertDataFile(file, format);
                        count++;
                    }
                    catch { }
                }
            }
            StudioStatusText.Text = $"Converted {count} tabular data file(s) to .{format}.";
        }

        private void OnMergePdfsClick(object sender, RoutedEventArgs e)
        {
            // Files are picked by a .pdf extension ignoring case, and they merge in loaded order.
            var pdfs = _loadedFiles.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pdfs.Count < 2)
            {
                StudioStatusText.Text = "Load at least 2 PDF files to merge.";
                return;
            }
            // The output goes into the first PDF's folder, named Merged_ plus the current time as
            // yyyyMMdd_HHmmss, so two merges in the same second get the same name.
            string dest = Path.Combine(Path.GetDirectoryName(pdfs[0]) ?? KnownFolders.Documents, $"Merged_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            PDFStudioService.Shared.MergePdfs(pdfs, dest);
            StudioStatusText.Text = $"Merged {pdfs.Count} PDFs → {Path.GetFileName(dest)}";
        }

        private void OnSplitPdfsClick(object sender, RoutedEventArgs e)
        {
            var pdfs = _loadedFiles.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
            int count = 0;
            foreach (var pdf in pdfs)
            {
                string dir = Path.GetDirectoryName(pdf) ?? KnownFolders.Documents;
                // Each PDF is split beside itself with argument 1, and the lengths of the returned
                // lists are summed. With no PDFs loaded, the status reports 0.
                count += PDFStudioService.Shared.SplitPdf(pdf, dir, 1).Count;
            }
            StudioStatusText.Text = $"Split {pdfs.Count} PDF(s) into {count} individual page PDF(s).";
        }

        private void OnClassifyPdfsClick(object sender, RoutedEventArgs e)
        {
            var pdfs = _loadedFiles.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pdfs.Count == 0)
            {
                StudioStatusText.Text = "No PDF files loaded to classify.";
                return;
            }

            // Select is lazy, so AnalyzePdf runs when string.Join enumerates it, before the box
            // opens. The result is only a preview: no file is moved or renamed here.
            var results = pdfs.Select(p => 
            {
                var (cat, suggestedName) = DocumentClassifier.Shared.AnalyzePdf(p);
                return $"• {Path.GetFileName(p)} → {cat.DisplayName()} (Documents\\{cat.DestinationFolder()}\\ {suggestedName})";
            });

            MessageBox.Show(string.Join("\n", results), "PDF Classification Preview", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
