/*
 * Reads text from up to the first three pages of a PDF with PdfPig, lowercases it, and passes it,
 * with the file name and the current time, to a static keyword classifier. The classifier tests
 * keyword lists in a fixed order: certificate, invoice, bank statement, then resume. The first
 * list that matches sets the category and a suggested name that starts with the date as
 * yyyy-MM-dd. Text that matches no list falls back to General, and a PDF that cannot be opened or
 * read yields General with a null name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;

namespace EltaZa.Core.Services
{
    /// <summary>
    /// Lightweight document analyzer that parses the first 3 pages of a PDF
    /// to guess its category and suggest a dated file name.
    /// </summary>
    public sealed class DocumentClassifier
    {
        /// <summary>
        /// The class keeps no instance state, so this one instance can serve every caller.
        /// </summary>
        public static readonly DocumentClassifier Shared = new DocumentClassifier();

        /// <summary>
        /// Every keyword list is matched as lowercase substrings of lowercased text, so entries
        /// must stay lowercase; a keyword also matches inside longer words.
        /// </summary>
        private static readonly string[] InvoiceKeywords = {
            "invoice", "receipt", "bill to", "tax invoice", "order confirmation",
            "payment received", "subtotal", "amount due", "vat number"
        };

        private static readonly string[] CertificateKeywords = {
            "inschrijvingsattest", "attest", "certificate", "certification", "certificat", "diploma", "academic record", "enrollment certificate"
        };

        private static readonly string[] BankKeywords = {
            "account statement", "bank statement", "rekeningafschrift", "iban", "bic",
            "opening balance", "closing balance", "saldo"
        };

        /// <summary>
        /// Resume keywords are tested last, so a document containing both "education" and "iban" is
        /// classified as a bank statement.
        /// </summary>
        private static readonly string[] ResumeKeywords = {
            "curriculum vitae", "resume", "cv", "work experience", "education", "skills & abilities"
        };

        /// <summary>
        /// Analyzes the first 3 pages of a PDF.
        /// </summary>
        public (PDFCategory Category, string SuggestedName) AnalyzePdf(string pdfPath)
        {
            var combinedText = new System.Text.StringBuilder();
            try
            {
                using (var document = PdfDocument.Open(pdfPath))
                {
                    // Caps reading at three pages; PdfPig page numbers are 1-based, so the loop
                    // runs from 1 to pagesToRead inclusive.
                    int pagesToRead = Math.Min(document.NumberOfPages, 3);
                    for (int i = 1; i <= pagesToRead; i++)
                    {
                        var page = document.GetPage(i);
                        var pageText = page?.Text;
                        if (!string.IsNullOrEmpty(pageText))
                        {
                            // The leading space keeps the last word of one page from joining the
                            // first word of the next; lowercasing here meets
                            // ClassifyExtractedText's expectation of lowercase text.
                            combinedText.Append(' ').Append(pageText.ToLowerInvariant());
                        }
                    }
                }
            }
            catch
            {
                // Corrupted or locked PDF. Fallback to general organization.
                return (PDFCategory.General, null);
            }

            // The clock is passed in rather than read inside the static method, so classification
            // can be run with a fixed date.
            return ClassifyExtractedText(combinedText.ToString(), Path.GetFileName(pdfPath), DateTime.Now);
        }

        /// <summary>
        /// lowerText must already be lowercase; only the certificate check also looks at the file
        /// name, which is lowercased here for that purpose.
        /// </summary>
        public static (PDFCategory Category, string SuggestedName) ClassifyExtractedText(string lowerText, string fileName, DateTime now)
        {
            string todayStr = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string lowerFileName = fileName.ToLowerInvariant();
            string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

            // 1. Certificate Detection (placed before invoice to prevent cross-classification)
            if (CertificateKeywords.Any(k => lowerText.Contains(k) || lowerFileName.Contains(k)))
            {
                // Because the file name is checked too, "attest_scan.pdf" with no readable text
                // still becomes the date followed by "_Certificate_attest_scan.pdf".
                string newName = $"{todayStr}_Certificate_{nameWithoutExt}.pdf";
                return (PDFCategory.Certificate, newName);
            }

            // 2. Invoice / Receipt Detection
            if (InvoiceKeywords.Any(lowerText.Contains))
            {
                // Vendors are tested in the listed order and the first hit wins; with no vendor
                // found the name becomes the date plus "_Receipt_Receipt.pdf".
                string company = "Receipt";
                if (lowerText.Contains("apple")) company = "Apple";
                else if (lowerText.Contains("amazon")) company = "Amazon";
                else if (lowerText.Contains("stripe")) company = "Stripe";
                else if (lowerText.Contains("google")) company = "Google";
                else if (lowerText.Contains("uber")) company = "Uber";

                string newName = $"{todayStr}_{company}_Receipt.pdf";
                return (PDFCategory.Invoice, newName);
            }

            // 3. Bank Statement Detection
            if (BankKeywords.Any(lowerText.Contains))
            {
                // Bank statements and resumes get fixed names that drop the original file name.
                string newName = $"{todayStr}_Bank_Statement.pdf";
                return (PDFCategory.BankStatement, newName);
            }

            // 4. Resume Detection
            if (ResumeKeywords.Any(lowerText.Contains))
            {
                string newName = $"{todayStr}_Resume.pdf";
                return (PDFCategory.Resume, newName);
            }

            // Fallback
            return (PDFCategory.General, $"{todayStr}_{fileName}");
        }
    }
}
