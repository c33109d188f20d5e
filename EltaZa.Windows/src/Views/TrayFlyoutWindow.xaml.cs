/*
 * Drives the tray flyout: a tabbed panel that mirrors shared AppSettings into checkboxes and
 * writes user changes back, lists recent history with undo, and runs scan, preview, screenshot
 * cleanup, date-sync and update actions. Data flows both ways: toggles write to
 * AppSettings.Shared, and its PropertyChanged, like TriageEngine's ActionRecorded, is marshalled
 * to the UI thread to re-sync the controls. The _loading flag keeps that re-sync from echoing back
 * into the settings. The window is hidden rather than closed, and ShowNearTray re-syncs and
 * positions it on each opening. Requests to open Studio or settings are raised as events for
 * subscribers to handle.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EltaZa.Core.Models;
using EltaZa.Core.Services;
using EltaZa.Windows.Services;

namespace EltaZa.Windows.Views;

public partial class TrayFlyoutWindow : Window
{
    /// <summary>
    /// Set while SyncFromSettings writes the controls, so the toggle and selection handlers ignore
    /// the events those writes raise.
    /// </summary>
    private bool     _loading;
    /// <summary>
    /// Mirrors RackView's drag state; while true, losing focus does not hide the flyout.
    /// </summary>
    private bool     _isDragging;
    /// <summary>
    /// True while the file picker is open, so the focus loss the modal dialog causes does not hide
    /// the flyout.
    /// </summary>
    private bool     _isChildDialogOpen;

    /// <summary>
    /// Carries the tab to open; the flyout only hides itself and leaves the opening to subscribers.
    /// </summary>
    public event Action<StudioTab>? OpenStudioRequested;
    public event Action?            OpenSettingsRequested;

    public TrayFlyoutWindow()
    {
        InitializeComponent();

        SourceInitialized += (_, _) =>
        {
            // The brush alpha depends on whether the backdrop call returns true: the lower alpha
            // lets the system backdrop show through, the higher one keeps the panel nearly opaque.
            var openedWithAcrylic = Win32Interop.ApplyWindows11Backdrop(this, enableAcrylic: false);
            FlyoutRoot.Background = openedWithAcrylic
                ? new SolidColorBrush(Color.FromArgb(185, 16, 18, 28))
                : new SolidColorBrush(Color.FromArgb(245, 16, 18, 28));
        };

        // Re-anchors on every size change so a flyout that grows still stays inside the work area.
        SizeChanged += (_, _) => ClampToWorkArea();

        Closing += (_, e) =>
        {
            // Closing is cancelled and the window hidden, so this instance and its event
            // subscriptions are reused on the next ShowNearTray.
            e.Cancel = true;
            Hide();
        };

        RackView.DragStateChanged += dragging => _isDragging = dragging;

        // Live refresh when History logs or settings change
        TriageEngine.Shared.ActionRecorded += _ =>
            Dispatcher.BeginInvoke(RefreshHistory);
        // BeginInvoke queues each refresh on the UI thread, so these handlers work whichever
        // thread raises the event.
        AppSettings.Shared.PropertyChanged += (_, _) =>
            Dispatcher.BeginInvoke(SyncFromSettings);

        // Initial fill so the controls are correct even before the first ShowNearTray.
        SyncFromSettings();
        RefreshHistory();
    }

    /// <summary>
    /// Turns the check button into an install button; OnCheckUpdatesClick routes the next click by
    /// LastResult, not by this label.
    /// </summary>
    public void ShowUpdateAvailable(UpdateCheckResult result)
    {
        UpdateBannerText.Text = "Update v" + result.RemoteVersion + " available!";
        UpdateBanner.Visibility = Visibility.Visible;
        BtnFlyoutCheckUpdates.Content = "⬇️ Install Update v" + result.RemoteVersion;
    }

    private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        // When the last check already found an update, the same button installs instead of
        // checking again.
        var latestResult = UpdateReceiverService.Shared.LastResult;
        if (latestResult != null && latestResult.UpdateAvailable)
        {
            OnInstallUpdateClick(sender, e);
            return;
        }

        // Disabled during the await so a second click cannot start a parallel check.
        BtnFlyoutCheckUpdates.IsEnabled = false;
        BtnFlyoutCheckUpdates.Content = "Checking updates.example...";

        var check = await UpdateReceiverService.Shared.CheckForUpdatesAsync();

        BtnFlyoutCheckUpdates.IsEnabled = true;
        if (check.UpdateAvailable)
        {
            ShowUpdateAvailable(check);
        }
        else
        {
            BtnFlyoutCheckUpdates.Content = "✓ " + check.StatusMessage;
        }
    }

    private async void OnInstallUpdateClick(object sender, RoutedEventArgs e)
    {
        var urlFromCheck = UpdateReceiverService.Shared.LastResult?.DownloadUrl;
        // Falls back to a fixed download address when the last check gave no URL, including when
        // no check has run and LastResult is null.
        var urlToDownload = !string.IsNullOrEmpty(urlFromCheck) ? urlFromCheck : "https://updates.example/EltaZa.exe";
        BtnInstallUpdate.IsEnabled = false;
        UpdateBannerText.Text = "Downloading update...";
        BtnFlyoutCheckUpdates.Content = "Downloading update...";
        
        var (success, message) = await UpdateReceiverService.Shared.DownloadAndApplyWindowsUpdateAsync(urlToDownload);
        
        // Success ends the application; on failure the install button is re-enabled and the
        // service's message is shown in both places.
        if (success)
        {
            Application.Current.Shutdown();
        }
        else
        {
            BtnInstallUpdate.IsEnabled = true;
            UpdateBannerText.Text = message;
            BtnFlyoutCheckUpdates.Content = message;
        }
    }

    public void ShowNearTray()
    {
        SyncFromSettings();
        RefreshHistory();
        Show();
        UpdateLayout();
        // Clamping comes after Show and UpdateLayout because ClampToWorkArea needs IsVisible and a
        // measured ActualHeight.
        ClampToWorkArea();
        Activate();
    }

    private void ClampToWorkArea()
    {
        // A hidden window is skipped; ShowNearTray clamps again once it is visible.
        if (!IsVisible) return;
        var workArea = Win32Interop.GetWorkAreaDipForCursor(this);

        // Example: a work area of 1920×1040 at the origin gives MaxHeight = max(320, 1012) = 1012.
        MaxHeight = Math.Max(320.0, workArea.Height - 28.0);
        var width  = ActualWidth  > 0 ? ActualWidth  : Width;
        // Before the first layout ActualHeight is 0, so 560 is assumed, still capped by MaxHeight.
        var height = Math.Min(MaxHeight, ActualHeight > 0 ? ActualHeight : 560.0);

        // Continuing the example with width 380 and height 560: Left = max(12, 1920 − 380 − 14) =
        // 1526 and Top = max(12, 1040 − 560 − 18) = 462, pinning the flyout to the bottom-right
        // corner.
        Left = Math.Max(workArea.Left + 12.0, workArea.Right  - width  - 14.0);
        Top  = Math.Max(workArea.Top  + 12.0, workArea.Bottom - height - 18.0);
    }

    public void SyncFromSettings()
    {
        // Skips only when the window is neither loaded nor initialized.
        if (!IsLoaded && !IsInitialized) return;
        _loading = true;
        var s = AppSettings.Shared;

        ChkFlyInvoices.IsChecked    = s.AutoSortInvoices;
        ChkFlyGeneralPdfs.IsChecked = s.AutoSortGeneralPDFs;
        ChkFlyInstallers.IsChecked  = s.AutoTrashInstallers;
        ChkFlyDuplicates.IsChecked  = s.AutoCleanDuplicates;

        ChkFlySortMedia.IsChecked      = s.AutoSortMedia;
        ChkFlyAutoCopy.IsChecked       = s.AutoCopyLastImageToClipboard;
        ChkFlyRenamePhotos.IsChecked   = s.RenamePhotos;
        // Index and enum are cast both ways here and in OnNamingFormatChanged, so the combo items
        // must follow the enum's order.
        CmbNamingFormat.SelectedIndex  = (int)s.PhotoNamingFormat;
        CmbNamingFormat.IsEnabled      = s.RenamePhotos;

        _loading = false;
    }

    public void RefreshHistory()
    {
        // Only the first 25 actions from GetAllActions are listed; EmptyHistoryText appears when
        // there are none.
        var items = HistoryManager.Shared.GetAllActions().Take(25).ToList();
        HistoryList.ItemsSource      = items;
        EmptyHistoryText.Visibility  = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Window lifecycle ─────────────────────────────────────────────────────

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Stays open while dragging in the rack, while the file picker is up, or while pinned.
        if (_isDragging || _isChildDialogOpen || BtnPinPopover.IsChecked == true) return;
        Hide();
    }

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // Tab Checked events can fire while the XAML is still loading, before the cards are ready.
        if (!IsLoaded) return;

        CardTriage.Visibility  = TabTriage.IsChecked  == true ? Visibility.Visible : Visibility.Collapsed;
        CardMedia.Visibility   = TabMedia.IsChecked   == true ? Visibility.Visible : Visibility.Collapsed;
        CardHistory.Visibility = TabHistory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CardTools.Visibility   = TabTools.IsChecked   == true ? Visibility.Visible : Visibility.Collapsed;

        Panel activeCard = TabTriage.IsChecked == true ? CardTriage :
                          TabMedia.IsChecked  == true  ? CardMedia  :
                          TabHistory.IsChecked == true ? CardHistory : CardTools;
        // Fades the newly shown card in from 0.25 opacity over 140 ms.
        activeCard.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(140)));

        TabSectionHeader.Text =
            TabTriage.IsChecked  == true ? "TRIAGE RULES" :
            TabMedia.IsChecked   == true ? "MEDIA & PHOTOS" :
            TabHistory.IsChecked == true ? "ACTIVITY & UNDO" : "QUICK TOOLS";
    }

    // ── Toggle event handlers ─────────────────────────────────────────────────

    private void OnTriageToggleChanged(object sender, RoutedEventArgs e)
    {
        // Any single toggle rewrites all four settings from the checkboxes, so one handler serves
        // every triage checkbox.
        if (_loading) return;
        var s = AppSettings.Shared;
        s.AutoSortInvoices    = ChkFlyInvoices.IsChecked    == true;
        s.AutoSortGeneralPDFs = ChkFlyGeneralPdfs.IsChecked == true;
        s.AutoTrashInstallers = ChkFlyInstallers.IsChecked  == true;
        s.AutoCleanDuplicates = ChkFlyDuplicates.IsChecked  == true;
    }

    private void OnMediaToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var s = AppSettings.Shared;
        s.AutoSortMedia             = ChkFlySortMedia.IsChecked    == true;
        s.AutoCopyLastImageToClipboard = ChkFlyAutoCopy.IsChecked  == true;
        s.RenamePhotos              = ChkFlyRenamePhotos.IsChecked == true;
        // The naming-format combo is usable only while photo renaming is on.
        CmbNamingFormat.IsEnabled   = s.RenamePhotos;
    }

    private void OnNamingFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index −1 means nothing is selected and is not written to settings.
        if (_loading || CmbNamingFormat.SelectedIndex < 0) return;
        AppSettings.Shared.PhotoNamingFormat = (PhotoNamingFormat)CmbNamingFormat.SelectedIndex;
    }

    // ── Action button handlers ───────────────────────────────────────────────

    private void OnOpenStudioClick(object sender, RoutedEventArgs e)
    {
        // A pinned flyout stays visible while Studio opens.
        if (BtnPinPopover.IsChecked != true) Hide();
        OpenStudioRequested?.Invoke(StudioTab.Current);
    }

    private void OnOpenMagicRenameClick(object sender, RoutedEventArgs e)
    {
        if (BtnPinPopover.IsChecked != true) Hide();
        OpenStudioRequested?.Invoke(StudioTab.MagicRename);
    }

    /// <summary>
    /// Does not hide the flyout; it closes through normal deactivation when Explorer takes focus.
    /// </summary>
    private void OnOpenExplorerClick(object sender, RoutedEventArgs e)
        => Win32Interop.OpenInWindowsExplorer(KnownFolders.Downloads);

    private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
    {
        if (BtnPinPopover.IsChecked != true) Hide();
        OpenSettingsRequested?.Invoke();
    }

    private void OnScanNowClick(object sender, RoutedEventArgs e)
    {
        var folders = KnownFolders.GetWatchedFolders(AppSettings.Shared.CustomWatchedFolders);
        var totalProcessed = 0;

        foreach (var folder in folders)
        {
            // Only top-level files are scanned; a file counts when ProcessFile returns non-null. A
            // folder that can't be read, or a file still locked by its writer, is skipped.
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (TriageEngine.Shared.ProcessFile(file) != null)
                            totalProcessed++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // History is refreshed once after all folders; StatusPill shows how many files ProcessFile
        // handled, e.g. 3 across two folders gives "● Scanned (3)".
        RefreshHistory();
        StatusPill.Text = $"● Scanned ({totalProcessed})";
    }

    private void OnDryRunClick(object sender, RoutedEventArgs e)
    {
        var folders = KnownFolders.GetWatchedFolders(AppSettings.Shared.CustomWatchedFolders);
        // Preview only: PreviewScan reports matches and this handler moves nothing.
        var matches = TriageEngine.Shared.PreviewScan(folders);
        DryRunHeader.Text = matches.Count == 0
            ? "No pending files would be moved"
            : $"{matches.Count} file(s) ready to move";
        // The header counts all matches while the body lists at most five; with 8 matches the
        // header reads "8 file(s) ready to move" and five lines follow.
        DryRunBody.Text = matches.Count == 0
            ? "Watched folders are already clean."
            : string.Join("\n", matches.Take(5).Select(m => $"• {m.FileName} → {m.DestinationFolder}"));
        DryRunPanel.Visibility = Visibility.Visible;
    }

    private void OnDismissDryRunClick(object sender, RoutedEventArgs e)
    {
        DryRunPanel.Visibility = Visibility.Collapsed;
    }

    private void OnCleanScreenshotsClick(object sender, RoutedEventArgs e)
    {
        var moved = TriageEngine.Shared.CleanUpDesktopScreenshots();
        BtnCleanDesktop.Content = moved > 0 ? $"✓ Moved {moved} screenshot(s) to Pictures\\Screenshots" : "✓ Desktop already clean (0 found)";
        // Task.Delay's continuation runs off the UI thread, so the label reset after about 3 s
        // goes back through the Dispatcher.
        System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
            Dispatcher.BeginInvoke(() => BtnCleanDesktop.Content = "🖼️ Clean Up Desktop Screenshots"));
    }

    private void OnSyncFileDatePickerClick(object sender, RoutedEventArgs e)
    {
        _isChildDialogOpen = true;
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Select files to sync NTFS creation date from filename" };
            if (dialog.ShowDialog(this) == true)
            {
                var count = 0;
                foreach (var path in dialog.FileNames)
                {
                    // Only the success flag is used; each file counts when the modifier returns
                    // ok.
                    var (ok, _, _) = MetadataModifier.Shared.UpdateFileCreationDateFromFilename(path);
                    if (ok) count++;
                }
                // Reports successes against selections, e.g. "2 of 3" when one file's name yields
                // no date.
                MessageBox.Show($"Synced creation/modified dates on {count} of {dialog.FileNames.Length} file(s).", "Sync Creation Date", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally { _isChildDialogOpen = false; }
    }

    private void OnUndoActionClick(object sender, RoutedEventArgs e)
    {
        // Each history row's undo button carries its action id in Tag; a click without a Guid tag
        // does nothing.
        if (sender is Button { Tag: Guid actionId })
        {
            try
            {
                HistoryManager.Shared.Undo(actionId);
                RefreshHistory();
            }
            catch (Exception ex)
            {
                // On failure the list is left as it was and the exception message is shown.
                MessageBox.Show(ex.Message, "Undo Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Exits the whole application, unlike closing the window, which only hides the flyout.
    /// </summary>
    private void OnQuitClick(object sender, RoutedEventArgs e)
        => Application.Current.Shutdown();
}
