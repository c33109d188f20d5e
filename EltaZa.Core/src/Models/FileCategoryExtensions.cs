/*
 * Maps each FileCategory to a label and an icon-font character for display. Any value without its
 * own case, including Unknown and undefined casts, falls to the default arm: "General" and the
 * last glyph. Invoice and Document share one glyph, so icons alone cannot tell them apart.
 */
namespace EltaZa.Core.Models;

public static class FileCategoryExtensions
{
    public static string DisplayName(this FileCategory category) => category switch
    {
        FileCategory.Invoice => "Receipt / Invoice",
        FileCategory.Installer => "Installer (.msi / .msix / .exe)",
        FileCategory.Archive => "Archive (.zip)",
        FileCategory.Screenshot => "Screenshot",
        FileCategory.Image => "Image (.jpg / .png / .webp)",
        FileCategory.Video => "Video (.mp4 / .mov / .mkv)",
        FileCategory.Document => "Document",
        FileCategory.Duplicate => "Duplicate Cleaned",
        _ => "General"
    };

    /// <summary>
    /// Glyph strings are single escaped characters meant to be drawn in an icon font.
    /// </summary>
    public static string Glyph(this FileCategory category) => category switch
    {
        FileCategory.Invoice => "\uE8A5",
        FileCategory.Installer => "\uE7B8",
        FileCategory.Archive => "\uF012",
        FileCategory.Screenshot => "\uE722",
        FileCategory.Image => "\uE91B",
        FileCategory.Video => "\uE714",
        FileCategory.Document => "\uE8A5",
        FileCategory.Duplicate => "\uE8AB",
        _ => "\uE8F4"
    };
}
