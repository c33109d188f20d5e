/*
 * Converts files to other formats. Images go between common raster formats through ImageSharp,
 * into a one-page PDF through PdfSharpCore, or into a multi-size icon file written byte by byte.
 * Tables go between JSON, CSV and TSV. ConvertFile and ConvertDataFile each pick an output folder,
 * choose a file name not yet present, write to it and return that path. ConvertBatch runs
 * ConvertFile over a list and turns each exception into an error entry, so one bad file does not
 * stop the rest. The service holds no state between calls.
 */
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;

namespace EltaZa.Core.Services
{
    public static class TargetImageFormatExtensions
    {
        /// <summary>
        /// Output file extension for a target format. Values without their own arm fall back to
        /// png.
        /// </summary>
        public static string Extension(this TargetImageFormat format) => format switch
        {
            TargetImageFormat.Jpg => "jpg",
            TargetImageFormat.Png => "png",
            TargetImageFormat.Webp => "webp",
            TargetImageFormat.Bmp => "bmp",
            TargetImageFormat.Tiff => "tiff",
            TargetImageFormat.Gif => "gif",
            TargetImageFormat.Pdf => "pdf",
            TargetImageFormat.Ico => "ico",
            _ => "png"
        };

        /// <summary>
        /// Accepts the extension with or without a dot and in any letter case, so ".JPEG" gives
        /// Jpg. Both jpg/jpeg and tif/tiff are recognized, and anything else gives null.
        /// </summary>
        public static TargetImageFormat? FromExtension(string ext)
        {
            return ext.Trim().TrimStart('.').ToLowerInvariant() switch
            {
                "jpg" or "jpeg" => TargetImageFormat.Jpg,
                "png" => TargetImageFormat.Png,
                "webp" => TargetImageFormat.Webp,
                "bmp" => TargetImageFormat.Bmp,
                "tif" or "tiff" => TargetImageFormat.Tiff,
                "gif" => TargetImageFormat.Gif,
                "pdf" => TargetImageFormat.Pdf,
                "ico" => TargetImageFormat.Ico,
                _ => null
            };
        }
    }

    /// <summary>
    /// After ConvertBatch returns, Successful plus Failed equals Total. OutputPaths holds the
    /// outputs of successful files in input order, and Errors holds one "file name: message" line
    /// per failure.
    /// </summary>
    public sealed class BatchConversionResult
    {
        public int Total { get; init; }
        public int Successful { get; set; }
        public int Failed { get; set; }
        public List<string> OutputPaths { get; } = new();
        public List<string> Errors { get; } = new();
    }

    public sealed class BatchConverterService
    {
        public static readonly BatchConverterService Shared = new();

        public string ConvertFile(string sourcePath, TargetImageFormat format, string? outputDirectory = null)
        {
            // A missing source throws rather than returning a value, and ConvertBatch records that
            // as a failure.
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Source file not found.", sourcePath);
            }

            // Output goes to outputDirectory when given, otherwise beside the source. A bare file
            // name has an empty directory part, so its output lands in the application's base
            // directory.
            string dir = outputDirectory ?? (Path.GetDirectoryName(sourcePath) is { Length: > 0 } sourceDir ? sourceDir : AppContext.BaseDirectory);
            Directory.CreateDirectory(dir);

            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string ext = format.Extension();
            // The name is chosen before any decoding. An existing file with that name is left
            // alone, and the new file gets a numbered suffix instead.
            string targetPath = ResolveUniquePath(dir, baseName, ext);

            // PDF and ICO have their own writers and return before the general decode, so the
            // switch below only handles ImageSharp encoders.
            if (format == TargetImageFormat.Pdf)
            {
                ConvertImageToPdf(sourcePath, targetPath);
                return targetPath;
            }

            if (format == TargetImageFormat.Ico)
            {
                ConvertImageToIco(sourcePath, targetPath);
                return targetPath;
            }

            // Image.Load detects the source format from the file content and throws for data it
            // cannot decode.
            using var image = Image.Load(sourcePath);
            switch (format)
            {
                case TargetImageFormat.Jpg:
                    // JPEG and WebP are saved at quality 90; the other encoders use their default
                    // settings.
                    image.Save(targetPath, new JpegEncoder { Quality = 90 });
                    break;
                case TargetImageFormat.Png:
                    image.Save(targetPath, new PngEncoder());
                    break;
                case TargetImageFormat.Webp:
                    image.Save(targetPath, new WebpEncoder { Quality = 90 });
                    break;
                case TargetImageFormat.Bmp:
                    image.Save(targetPath, new BmpEncoder());
                    break;
                case TargetImageFormat.Tiff:
                    image.Save(targetPath, new TiffEncoder());
                    break;
                case TargetImageFormat.Gif:
                    image.Save(targetPath, new GifEncoder());
                    break;
            }

            return targetPath;
        }

        public BatchConversionResult ConvertBatch(IReadOnlyList<string> sourcePaths, TargetImageFormat format, string? outputDirectory = null, Action<int, int>? progress = null)
        {
            // Total is fixed from the input count. An empty list returns a result of zeros without
            // calling progress.
            var result = new BatchConversionResult { Total = sourcePaths.Count };
            for (int i = 0; i < sourcePaths.Count; i++)
            {
                try
                {
                    var output = ConvertFile(sourcePaths[i], format, outputDirectory);
                    result.Successful++;
                    result.OutputPaths.Add(output);
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    result.Errors.Add($"{Path.GetFileName(sourcePaths[i])}: {ex.Message}");
                }
                // Reports (done, total) after each file whatever its outcome, e.g. (1,3), (2,3),
                // (3,3) for three files. The call sits outside the try, so an exception thrown by
                // the callback ends the batch.
                progress?.Invoke(i + 1, sourcePaths.Count);
            }
            return result;
        }

        public string ConvertDataFile(string sourcePath, string targetExt, string? outputDirectory = null)
        {
            string dir = outputDirectory ?? (Path.GetDirectoryName(sourcePath) is { Length: > 0 } sourceDir ? sourceDir : AppContext.BaseDirectory);
            Directory.CreateDirectory(dir);

            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string targetFmt = targetExt.Trim().TrimStart('.').ToLowerInvariant();
            // Both formats are taken without the dot and lower-cased. A source is parsed as JSON
            // only when its extension is json; every other source is read as delimited text.
            string sourceFmt = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();
            string targetPath = ResolveUniquePath(dir, baseName, targetFmt);

            var rows = new List<List<string>>();

            if (sourceFmt == "json")
            {
                var jsonText = File.ReadAllText(sourcePath, System.Text.Encoding.UTF8);
                using var doc = System.Text.Json.JsonDocument.Parse(jsonText);

                // Only a root array contributes rows. A root object or scalar leaves rows empty,
                // and array items that are not objects are skipped.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var headers = new List<string>();
                    var objList = new List<Dictionary<string, string>>();

                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var dictObj = new Dictionary<string, string>();
                            foreach (var prop in item.EnumerateObject())
                            {
                                // Headers collect in first-seen order across all objects, so
                                // [{"a":1},{"b":"x"}] gives headers a,b and rows 1,"" and "",x.
                                // ToString gives a string's text, and the raw JSON text for
                                // numbers, booleans and nested values.
                                if (!headers.Contains(prop.Name)) headers.Add(prop.Name);
                                dictObj[prop.Name] = prop.Value.ToString();
                            }
                            objList.Add(dictObj);
                        }
                    }

                    // The header row is added only if at least one object had a property;
                    // otherwise rows stays empty.
                    if (headers.Count > 0)
                    {
                        rows.Add(headers);
                        foreach (var dictObj in objList)
                        {
                            rows.Add(headers.Select(h => dictObj.TryGetValue(h, out var v) ? v : string.Empty).ToList());
                        }
                    }
                }
            }
            else
            {
                // Tab for tsv sources, comma for everything else. Each line is parsed on its own,
                // and blank lines are dropped.
                char sep = sourceFmt == "tsv" ? '\t' : ',';
                var lines = File.ReadAllLines(sourcePath, System.Text.Encoding.UTF8);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    rows.Add(ParseDelimitedLine(line, sep));
                }
            }

            if (targetFmt == "json")
            {
                // With a header row plus at least one data row, each data row becomes an object
                // keyed by the headers. A short row fills missing cells with empty strings, cells
                // past the header count are dropped, and a repeated header keeps the later cell.
                if (rows.Count > 1)
                {
                    var headers = rows[0];
                    var objList = rows.Skip(1).Select(r =>
                    {
                        var dictObj = new Dictionary<string, string>();
                        for (int i = 0; i < headers.Count; i++)
                        {
                            dictObj[headers[i]] = i < r.Count ? r[i] : string.Empty;
                        }
                        return dictObj;
                    }).ToList();

                    var json = System.Text.Json.JsonSerializer.Serialize(objList, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(targetPath, json, System.Text.Encoding.UTF8);
                }
                else
                {
                    // Zero or one row is written as a plain array of string arrays: a header-only
                    // table becomes [["a","b"]] and an empty one [].
                    var json = System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(targetPath, json, System.Text.Encoding.UTF8);
                }
            }
            else
            {
                // Every target other than json is written as delimited text, tab-separated only
                // for tsv, with each cell quoted when needed.
                char outSep = targetFmt == "tsv" ? '\t' : ',';
                var lines = rows.Select(r => string.Join(outSep, r.Select(c => EscapeDelimited(c, outSep))));
                File.WriteAllLines(targetPath, lines, System.Text.Encoding.UTF8);
            }

            return targetPath;
        }

        /// <summary>
        /// Tries base.ext, then base_1.ext, base_2.ext and so on. If report.png and report_1.png
        /// exist, report_2.png is returned.
        /// </summary>
        private static string ResolveUniquePath(string dir, string baseName, string ext)
        {
            string candidate = Path.Combine(dir, $"{baseName}.{ext}");
            int counter = 1;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(dir, $"{baseName}_{counter}.{ext}");
                counter++;
            }
            return candidate;
        }

        private static void ConvertImageToPdf(string sourcePath, string targetPdfPath)
        {
            using var ms = new MemoryStream();
            int width, height;
            // Re-encodes the image as PNG into memory and records its pixel size inside this
            // block, so the ImageSharp image is released before the PDF is built.
            using (var image = Image.Load(sourcePath))
            {
                width = image.Width;
                height = image.Height;
                image.Save(ms, new PngEncoder());
            }
            // Rewinds the buffer, since writing left its position at the end and the PDF library
            // reads from the current position.
            ms.Position = 0;

            var doc = new PdfSharpCore.Pdf.PdfDocument();
            try
            {
                var page = doc.AddPage();
                // Treats pixels as 96 per inch and converts them to PDF points at 72 per inch. A
                // 1920×1080 image gives a 1440×810 point page, and the drawn image fills it
                // exactly.
                page.Width = PdfSharpCore.Drawing.XUnit.FromPoint(width * 72.0 / 96.0);
                page.Height = PdfSharpCore.Drawing.XUnit.FromPoint(height * 72.0 / 96.0);
                using var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);
                // The factory hands back the same memory stream, which stays open until the method
                // ends because of its using declaration.
                using var xImg = PdfSharpCore.Drawing.XImage.FromStream(() => ms);
                gfx.DrawImage(xImg, 0, 0, page.Width.Point, page.Height.Point);
                doc.Save(targetPdfPath);
            }
            finally
            {
                // Disposes the document even when drawing or saving throws.
                doc.Dispose();
            }
        }

        private static void ConvertImageToIco(string sourcePath, string targetIcoPath)
        {
            int[] sizes = { 16, 32, 48, 64, 128, 256 };
            var pngBuffers = new List<(int Size, byte[] Data)>();

            using (var image = Image.Load(sourcePath))
            {
                foreach (var sz in sizes)
                {
                    // Pad mode scales the image to fit inside the square and fills the rest with
                    // transparency. A 200×100 source at size 64 becomes a 64×32 picture centered
                    // in a 64×64 frame.
                    using var resized = image.Clone(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new Size(sz, sz),
                        Mode = ResizeMode.Pad,
                        PadColor = Color.Transparent
                    }));
                    using var ms = new MemoryStream();
                    resized.Save(ms, new PngEncoder());
                    // Each size is kept as a complete PNG file, which the icon format accepts as
                    // entry data.
                    pngBuffers.Add((sz, ms.ToArray()));
                }
            }

            using var fs = File.Create(targetIcoPath);
            using var writer = new BinaryWriter(fs);

            // Six-byte header: a reserved zero, type 1 for an icon, then the entry count.
            // BinaryWriter writes little-endian, as the format expects.
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)pngBuffers.Count);

            // Image data starts after the header and one 16-byte directory entry per image. With
            // six sizes the first PNG sits at 6 + 96 = 102, and each later offset adds the
            // previous PNG's length.
            int currentOffset = 6 + (16 * pngBuffers.Count);
            foreach (var (sz, data) in pngBuffers)
            {
                // Width and height are single bytes, so 256 is written as 0, which the format
                // reads as 256.
                writer.Write((byte)(sz == 256 ? 0 : sz));
                writer.Write((byte)(sz == 256 ? 0 : sz));
                // Next come palette count 0, a reserved byte, one color plane, 32 bits per pixel,
                // the PNG's byte length and its offset.
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                writer.Write(data.Length);
                writer.Write(currentOffset);
                currentOffset += data.Length;
            }

            // Data is written in the same order as the directory entries, which the computed
            // offsets rely on.
            foreach (var (_, data) in pngBuffers)
            {
                writer.Write(data);
            }
        }

        /// <summary>
        /// Splits one line into fields with a small quote state machine. A separator inside quotes
        /// is kept, a doubled quote inside quotes becomes one quote, and the enclosing quotes are
        /// dropped. For example a,"b,c","say ""hi""" gives a, b,c and say "hi".
        /// </summary>
        private static List<string> ParseDelimitedLine(string line, char sep)
        {
            var list = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        inQuotes = false;
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    // A quote anywhere in an unquoted field turns quoting on rather than being
                    // kept, so ab"c,d" reads as the single field abc,d.
                    if (c == '"')
                    {
                        inQuotes = true;
                    }
                    else if (c == sep)
                    {
                        list.Add(sb.ToString());
                        sb.Clear();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            // The last field is always added, so a trailing separator yields a final empty field:
            // "a," gives a and an empty string.
            list.Add(sb.ToString());
            return list;
        }

        private static string EscapeDelimited(string val, char sep)
        {
            // Quotes a value only when it holds the separator, a quote or a line feed, and doubles
            // any inner quotes, so say "hi" becomes "say ""hi""".
            if (!val.Contains(sep) && !val.Contains('"') && !val.Contains('\n')) return val;
            return "\"" + val.Replace("\"", "\"\"") + "\"";
        }
    }
}
