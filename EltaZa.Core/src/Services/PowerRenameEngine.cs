/*
 * Turns file paths into proposed new names, then renames the files on disk. BuildPreviews first
 * derives a name for each file, either by find-and-replace on the stem or from a token pattern,
 * and then strips, recases and sanitizes it; a second pass numbers colliding names when
 * CountOnlyDuplicates is set. Execute moves each file it can and records the batch with
 * ExplorerUndoRedoManager for undo and redo.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace EltaZa.Core.Services;

/// <summary>
/// Magic Rename rules engine: builds rename previews with counters and duplicate detection,
/// and executes them with undo/redo support.
/// </summary>
public sealed class PowerRenameEngine
{
	public PowerRenameMode Mode { get; set; } = PowerRenameMode.Format;
	public bool MatchCase { get; set; }
	public string FindText { get; set; } = string.Empty;
	public string ReplaceText { get; set; } = string.Empty;
	public string FormatPattern { get; set; } = "{date}_{name}";
	public int CounterStart { get; set; } = 1;
	public int CounterDigits { get; set; } = 3;
	public bool RemoveNumbers { get; set; }
	public bool RemoveSymbols { get; set; }
	public PowerRenameCaseMode CaseMode { get; set; } = PowerRenameCaseMode.Keep;
	public bool CountOnlyDuplicates { get; set; }

	public List<PowerRenamePreviewItem> BuildPreviews(IReadOnlyList<string> filePaths)
	{
		var raw = new List<(string path, string original, string ext, string proposed)>(filePaths.Count);
		string datePat = AppSettings.Shared.PowerRenameDateFormat.Pattern();
		int totalCount = filePaths.Count;

		for (int index = 0; index < filePaths.Count; index++)
		{
			string path = filePaths[index];
			string fileName = Path.GetFileName(path);
			string ext = Path.GetExtension(path);
			string stem = Path.GetFileNameWithoutExtension(path);

			string proposed;
			// Replace mode edits only the stem, so the extension is kept.
			if (Mode == PowerRenameMode.Replace)
			{
				if (string.IsNullOrEmpty(FindText))
					proposed = stem;
				else
				{
					var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
					proposed = stem.Replace(FindText, ReplaceText, comparison);
				}
			}
			else
			{
				var extracted = MetadataModifier.Shared.ExtractDateFromFilename(stem);
				// {date} prefers a date parsed from the file name and falls back to creation time,
				// while {creation} always uses creation time; both use the current time if the
				// file is missing.
				DateTime fileDate = extracted ?? (File.Exists(path) ? File.GetCreationTime(path) : DateTime.Now);
				DateTime creationDate = File.Exists(path) ? File.GetCreationTime(path) : DateTime.Now;

				string counterString;
				if (CountOnlyDuplicates)
				{
					// The placeholder stands in for {counter} until the second pass knows which
					// names collide. It is only letters and underscores, so RemoveSymbols keeps
					// it, and the later lookups ignore case, so recasing does not lose it.
					counterString = "__COUNTER_TOKEN__";
				}
				else
				{
					int counterValue = CounterStart + index;
					// Counters follow list position: with CounterStart 1 and CounterDigits 3, the
					// fifth file (index 4) gets 005. The digit count is clamped to 1..8.
					counterString = counterValue.ToString($"D{Math.Clamp(CounterDigits, 1, 8)}", CultureInfo.InvariantCulture);
				}

				string pattern = string.IsNullOrEmpty(FormatPattern) ? "{name}" : FormatPattern;
				proposed = pattern
					.Replace("{date}", fileDate.ToString(datePat, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
					.Replace("{creation}", creationDate.ToString(datePat, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
					.Replace("{name}", stem, StringComparison.OrdinalIgnoreCase)
					.Replace("{counter}", counterString, StringComparison.OrdinalIgnoreCase)
					.Replace("{count}", totalCount.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
					.Replace("{ext}", ext.TrimStart('.'), StringComparison.OrdinalIgnoreCase)
					.Replace("{folder}", Path.GetFileName(Path.GetDirectoryName(path)) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
			}

			// These run after token substitution, so RemoveNumbers also strips the digits produced
			// by {date}, {counter} and {count}.
			if (RemoveNumbers) proposed = Regex.Replace(proposed, @"\d+", string.Empty);
			if (RemoveSymbols) proposed = Regex.Replace(proposed, @"[^\p{L}\p{N}\s_-]+", string.Empty);

			// TitleCase lowercases first because ToTitleCase leaves all-uppercase words as they
			// are.
			proposed = CaseMode switch
			{
				PowerRenameCaseMode.Lowercase => proposed.ToLowerInvariant(),
				PowerRenameCaseMode.Uppercase => proposed.ToUpperInvariant(),
				PowerRenameCaseMode.TitleCase => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(proposed.ToLowerInvariant()),
				_ => proposed
			};

			foreach (char c in Path.GetInvalidFileNameChars())
				proposed = proposed.Replace(c, '_');

			proposed = proposed.Trim();
			if (string.IsNullOrEmpty(proposed))
				proposed = stem;

			raw.Add((path, fileName, ext, proposed));
		}

		// Build final names with duplicate detection
		var results = new List<PowerRenamePreviewItem>(raw.Count);
		var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		var exactMatchCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		foreach (var item in raw)
		{
			string compositeKey = item.proposed + item.ext;
			// Counts proposals per name plus extension, ignoring case, so names that differ only
			// in case still count as a collision.
			exactMatchCount[compositeKey] = exactMatchCount.GetValueOrDefault(compositeKey) + 1;
		}

		foreach (var item in raw)
		{
			string finalName = item.proposed;

			// Without CountOnlyDuplicates, colliding names are left as proposed, and Execute then
			// skips any whose target already exists.
			if (CountOnlyDuplicates)
			{
				string baseName = finalName.Replace("__COUNTER_TOKEN__", string.Empty, StringComparison.OrdinalIgnoreCase) + item.ext;
				// Only colliding names get numbered, per name and in list order: two files
				// proposing photo with no {counter} in the pattern become photo_001 and photo_002
				// at start 1 and 3 digits.
				if (exactMatchCount.GetValueOrDefault(item.proposed + item.ext) > 1)
				{
					int counter = counters.GetValueOrDefault(baseName);
					counters[baseName] = counter + 1;
					int counterValue = CounterStart + counter;
					string counterStr = counterValue.ToString($"D{Math.Clamp(CounterDigits, 1, 8)}", CultureInfo.InvariantCulture);

					finalName = finalName.Contains("__COUNTER_TOKEN__", StringComparison.OrdinalIgnoreCase)
						? finalName.Replace("__COUNTER_TOKEN__", counterStr, StringComparison.OrdinalIgnoreCase)
						: finalName + "_" + counterStr;
				}
				else
				{
					// A unique name drops the placeholder, and any underscores it leaves doubled
					// or at the edges are collapsed or trimmed; if nothing remains, the original
					// stem is used.
					finalName = Regex.Replace(
						finalName.Replace("__COUNTER_TOKEN__", string.Empty, StringComparison.OrdinalIgnoreCase),
						@"_{2,}", "_").Trim('_', ' ');
					if (string.IsNullOrEmpty(finalName))
						finalName = Path.GetFileNameWithoutExtension(item.original);
				}
			}

			results.Add(new PowerRenamePreviewItem(item.path, item.original, finalName + item.ext));
		}

		return results;
	}

	public int Execute(IReadOnlyList<PowerRenamePreviewItem> previews)
	{
		var operations = new List<(string Src, string Dest)>();

		foreach (var item in previews)
		{
			if (!item.WillChange) continue;
			string? folder = Path.GetDirectoryName(item.SourcePath);
			if (string.IsNullOrEmpty(folder)) continue;
			string prop = Path.Combine(folder, item.ProposedName);
			// A taken target is skipped unless it is the source path itself (ignoring case), which
			// lets a case-only rename go ahead.
			if (File.Exists(prop) && !string.Equals(item.SourcePath, prop, StringComparison.OrdinalIgnoreCase)) continue;
			if (!File.Exists(item.SourcePath)) continue;
			// A locked or denied file is skipped like a taken name, so the renames already done
			// are still recorded for undo.
			try { File.Move(item.SourcePath, prop); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
			operations.Add((item.SourcePath, prop));
		}

		if (operations.Count > 0)
		{
			ExplorerUndoRedoManager.Shared.Record(
				title: $"Magic Rename ({operations.Count} items)",
				undo: () =>
				{
					// Undo walks the moves backwards so that chained renames unwind in order,
					// skipping any file that has moved since or whose old name is now taken; redo
					// replays forward under the same check.
					foreach (var (src, dest) in ((IEnumerable<(string, string)>)operations).Reverse())
						if (File.Exists(dest) && !File.Exists(src))
							File.Move(dest, src);
				},
				redo: () =>
				{
					foreach (var (src, dest) in operations)
						if (File.Exists(src) && !File.Exists(dest))
							File.Move(src, dest);
				});
		}

		// Returns the number of files actually moved, which can be fewer than the previews that
		// would change.
		return operations.Count;
	}
}
