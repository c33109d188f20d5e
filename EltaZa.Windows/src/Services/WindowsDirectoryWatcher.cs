namespace EltaZa.Windows.Services;

/// <summary>
/// Watches the top level of each existing folder and reports files created or renamed into it as
/// new, and changed ones as not new. The callback runs on a thread-pool thread.
/// </summary>
public sealed class WindowsDirectoryWatcher : IDisposable
{
    private readonly List<string> _folders;
    private readonly Action<string, bool> _onFile;
    private readonly List<FileSystemWatcher> _watchers = new();

    public WindowsDirectoryWatcher(IEnumerable<string> folders, Action<string, bool> onFile)
    {
        _folders = folders.ToList();
        _onFile = onFile;
    }

    public void Start()
    {
        foreach (var folder in _folders.Where(Directory.Exists))
        {
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            watcher.Created += (_, e) => Report(e.FullPath, true);
            watcher.Renamed += (_, e) => Report(e.FullPath, true);
            watcher.Changed += (_, e) => Report(e.FullPath, false);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
    }

    private void Report(string path, bool isNewFile)
    {
        // A file still locked by its writer throws; the watcher keeps going and a later event for
        // the same file tries again.
        try { _onFile(path, isNewFile); } catch { }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }
}
