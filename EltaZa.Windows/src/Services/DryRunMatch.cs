/*
 * Immutable record pairing a source file with its category label and destination folder.
 */
namespace EltaZa.Windows.Services;

public sealed record DryRunMatch(
    string SourcePath,
    string FileName,
    string CategoryLabel,
    string DestinationFolder);
