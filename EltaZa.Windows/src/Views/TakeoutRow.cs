/*
 * Immutable record that pairs a TakeoutMatchResult with display strings for its media item.
 */
using EltaZa.Core.Services;

namespace EltaZa.Windows.Views;

public sealed record TakeoutRow(
    TakeoutMatchResult RawMatch,
    string MediaName,
    string JsonStatus,
    string TakenDateStr,
    string GpsStr);
