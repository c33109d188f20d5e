/*
 * Immutable record of one file move, with enough data to reverse it; Create stamps a fresh Guid
 * and UTC time and starts with IsUndone false.
 */
using System;

namespace EltaZa.Core.Models;

public sealed record TriageAction(
    Guid Id,
    string OriginalPath,
    string DestinationPath,
    string FileName,
    FileCategory Category,
    DateTimeOffset Date,
    bool IsUndone,
    string Summary)
{
    public static TriageAction Create(string originalPath, string destinationPath, string fileName, FileCategory category, string summary)
    {
        return new TriageAction(Guid.NewGuid(), originalPath, destinationPath, fileName, category, DateTimeOffset.UtcNow, false, summary);
    }
}
