/*
 * Keeps the user's preferences in one shared instance. The instance loads them from a JSON file in
 * the user's application-data folder on first use and rewrites the whole file after each change.
 * AppSettingsData holds the raw values and their defaults. AppSettings wraps it with properties
 * whose setters update the data, write the file and raise PropertyChanged with the property's
 * name. The collection methods edit the lists under a lock, save, then raise one change for the
 * whole collection. PowerRenameDateFormatExtensions supplies a date pattern lookup, and
 * CustomTriageRule is the shape of a user-defined sorting rule.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EltaZa.Core.Services
{
    public static class PowerRenameDateFormatExtensions
    {
        /// <summary>
        /// Returns a .NET custom date-time format string, where MM is month, mm would be minutes
        /// and HH is a 24-hour clock. Any value without its own arm, such as an integer cast to the
        /// enum, gets the same pattern as IsoDate.
        /// </summary>
        public static string Pattern(this PowerRenameDateFormat format) => format switch
        {
            PowerRenameDateFormat.IsoDate => "yyyy-MM-dd",
            PowerRenameDateFormat.CompactDate => "yyyyMMdd",
            PowerRenameDateFormat.DateAndTime => "yyyy-MM-dd_HH-mm-ss",
            PowerRenameDateFormat.DayMonthYear => "dd-MM-yyyy",
            PowerRenameDateFormat.YearOnly => "yyyy",
            _ => "yyyy-MM-dd"
        };
    }

    /// <summary>
    /// A user-defined rule that pairs a file extension with a destination folder. AddCustomRule
    /// stores the extension lower-cased and without a leading dot.
    /// </summary>
    public sealed class CustomTriageRule
    {
        /// <summary>
        /// A fresh identifier is made at construction, but when a rule is read back from the file
        /// the stored Id replaces it. RemoveCustomRule finds rules by this value.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string FileExtension { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// Serializable shape of the settings file. The initializers are the defaults for a new file.
    /// The JSON reader sets only the properties present in the file, so a setting missing from an
    /// older file keeps its initializer.
    /// </summary>
    public sealed class AppSettingsData
    {
        public bool AutoExtractZips { get; set; } = false;
        public bool ShowToolbarLabels { get; set; } = false;
        public string AppLanguageCode { get; set; } = "system";
        public bool AutoTrashInstallers { get; set; } = true;
        public bool AutoSortInvoices { get; set; } = true;
        public bool AutoSortGeneralPDFs { get; set; } = true;
        public bool AutoCleanDesktopScreenshots { get; set; } = true;
        public bool AutoCleanDuplicates { get; set; } = true;
        public bool AutoSortMedia { get; set; } = true;
        public bool AutoCopyLastImageToClipboard { get; set; } = true;
        public bool RenamePhotos { get; set; } = true;
        public PhotoNamingFormat PhotoNamingFormat { get; set; } = PhotoNamingFormat.PrefixDate;
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value.
        /// </summary>
        public PowerRenameDateFormat PowerRenameDateFormat { get; set; }
        public bool EnableNotifications { get; set; } = true;
        public bool LaunchAtStartup { get; set; } = false;
        public bool GlobalHotkeyEnabled { get; set; } = true;
        public bool AutoPopRackOnScreenshot { get; set; } = true;
        public bool ShowDragDropSuggestion { get; set; } = true;
        public bool HangCopiedTextOnRack { get; set; } = true;
        /// <summary>
        /// The default sits at the top of the 5 to 200 range that the wrapper setter clamps to.
        /// Values read from the file go through Load without clamping.
        /// </summary>
        public int RackCopiedTextMaxLetters { get; set; } = 200;
        public bool ShowTrayCountBadge { get; set; } = true;
        /// <summary>
        /// Written to the file in full. AppSettings exposes it read-only and changes it only
        /// through AddCustomWatchedFolder and RemoveCustomWatchedFolder.
        /// </summary>
        public List<string> CustomWatchedFolders { get; set; } = new();
        public string ScheduledCleanFrequency { get; set; } = "off";
        public double LastScheduledCleanTimestamp { get; set; } = 0;
        public int RackMaxHangers { get; set; } = 10;
        /// <summary>
        /// Defaults to RackNeverExpiresMinutes, which is a larger value than
        /// RackLongestRetentionMinutes.
        /// </summary>
        public int RackRetentionMinutes { get; set; } = AppSettings.RackNeverExpiresMinutes;
        public string LastExplorerFolderPath { get; set; } = string.Empty;
        public double FileListFontSize { get; set; } = 13.5;
        public List<CustomTriageRule> CustomRules { get; set; } = new();
    }

    public sealed class AppSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// The private constructor runs once, when the class is first used, and loads the file at
        /// that moment.
        /// </summary>
        public static readonly AppSettings Shared = new AppSettings();
        /// <summary>
        /// Serializes file writes, along with the list edits made just before them, so two threads
        /// don't write the file at the same time.
        /// </summary>
        private readonly object _lock = new object();

        private readonly string _settingsFilePath;
        private AppSettingsData _data;

        public event PropertyChangedEventHandler? PropertyChanged;

        public const int RackLongestRetentionMinutes = 10080;
        /// <summary>
        /// Stored as the default for RackRetentionMinutes. It is a distinct value above
        /// RackLongestRetentionMinutes.
        /// </summary>
        public const int RackNeverExpiresMinutes = 11520;

        private AppSettings()
        {
            // Creates the EltaZa folder under the user's application-data folder so that Save has
            // somewhere to write. CreateDirectory does nothing if the folder already exists.
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaZa");
            Directory.CreateDirectory(appDataDir);
            _settingsFilePath = Path.Combine(appDataDir, "settings.json");
            // Load must run after _settingsFilePath is set because it reads that path.
            _data = Load();
        }

        public AppLanguage Language
        {
            // The data keeps a code string rather than the enum, so each get converts it with
            // FromCode and each set with ToCode.
            get => AppLanguageExtensions.FromCode(_data.AppLanguageCode);
            set
            {
                _data.AppLanguageCode = value.ToCode();
                SaveAndNotify(nameof(Language));
            }
        }

        public bool AutoTrashInstallers
        {
            get => _data.AutoTrashInstallers;
            set
            {
                _data.AutoTrashInstallers = value;
                SaveAndNotify(nameof(AutoTrashInstallers));
            }
        }

        public bool AutoSortInvoices
        {
            get => _data.AutoSortInvoices;
            set
            {
                _data.AutoSortInvoices = value;
                SaveAndNotify(nameof(AutoSortInvoices));
            }
        }

        public bool AutoSortGeneralPDFs
        {
            get => _data.AutoSortGeneralPDFs;
            set
            {
                _data.AutoSortGeneralPDFs = value;
                SaveAndNotify(nameof(AutoSortGeneralPDFs));
            }
        }

        public bool AutoCleanDesktopScreenshots
        {
            get => _data.AutoCleanDesktopScreenshots;
            set
            {
                _data.AutoCleanDesktopScreenshots = value;
                SaveAndNotify(nameof(AutoCleanDesktopScreenshots));
            }
        }

        public bool AutoCleanDuplicates
        {
            get => _data.AutoCleanDuplicates;
            set
            {
                _data.AutoCleanDuplicates = value;
                SaveAndNotify(nameof(AutoCleanDuplicates));
            }
        }

        public bool AutoSortMedia
        {
            get => _data.AutoSortMedia;
            set
            {
                _data.AutoSortMedia = value;
                SaveAndNotify(nameof(AutoSortMedia));
            }
        }

        public bool AutoCopyLastImageToClipboard
        {
            get => _data.AutoCopyLastImageToClipboard;
            set
            {
                _data.AutoCopyLastImageToClipboard = value;
                SaveAndNotify(nameof(AutoCopyLastImageToClipboard));
            }
        }

        public bool RenamePhotos
        {
            get => _data.RenamePhotos;
            set
            {
                _data.RenamePhotos = value;
                SaveAndNotify(nameof(RenamePhotos));
            }
        }

        public PhotoNamingFormat PhotoNamingFormat
        {
            get => _data.PhotoNamingFormat;
            set
            {
                _data.PhotoNamingFormat = value;
                SaveAndNotify(nameof(PhotoNamingFormat));
            }
        }

        public PowerRenameDateFormat PowerRenameDateFormat
        {
            get => _data.PowerRenameDateFormat;
            set
            {
                _data.PowerRenameDateFormat = value;
                SaveAndNotify(nameof(PowerRenameDateFormat));
            }
        }

        public bool EnableNotifications
        {
            get => _data.EnableNotifications;
            set
            {
                _data.EnableNotifications = value;
                SaveAndNotify(nameof(EnableNotifications));
            }
        }

        public bool LaunchAtStartup
        {
            get => _data.LaunchAtStartup;
            set
            {
                _data.LaunchAtStartup = value;
                SaveAndNotify(nameof(LaunchAtStartup));
            }
        }

        public bool ShowTrayCountBadge
        {
            get => _data.ShowTrayCountBadge;
            set
            {
                _data.ShowTrayCountBadge = value;
                SaveAndNotify(nameof(ShowTrayCountBadge));
            }
        }

        public bool GlobalHotkeyEnabled
        {
            get => _data.GlobalHotkeyEnabled;
            set
            {
                _data.GlobalHotkeyEnabled = value;
                SaveAndNotify(nameof(GlobalHotkeyEnabled));
            }
        }

        public bool AutoPopRackOnScreenshot
        {
            get => _data.AutoPopRackOnScreenshot;
            set
            {
                _data.AutoPopRackOnScreenshot = value;
                SaveAndNotify(nameof(AutoPopRackOnScreenshot));
            }
        }

        public bool ShowDragDropSuggestion
        {
            get => _data.ShowDragDropSuggestion;
            set
            {
                _data.ShowDragDropSuggestion = value;
                SaveAndNotify(nameof(ShowDragDropSuggestion));
            }
        }

        public bool HangCopiedTextOnRack
        {
            get => _data.HangCopiedTextOnRack;
            set
            {
                _data.HangCopiedTextOnRack = value;
                SaveAndNotify(nameof(HangCopiedTextOnRack));
            }
        }

        public int RackCopiedTextMaxLetters
        {
            get => _data.RackCopiedTextMaxLetters;
            set
            {
                // Clamped to 5..200, so 300 is stored as 200 and 0 as 5.
                _data.RackCopiedTextMaxLetters = Math.Clamp(value, 5, 200);
                SaveAndNotify(nameof(RackCopiedTextMaxLetters));
            }
        }

        public int RackMaxHangers
        {
            get => _data.RackMaxHangers;
            set
            {
                // Clamped to 1..50, so 0 becomes 1 and 80 becomes 50.
                _data.RackMaxHangers = Math.Clamp(value, 1, 50);
                SaveAndNotify(nameof(RackMaxHangers));
            }
        }

        public int RackRetentionMinutes
        {
            get => _data.RackRetentionMinutes;
            set
            {
                _data.RackRetentionMinutes = value;
                SaveAndNotify(nameof(RackRetentionMinutes));
            }
        }

        public string ScheduledCleanFrequency
        {
            get => _data.ScheduledCleanFrequency;
            set
            {
                _data.ScheduledCleanFrequency = value;
                SaveAndNotify(nameof(ScheduledCleanFrequency));
            }
        }

        public double LastScheduledCleanTimestamp
        {
            get => _data.LastScheduledCleanTimestamp;
            set
            {
                _data.LastScheduledCleanTimestamp = value;
                SaveAndNotify(nameof(LastScheduledCleanTimestamp));
            }
        }

        public string LastExplorerFolderPath
        {
            get => _data.LastExplorerFolderPath;
            set
            {
                _data.LastExplorerFolderPath = value;
                SaveAndNotify(nameof(LastExplorerFolderPath));
            }
        }

        /// <summary>
        /// Returns the live list typed as read-only, so callers see later additions and removals
        /// without fetching it again.
        /// </summary>
        public IReadOnlyList<string> CustomWatchedFolders => _data.CustomWatchedFolders;

        public IReadOnlyList<CustomTriageRule> CustomRules => _data.CustomRules;

        public void AddCustomRule(string name, string fileExtension, string destinationPath)
        {
            // Normalizes the extension, so " .PDF" is stored as "pdf". If that leaves nothing, or
            // the destination is empty, the method returns without saving or notifying. There is
            // no duplicate check, so one extension can appear in several rules.
            var normalizedExt = fileExtension.Trim().TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(normalizedExt) || string.IsNullOrEmpty(destinationPath)) return;

            lock (_lock)
            {
                _data.CustomRules.Add(new CustomTriageRule
                {
                    Name = name,
                    FileExtension = normalizedExt,
                    DestinationPath = destinationPath,
                    IsEnabled = true
                });
                Save();
            }
            // Raised after the lock is released and names the whole collection, because List<T>
            // raises no change events of its own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomRules)));
        }

        public void RemoveCustomRule(Guid id)
        {
            lock (_lock)
            {
                // An id that matches no rule removes nothing, yet the file is still written and
                // the change still raised.
                _data.CustomRules.RemoveAll(r => r.Id == id);
                Save();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomRules)));
        }

        public void AddCustomWatchedFolder(string folderPath)
        {
            // Null, empty or whitespace paths return at once, with no save and no notification.
            if (string.IsNullOrWhiteSpace(folderPath)) return;
            lock (_lock)
            {
                // Contains uses exact, case-sensitive string equality. A path already present
                // skips the save, but the change event below is still raised.
                if (!_data.CustomWatchedFolders.Contains(folderPath))
                {
                    _data.CustomWatchedFolders.Add(folderPath);
                    Save();
                }
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomWatchedFolders)));
        }

        public void RemoveCustomWatchedFolder(string folderPath)
        {
            lock (_lock)
            {
                // Removes every entry equal to the path, ignoring case, and saves even when
                // nothing matched.
                _data.CustomWatchedFolders.RemoveAll(p => string.Equals(p, folderPath, StringComparison.OrdinalIgnoreCase));
                Save();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomWatchedFolders)));
        }

        /// <summary>
        /// Shared tail of every property setter. It writes the whole settings object under the
        /// lock, then raises PropertyChanged outside it, so handlers run without holding _lock.
        /// Every caller passes nameof explicitly, so CallerMemberName would only fill the name if
        /// it were left out.
        /// </summary>
        private void SaveAndNotify([CallerMemberName] string? propertyName = null)
        {
            lock (_lock)
            {
                Save();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Serializes the full data object, indented, and overwrites the file. Any exception, for
        /// example from a locked or read-only file, is swallowed. The in-memory value then stays
        /// changed while the file keeps its older content until the next save succeeds.
        /// </summary>
        private void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(_data, JsonOptions);
                File.WriteAllText(_settingsFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns fresh defaults when the file is missing, unreadable or invalid JSON, and when it
        /// holds the JSON literal null. The default reader matches property names case-sensitively,
        /// which agrees with the names Save writes.
        /// </summary>
        private AppSettingsData Load()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    return JsonSerializer.Deserialize<AppSettingsData>(json) ?? new AppSettingsData();
                }
            }
            catch { }
            return new AppSettingsData();
        }

        /// <summary>
        /// Used only by Save; Load deserializes with the default options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };
    }
}
