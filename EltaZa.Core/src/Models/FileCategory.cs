/*
 * Lists the categories a file can be sorted into; Invoice, as member zero, is the default value.
 */
namespace EltaZa.Core.Models;

public enum FileCategory
{
    Invoice,
    Installer,
    Archive,
    Screenshot,
    Image,
    Video,
    Document,
    Duplicate,
    Unknown
}
