/*
 * Keeps an in-memory list of triage actions, newest first, and a case-insensitive set of ignored
 * paths, and mirrors both to two JSON files. The files live in a storage directory that defaults
 * to an application-data folder. The constructor creates that directory and loads both files. Each
 * change (Ignore, AddAction, a completed Undo) rewrites both files in full under the same lock
 * that guards reads. Undo moves a file from its recorded destination back to its original path,
 * marks the action undone, and adds that path to the ignored set, so HasProcessed still reports it
 * as handled.
 */
namespace EltaZa.Core.Services;

using System.Text.Json;
using EltaZa.Core.Models;

/// <summary>
/// Manages action history for the Triage Tool, supporting one-click undos and
/// persistent ignored-path tracking.
/// </summary>
public sealed class HistoryManager
{
    /// <summary>
    /// Uses the default directory, so the first use of this class creates that folder and reads the
    /// files from it.
    /// </summary>
    public static readonly HistoryManager Shared = new(null);

    private readonly string _historyPath;
    private readonly string _ignoredPath;
    private readonly object _lock = new();

    /// <summary>
    /// Index 0 is the newest action, because AddAction inserts at the front.
    /// </summary>
    private List<TriageAction> _actions = [];
    private HashSet<string> _ignoredPaths = new(StringComparer.OrdinalIgnoreCase);

    public HistoryManager(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EltaZa");
        Directory.CreateDirectory(dir);

        _historyPath = Path.Combine(dir, "history.json");
        _ignoredPath = Path.Combine(dir, "ignored.json");

        LoadData();
    }

    public bool IsIgnored(string path)
    {
        lock (_lock) return _ignoredPaths.Contains(path);
    }

    public void Ignore(string path)
    {
        lock (_lock)
        {
            _ignoredPaths.Add(path);
            SaveData();
        }
    }

    public bool HasProcessed(string path)
    {
        lock (_lock)
        {
            if (_ignoredPaths.Contains(path)) return true;
            // An undone action no longer counts here, but Undo also adds its original path to the
            // ignored set, so the check above still returns true for it.
            return _actions.Any(a =>
                string.Equals(a.OriginalPath, path, StringComparison.OrdinalIgnoreCase) && !a.IsUndone);
        }
    }

    public void AddAction(TriageAction action)
    {
        lock (_lock)
        {
            // An action is a duplicate only if it has the same path (ignoring case), the same
            // category and is not undone. A duplicate is dropped without saving, while the same
            // path under a different category is recorded.
            var exists = _actions.Any(a =>
                string.Equals(a.OriginalPath, action.OriginalPath, StringComparison.OrdinalIgnoreCase)
                && a.Category == action.Category && !a.IsUndone);
            if (!exists)
            {
                _actions.Insert(0, action);
                SaveData();
            }
        }
    }

    public IReadOnlyList<TriageAction> GetAllActions()
    {
        // Returns a copy, so callers can enumerate it while other threads change the list.
        lock (_lock) return _actions.ToList();
    }

    public void Undo(Guid actionId)
    {
        lock (_lock)
        {
            var index = _actions.FindIndex(a => a.Id == actionId);
            if (index < 0) throw new KeyNotFoundException("Action not found.");

            var action = _actions[index];
            // An action that is already undone, or has no destination, is a silent no-op.
            if (action.IsUndone || string.IsNullOrEmpty(action.DestinationPath)) return;

            if (!File.Exists(action.DestinationPath))
                throw new FileNotFoundException("File no longer exists at destination.", action.DestinationPath);

            _ignoredPaths.Add(action.OriginalPath);

            var parentDir = Path.GetDirectoryName(action.OriginalPath);
            // Recreates the original folder in case it was removed after the move.
            if (!string.IsNullOrEmpty(parentDir)) Directory.CreateDirectory(parentDir);

            // This File.Move overload throws if a file already exists at the original path. The
            // exception propagates and leaves the action not undone.
            File.Move(action.DestinationPath, action.OriginalPath);
            // Replaces the entry in place so its position in the newest-first order is kept.
            _actions[index] = action with { IsUndone = true };
            SaveData();
        }
    }

    /// <summary>
    /// Any I/O or serialization error is swallowed, so the in-memory state stays as changed even
    /// when the files are not updated.
    /// </summary>
    private void SaveData()
    {
        try
        {
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(_historyPath, JsonSerializer.Serialize(_actions, opts));
            File.WriteAllText(_ignoredPath, JsonSerializer.Serialize(_ignoredPaths.ToList(), opts));
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// A failure reading or parsing either file stops loading at that point; anything not yet
    /// loaded keeps its empty default.
    /// </summary>
    private void LoadData()
    {
        try
        {
            if (File.Exists(_historyPath))
                _actions = JsonSerializer.Deserialize<List<TriageAction>>(
                    File.ReadAllText(_historyPath)) ?? [];

            if (File.Exists(_ignoredPath))
            {
                var json = File.ReadAllText(_ignoredPath);
                var paths = JsonSerializer.Deserialize<List<string>>(json) ?? [];
                // Rebuilt with the case-insensitive comparer, because the deserialized list
                // carries none.
                _ignoredPaths = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { /* best-effort */ }
    }
}
