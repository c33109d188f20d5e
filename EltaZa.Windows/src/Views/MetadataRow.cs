/*
 * Immutable record that holds one file's metadata as display strings, with the raw FileEXIFInfo
 * kept alongside.
 */
using EltaZa.Core.Services;

namespace EltaZa.Windows.Views;

public sealed record MetadataRow(
    string FilePath,
    string FileName,
    string Dimensions,
    string ExifDateStr,
    string FsCreatedStr,
    string GpsStr,
    FileEXIFInfo RawInfo);
