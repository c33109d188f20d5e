using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

// AppSettings, HistoryManager and the rename undo stack are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaZa.Core.Tests;

internal static class Support
{
    /// <summary>
    /// AppSettings and HistoryManager keep their files under the application-data folder, which on
    /// Linux follows XDG_CONFIG_HOME when the classes are first touched.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTempFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());
    }

    internal static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "eltaza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string MakeImage(string path, int width = 40, int height = 20)
    {
        using var image = new Image<Rgba32>(width, height, new Rgba32(200, 40, 40));
        image.Save(path);
        return path;
    }

    /// <summary>
    /// A JPEG taken 2021-06-15 10:20:30 by "TestCam" at 52°30'N 4°45'E, with an owner name.
    /// </summary>
    internal static string MakeExifJpeg(string path)
    {
        using var image = new Image<Rgba32>(32, 24, new Rgba32(10, 120, 200));
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "TestCam");
        exif.SetValue(ExifTag.DateTimeOriginal, "2021:06:15 10:20:30");
        exif.SetValue(ExifTag.OwnerName, "Jane Doe");
        exif.SetValue(ExifTag.GPSLatitudeRef, "N");
        exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(52, 1), new Rational(30, 1), new Rational(0, 1) });
        exif.SetValue(ExifTag.GPSLongitudeRef, "E");
        exif.SetValue(ExifTag.GPSLongitude, new[] { new Rational(4, 1), new Rational(45, 1), new Rational(0, 1) });
        image.Metadata.ExifProfile = exif;
        image.SaveAsJpeg(path);
        return path;
    }

    /// <summary>
    /// One page a text, written in Helvetica, which every PDF reader has built in.
    /// </summary>
    internal static string MakePdf(string path, params string[] pageTexts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pageTexts)
            builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(40, 700), font);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Answers one request on 127.0.0.1 with the given status and body; returns the URL.
    /// </summary>
    internal static string ServeOnce(string body, int status = 200)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            listener.Stop();
        });
        return url + "version.json";
    }
}
