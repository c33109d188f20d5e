namespace EltaZa.Windows.Views;

/// <summary>
/// The Studio's tabs, in the order of its tab strip.
/// </summary>
public enum StudioTab
{
    MagicRename,
    Metadata,
    Takeout,
    Converter
}
