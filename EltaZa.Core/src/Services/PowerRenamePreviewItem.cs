/*
 * Pairs a file's current and proposed names and flags a case-sensitive change.
 */
namespace EltaZa.Core.Services;

public sealed record PowerRenamePreviewItem(
    string SourcePath,
    string OriginalName,
    string ProposedName)
{
    public bool WillChange => !string.Equals(OriginalName, ProposedName, StringComparison.Ordinal);
}
