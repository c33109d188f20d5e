/*
 * Shows the application's shared settings as live controls and writes each change straight back to
 * AppSettings.Shared, with no Save step. LoadFromSettings fills every control while _loading is
 * true, so the change handlers that fire during that fill return early. A sidebar list, which the
 * search box can filter, picks which of the seven panes is visible. The other handlers add watched
 * folders and custom rules, clean the desktop, open folders in Explorer, and check for and install
 * updates.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EltaZa.Core.Services;
using EltaZa.Windows.Services;

namespace EltaZa.Windows.Views;

/// <summary>
/// Live, auto-saving Settings window — searchable category sidebar plus the
/// secondary management panes (custom rules, watched folders, receipts).
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The sidebar lists these titles, and OnSidebarSelectionChanged matches on them as literal
    /// strings, so a renamed title must also be changed there.
    /// </summary>
    private static readonly string[] AllPaneTitles =
        { "Triage Rules", "General & Rack", "Custom Rules", "Media & Magic Rename", "Shortcuts", "Notifications", "About" };

    /// <summary>
    /// Starts true so that any handler raised while InitializeComponent and LoadFromSettings set up
    /// the controls does not write those values back.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the folder picked for the next custom rule until Add Rule uses it and clears it.
    /// </summary>
    private string _pendingRuleFolder = string.Empty;

    /// <summary>
    /// Retention choices in minutes; the retention slider stores an index into this array, not a
    /// minute count.
    /// </summary>
    private static readonly int[] RackRetentionPresets =
        { 1, 2, 5, 10, 15, 30, 60, 120, 240, 480, 720, 1440, 2880, 4320, 5760, 7200, 8640, 10080, 11520 };

    public SettingsWindow()
    {
        InitializeComponent();
        // The backdrop is applied in SourceInitialized because the window has a native handle by
        // then; when it succeeds, a semi-transparent dark brush (alpha 145) replaces the opaque
        // background so the backdrop shows through.
        SourceInitialized += (_, _) =>
        {
            if (Win32Interop.ApplyWindows11Backdrop(this, false))
            {
                Background = new SolidColorBrush(Color.FromArgb(145, 14, 16, 24));
            }
        };
        SidebarPanes.ItemsSource = AllPaneTitles;
        // This selection fires before IsLoaded is true, so OnSidebarSelectionChanged ignores it.
        SidebarPanes.SelectedIndex = 0;
        LoadFromSettings();
        LblAboutVersion.Text = "EltaZa v" + UpdateReceiverService.CurrentVersionDisplay;
    }

    private void LoadFromSettings()
    {
        _loading = true;
        var s = AppSettings.Shared;
        ChkInvoices.IsChecked = s.AutoSortInvoices;
        ChkGeneralPdfs.IsChecked = s.AutoSortGeneralPDFs;
        ChkInstallers.IsChecked = s.AutoTrashInstallers;
        ChkDuplicates.IsChecked = s.AutoCleanDuplicates;

        ChkLaunchStartup.IsChecked = s.LaunchAtStartup;
        ChkAutoPopRack.IsChecked = s.AutoPopRackOnScreenshot;
        ChkHangCopiedText.IsChecked = s.HangCopiedTextOnRack;
        ChkGlobalHotkey.IsChecked = s.GlobalHotkeyEnabled;
        ChkNotifications.IsChecked = s.EnableNotifications;

        ChkMedia.IsChecked = s.AutoSortMedia;
        ChkCopyScreenshots.IsChecked = s.AutoCopyLastImageToClipboard;
        ChkRenamePhotos.IsChecked = s.RenamePhotos;
        // The enum's numeric values are taken as item positions in CmbMagicDateFormat, so the enum
        // order and the five XAML items must stay in step.
        CmbMagicDateFormat.SelectedIndex = (int)s.PowerRenameDateFormat;

        // Maps the stored frequency to a combo position: "daily" gives 1, "weekly" gives 2, and
        // anything else, including "off" or an unknown value, gives 0.
        CmbSchedule.SelectedIndex = s.ScheduledCleanFrequency.ToLowerInvariant() switch
        {
            "daily" => 1,
            "weekly" => 2,
            _ => 0,
        };

        // Rack sliders + retention presets
        SldMaxHangers.Value = s.RackMaxHangers;
        LblMaxHangers.Text = s.RackMaxHangers.ToString();
        // Takes the first preset at or above the stored minutes, so 45 maps to index 6 (60) and 60
        // maps to index 6 exactly; a value above 11520 finds nothing and falls back to the last
        // index.
        var presetIdx = Array.FindIndex(RackRetentionPresets, p => p >= s.RackRetentionMinutes);
        SldRetention.Value = presetIdx >= 0 ? presetIdx : RackRetentionPresets.Length - 1;
        // The label shows the stored minutes rather than the rounded-up preset, so it keeps the
        // exact value until the slider moves.
        LblRetention.Text = L10n.RetentionLabel(s.RackRetentionMinutes);
        SldTextLimit.Value = s.RackCopiedTextMaxLetters;
        LblTextLimit.Text = $"{s.RackCopiedTextMaxLetters} chars";

        // Language
        var langs = Enum.GetValues<AppLanguage>().ToList();
        // Each language is wrapped with its display name, and DisplayMemberPath on the next line
        // shows that name in the list.
        CmbLanguage.ItemsSource = langs.Select(l => new LanguageItem(l, l.DisplayName())).ToList();
        CmbLanguage.DisplayMemberPath = "Display";
        // If the stored language is not in the enum list, IndexOf returns -1 and the first
        // language is selected.
        CmbLanguage.SelectedIndex = Math.Max(0, langs.IndexOf(s.Language));

        // A copy is bound, so the list only changes when it is reassigned, as it is after adding a
        // folder.
        WatchedFoldersList.ItemsSource = s.CustomWatchedFolders.ToList();
        RefreshRules();
        _loading = false;
    }

    private void RefreshRules()
    {
        // Each rule is shown as text in the form "Name (.ext) → destination"; the list is rebuilt
        // after every change.
        RulesList.ItemsSource = AppSettings.Shared.CustomRules
            .Select(r => $"{r.Name} (.{r.FileExtension}) → {r.DestinationPath}").ToList();
    }

    private void OnSearchPaneChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var q = TxtSearchPane.Text.Trim();
        // A blank query restores all titles. Otherwise only titles containing the query,
        // case-insensitively, remain. Swapping the source can clear the selection, and the
        // selection handler then finds no string and changes nothing.
        SidebarPanes.ItemsSource = string.IsNullOrEmpty(q)
            ? AllPaneTitles
            : AllPaneTitles.Where(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void OnSidebarSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsLoaded || SidebarPanes.SelectedItem is not string title) return;

        PaneRules.Visibility = title == "Triage Rules" ? Visibility.Visible : Visibility.Collapsed;
        PaneGeneral.Visibility = title == "General & Rack" ? Visibility.Visible : Visibility.Collapsed;
        PaneCustomRules.Visibility = title == "Custom Rules" ? Visibility.Visible : Visibility.Collapsed;
        PaneMedia.Visibility = title == "Media & Magic Rename" ? Visibility.Visible : Visibility.Collapsed;
        PaneShortcuts.Visibility = title == "Shortcuts" ? Visibility.Visible : Visibility.Collapsed;
        PaneNotifications.Visibility = title == "Notifications" ? Visibility.Visible : Visibility.Collapsed;
        PaneAbout.Visibility = title == "About" ? Visibility.Visible : Visibility.Collapsed;

        // The visible pane fades in from 0.25 to full opacity over 140 ms; this switch mirrors the
        // visibility lines above, with About as the fallback.
        var visible = title switch
        {
            "Triage Rules" => PaneRules,
            "General & Rack" => PaneGeneral,
            "Custom Rules" => PaneCustomRules,
            "Media & Magic Rename" => PaneMedia,
            "Shortcuts" => PaneShortcuts,
            "Notifications" => PaneNotifications,
            _ => PaneAbout,
        };
        visible.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(140)));
    }

    /// <summary>
    /// Shared by the checkboxes: every checkbox-backed setting is rewritten on each change, and an
    /// indeterminate box counts as false.
    /// </summary>
    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var s = AppSettings.Shared;
        s.AutoSortInvoices = ChkInvoices.IsChecked == true;
        s.AutoSortGeneralPDFs = ChkGeneralPdfs.IsChecked == true;
        s.AutoTrashInstallers = ChkInstallers.IsChecked == true;
        s.AutoCleanDuplicates = ChkDuplicates.IsChecked == true;

        var launchOn = ChkLaunchStartup.IsChecked == true;
        // The startup registration is changed only when the value actually changes, not on every
        // checkbox click.
        if (s.LaunchAtStartup != launchOn)
        {
            s.LaunchAtStartup = launchOn;
            Win32Interop.SetLaunchAtStartup(launchOn);
        }

        s.AutoPopRackOnScreenshot = ChkAutoPopRack.IsChecked == true;
        s.HangCopiedTextOnRack = ChkHangCopiedText.IsChecked == true;
        s.GlobalHotkeyEnabled = ChkGlobalHotkey.IsChecked == true;
        s.EnableNotifications = ChkNotifications.IsChecked == true;

        s.AutoSortMedia = ChkMedia.IsChecked == true;
        s.AutoCopyLastImageToClipboard = ChkCopyScreenshots.IsChecked == true;
        s.RenamePhotos = ChkRenamePhotos.IsChecked == true;
    }

    private void OnCleanDesktopNowClick(object sender, RoutedEventArgs e)
    {
        // The returned count chooses the message; zero reports the desktop as already clean.
        var count = TriageEngine.Shared.CleanUpDesktopScreenshots();
        LblCleanFeedback.Text = count > 0
            ? $"✓ Moved {count} screenshot(s) to Pictures\\Screenshots"
            : "✓ Desktop already clean (0 screenshots found)";
    }

    private void OnScheduleChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || CmbSchedule.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
        // The stored value comes from the item's Tag, and "off" is used when there is no Tag. Load
        // maps values to positions by index, so items and tags must stay in that order.
        AppSettings.Shared.ScheduledCleanFrequency = item.Tag?.ToString() ?? "off";
    }

    private void OnLanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || CmbLanguage.SelectedItem is not LanguageItem item) return;
        AppSettings.Shared.Language = item.Lang;
    }

    private void OnMagicDateFormatChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || CmbMagicDateFormat.SelectedIndex < 0) return;
        // Reverses the cast done in LoadFromSettings; a cleared selection (-1) is skipped.
        AppSettings.Shared.PowerRenameDateFormat = (PowerRenameDateFormat)CmbMagicDateFormat.SelectedIndex;
    }

    private void OnMaxHangersChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Slider values are doubles, so they are rounded to the nearest whole hanger count.
        var value = (int)Math.Round(e.NewValue);
        AppSettings.Shared.RackMaxHangers = value;
        LblMaxHangers.Text = value.ToString();
    }

    private void OnRetentionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Clamping keeps a rounded slider position from indexing past either end of the presets;
        // position 3 stores 10 minutes.
        var index = Math.Clamp((int)Math.Round(e.NewValue), 0, RackRetentionPresets.Length - 1);
        var minutes = RackRetentionPresets[index];
        AppSettings.Shared.RackRetentionMinutes = minutes;
        LblRetention.Text = L10n.RetentionLabel(minutes);
    }

    private void OnTextLimitChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Mirrors the slider's 10–200 range, inside the 5..200 that AppSettings stores.
        var value = Math.Clamp((int)Math.Round(e.NewValue), 10, 200);
        AppSettings.Shared.RackCopiedTextMaxLetters = value;
        LblTextLimit.Text = $"{value} chars";
    }

    private void OnAddWatchedFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Select Folder to Watch" };
        if (dlg.ShowDialog(this) == true)
        {
            AppSettings.Shared.AddCustomWatchedFolder(dlg.FolderName);
            WatchedFoldersList.ItemsSource = AppSettings.Shared.CustomWatchedFolders.ToList();
        }
    }

    private void OnPickRuleFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Select Destination Folder for Rule" };
        if (dlg.ShowDialog(this) == true)
        {
            _pendingRuleFolder = dlg.FolderName;
            LblRuleFolder.Text = "Destination: " + _pendingRuleFolder;
        }
    }

    private void OnAddRuleClick(object sender, RoutedEventArgs e)
    {
        // A rule needs both an extension and a destination folder; without either, the click does
        // nothing and the inputs are kept.
        if (string.IsNullOrWhiteSpace(TxtRuleExt.Text) || string.IsNullOrWhiteSpace(_pendingRuleFolder))
            return;
        // An empty name falls back to the trimmed extension, so an extension of " pdf " with no
        // name gives the rule the name "pdf". The extension itself is passed to AddCustomRule
        // untrimmed.
        var name = string.IsNullOrWhiteSpace(TxtRuleName.Text) ? TxtRuleExt.Text.Trim() : TxtRuleName.Text.Trim();
        AppSettings.Shared.AddCustomRule(name, TxtRuleExt.Text, _pendingRuleFolder);
        TxtRuleName.Clear();
        TxtRuleExt.Clear();
        // The pending folder and its label are reset so the next rule needs a new folder to be
        // picked.
        _pendingRuleFolder = string.Empty;
        LblRuleFolder.Text = "Destination: Not selected";
        RefreshRules();
    }

    private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        // The button has two roles. If the last result reports an update, this click downloads and
        // applies it; otherwise it checks for one.
        var existing = UpdateReceiverService.Shared.LastResult;
        if (existing?.UpdateAvailable == true)
        {
            BtnSettingsCheckUpdate.IsEnabled = false;
            LblAboutUpdateStatus.Text = "Downloading update...";
            var (success, msg) = await UpdateReceiverService.Shared.DownloadAndApplyWindowsUpdateAsync(existing.DownloadUrl);
            if (success)
            {
                // A successful apply shuts the application down; on failure the message is shown
                // and the button is enabled again.
                Application.Current.Shutdown();
            }
            else
            {
                LblAboutUpdateStatus.Text = msg;
                BtnSettingsCheckUpdate.IsEnabled = true;
            }
            return;
        }

        BtnSettingsCheckUpdate.IsEnabled = false;
        LblAboutUpdateStatus.Text = "Checking updates.example...";
        var r = await UpdateReceiverService.Shared.CheckForUpdatesAsync();
        BtnSettingsCheckUpdate.IsEnabled = true;
        LblAboutUpdateStatus.Text = r.StatusMessage;
        if (r.UpdateAvailable)
        {
            // Relabelling the button invites a second click, which takes the download branch if
            // LastResult then reports the update.
            BtnSettingsCheckUpdate.Content = "Install v" + r.RemoteVersion;
        }
    }

    private void OnOpenReceiptsClick(object sender, RoutedEventArgs e)
    {
        var folder = Path.Combine(KnownFolders.Documents, "Receipts");
        // Creates Documents\Receipts first, which does nothing if it exists, so Explorer always
        // has a folder to open.
        Directory.CreateDirectory(folder);
        Win32Interop.OpenInWindowsExplorer(folder);
    }

    private void OnOpenDownloadsClick(object sender, RoutedEventArgs e)
    {
        Win32Interop.OpenInWindowsExplorer(KnownFolders.Downloads);
    }

    /// <summary>
    /// Pairs a language with its display text for the language combo; the selection handler reads
    /// Lang back from the selected item.
    /// </summary>
    private sealed record LanguageItem(AppLanguage Lang, string Display);
}
