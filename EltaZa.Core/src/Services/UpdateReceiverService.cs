/*
 * Checks a JSON manifest for a newer Windows build and can replace the running executable with it.
 * CheckForUpdatesAsync reads the manifest's windows entry and compares its numeric version with
 * the built-in one through CompareVersions. It reports every outcome, failures included, as an
 * UpdateCheckResult that is stored in LastResult and passed to UpdateChecked.
 * DownloadAndApplyWindowsUpdateAsync checks the URL and the downloaded bytes, stages the file
 * beside the executable, and hands the swap and restart to a detached cmd.exe.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace EltaZa.Core.Services;

/// <summary>
/// Update checker — reads version.json and can download and apply a new Windows executable.
/// </summary>
public sealed class UpdateReceiverService
{
    public static readonly UpdateReceiverService Shared = new();

    public const string CurrentVersionDisplay = "0.5.0-alpha";
    public const string CurrentNumericVersion = "0.5.0";

    public static string ManifestUrl { get; set; } = "https://downloads.example/version.json";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public UpdateCheckResult? LastResult { get; private set; }

    public event Action<UpdateCheckResult>? UpdateChecked;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            // Disables caching so that a stale manifest cannot hide a new release.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var r = new UpdateCheckResult(false, CurrentVersionDisplay, CurrentVersionDisplay, "", null,
                    $"Update server returned HTTP {(int)resp.StatusCode}.");
                LastResult = r;
                UpdateChecked?.Invoke(r);
                return r;
            }

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("windows", out var win))
            {
                var r = new UpdateCheckResult(false, CurrentVersionDisplay, CurrentVersionDisplay, "", null,
                    "No Windows release entry in version.json.");
                LastResult = r;
                UpdateChecked?.Invoke(r);
                return r;
            }

            // A missing version property throws here, and the catch below reports it as a failed
            // check.
            var remoteVersion = win.GetProperty("version").GetString() ?? CurrentVersionDisplay;
            // Without numericVersion, the pre-release suffix is cut off the display version, so
            // 1.2.0-beta compares as 1.2.0.
            var remoteNumeric = win.TryGetProperty("numericVersion", out var nv)
                ? nv.GetString() ?? remoteVersion.Split('-')[0]
                : remoteVersion.Split('-')[0];
            var downloadUrl = win.TryGetProperty("downloadUrl", out var du)
                ? du.GetString() ?? "https://downloads.example/EltaZa.exe"
                : "https://downloads.example/EltaZa.exe";
            var notes = win.TryGetProperty("notes", out var noteProp) ? noteProp.GetString() : null;

            bool available = CompareVersions(remoteNumeric, CurrentNumericVersion) > 0;
            var status = available
                ? "Update v" + remoteVersion + " available!"
                : "Up to date (v" + CurrentVersionDisplay + ")";

            var result = new UpdateCheckResult(available, CurrentVersionDisplay, remoteVersion, downloadUrl, notes, status);
            LastResult = result;
            UpdateChecked?.Invoke(result);
            return result;
        }
        catch (Exception ex)
        {
            var r = new UpdateCheckResult(false, CurrentVersionDisplay, CurrentVersionDisplay, "", null,
                "Update check failed: " + ex.Message);
            LastResult = r;
            UpdateChecked?.Invoke(r);
            return r;
        }
    }

    public async Task<(bool Success, string Message)> DownloadAndApplyWindowsUpdateAsync(string downloadUrl)
    {
        try
        {
            var currentExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(currentExe) || !File.Exists(currentExe))
                return (false, "Cannot locate running EltaZa.exe path.");

            var exeDir = Path.GetDirectoryName(currentExe) ?? Path.GetTempPath();
            var stagedExe = Path.Combine(exeDir, "EltaZa_update.exe");
            // The paths go inside a quoted cmd.exe command line, where a percent sign would expand
            // a variable and a quote would end the argument.
            if (stagedExe.Contains('%') || stagedExe.Contains('"') || currentExe.Contains('%') || currentExe.Contains('"'))
                return (false, "Update path contains characters that cannot be passed to the command shell.");

            // The executable is only taken from the update server that serves version.json.
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) ||
                Uri.Compare(downloadUri, new Uri(ManifestUrl), UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
                return (false, "Update download is not from the update server.");

            // Uses a separate client with a three-minute timeout, since the shared one gives up
            // after 15 seconds.
            using var dlClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            var bytes = await dlClient.GetByteArrayAsync(downloadUrl).ConfigureAwait(false);
            // Rejects files under 100 KB and files that do not start with the MZ header that
            // Windows executables begin with.
            if (bytes.Length < 102400 || bytes[0] != 0x4D || bytes[1] != 0x5A)
                return (false, "Downloaded file is not a valid Windows executable.");

            await File.WriteAllBytesAsync(stagedExe, bytes).ConfigureAwait(false);
            // The two-second wait gives this process time to exit, since Windows does not let a
            // running executable be overwritten; the move then replaces it and the new build is
            // started. Success is reported as soon as cmd.exe launches, not when the swap
            // completes.
            var batchArgs = $"/C timeout /t 2 /nobreak >nul & move /Y \"{stagedExe}\" \"{currentExe}\" & start \"\" \"{currentExe}\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = batchArgs,
                CreateNoWindow = true,
                UseShellExecute = false
            });
            return (true, "Applying update and restarting...");
        }
        catch (Exception ex)
        {
            return (false, "Update download failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Compares the parts before any hyphen as System.Version values, so 0.10.0 counts as newer
    /// than 0.9.0. If either part fails to parse, as a single number like 2 does, it falls back to
    /// a case-insensitive ordinal comparison of the full strings.
    /// </summary>
    public static int CompareVersions(string lhs, string rhs)
    {
        var l = lhs.Split('-')[0];
        var r = rhs.Split('-')[0];
        if (Version.TryParse(l, out var lv) && Version.TryParse(r, out var rv))
            return lv.CompareTo(rv);
        return string.Compare(lhs, rhs, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Failed checks report the current version as the remote version and leave DownloadUrl empty.
/// </summary>
public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion,
    string RemoteVersion,
    string DownloadUrl,
    string? Notes,
    string StatusMessage);
