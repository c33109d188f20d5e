using Microsoft.VisualBasic.FileIO;

namespace EltaZa.Windows.Services;

/// <summary>
/// Moves files and folders to the Windows Recycle Bin so cleanup actions keep a
/// recoverable fallback instead of permanently deleting user content.
/// </summary>
public static class RecycleBinInterop
{
    /// <summary>
    /// Returns true only when a file or folder at the path was sent to the Recycle Bin; a missing
    /// path or any failure returns false.
    /// </summary>
    public static bool MoveToRecycleBin(string path)
    {
        // Any exception, including a cancelled error dialog, is swallowed so callers only see the
        // boolean result.
        try
        {
            // Files are checked before folders, so a path that exists as a file never reaches the
            // directory branch.
            if (File.Exists(path))
            {
                FileSystem.DeleteFile(
                    path,
                    UIOption.OnlyErrorDialogs,
                    RecycleOption.SendToRecycleBin);
                return true;
            }

            if (Directory.Exists(path))
            {
                FileSystem.DeleteDirectory(
                    path,
                    UIOption.OnlyErrorDialogs,
                    RecycleOption.SendToRecycleBin);
                return true;
            }
        }
        catch
        {
        }
        return false;
    }
}
