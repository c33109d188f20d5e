/*
 * Maps each PDF category to a readable label and to the name of the folder its files are sorted
 * into. Any value without its own arm falls back to General Document and Documents.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace EltaZa.Core.Services
{
    public static class PDFCategoryExtensions
    {
        public static string DisplayName(this PDFCategory category) => category switch
        {
            PDFCategory.Invoice => "Receipt / Invoice",
            PDFCategory.Certificate => "Certificate / Attest",
            PDFCategory.BankStatement => "Bank Statement",
            PDFCategory.Resume => "Resume / CV",
            PDFCategory.Presentation => "Presentation / Slides",
            PDFCategory.Ebook => "E-Book / Manual",
            _ => "General Document"
        };

        /// <summary>
        /// Returns a single folder name with no path separators.
        /// </summary>
        public static string DestinationFolder(this PDFCategory category) => category switch
        {
            PDFCategory.Invoice => "Receipts",
            PDFCategory.Certificate => "Certificates",
            PDFCategory.BankStatement => "Financial Statements",
            PDFCategory.Resume => "Career",
            PDFCategory.Presentation => "Presentations",
            PDFCategory.Ebook => "Books & Manuals",
            _ => "Documents"
        };
    }
}
