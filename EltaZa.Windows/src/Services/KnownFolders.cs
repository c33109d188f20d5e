using System.Runtime.InteropServices;

namespace EltaZa.Windows.Services;

/// <summary>
/// The user's shell folders; Downloads and Screenshots come from the Windows known-folder table.
/// </summary>
public static class KnownFolders
{
    /// <summary>
    /// The value is used only through GetKnownFolderPath, and Downloads falls back to a path under
    /// the user profile.
    /// </summary>
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid ScreenshotsId = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");

    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    public static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    public static string Pictures => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    public static string Videos => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    /// <summary>
    /// When the shell lookup fails, a Downloads folder under the user profile is used, so this
    /// never returns null.
    /// </summary>
    public static string Downloads => GetKnownFolderPath(DownloadsId)
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// The fallback folder inside Pictures may not exist; GetWatchedFolders then drops it.
    /// </summary>
    public static string Screenshots => GetKnownFolderPath(ScreenshotsId) ?? Path.Combine(Pictures, "Screenshots");

    /// <summary>
    /// Downloads, Screenshots and the custom folders, each once and only those that exist.
    /// </summary>
    public static List<string> GetWatchedFolders(IReadOnlyList<string> custom)
    {
        // Distinct keeps the first occurrence and ignores only case, so a trailing separator makes
        // a separate entry.
        return new[] { Downloads, Screenshots }.Concat(custom)
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? GetKnownFolderPath(Guid folderId)
    {
        // Zero is S_OK; any other result gives null so the callers fall back.
        return SHGetKnownFolderPath(folderId, 0, IntPtr.Zero, out var path) == 0 ? path : null;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken,
        [MarshalAs(UnmanagedType.LPWStr)] out string ppszPath);
}
