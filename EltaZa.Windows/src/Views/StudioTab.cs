namespace EltaZa.Windows.Views;

/// <summary>
/// The Studio's tabs, in the order of its tab strip.
/// </summary>
public enum StudioTab
{
    MagicRename,
    Metadata,
    Takeout,
    Converter,
    /// <summary>No tab of its own: a new Studio opens on Magic Rename, an open one keeps its tab.</summary>
    Current
}
