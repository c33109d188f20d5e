using System.Numerics;
using System.Text.Json;
using EltaZa.Core.Models;
using EltaZa.Core.Physics;
using EltaZa.Core.Services;
using SixLabors.ImageSharp;
using static EltaZa.Core.Tests.Support;

namespace EltaZa.Core.Tests;

/// <summary>
/// One short test a job of ../shared/JOBS.md, through the Core classes the app calls.
/// </summary>
public class JobTests
{
    [Fact]
    public void Job2_TriageCore_ClassifiesNamesAndRecordsDownloads()
    {
        var downloads = NewTempDir();
        var invoice = MakePdf(Path.Combine(downloads, "scan.pdf"), "Tax Invoice", "Amazon EU order, amount due 12.00");

        var (category, suggested) = DocumentClassifier.Shared.AnalyzePdf(invoice);
        Assert.Equal(PDFCategory.Invoice, category);
        Assert.Equal($"{DateTime.Now:yyyy-MM-dd}_Amazon_Receipt.pdf", suggested);
        Assert.Equal("Receipts", category.DestinationFolder());

        AppSettings.Shared.RenamePhotos = true;
        AppSettings.Shared.PhotoNamingFormat = PhotoNamingFormat.PrefixDate;
        Assert.Equal("Photo_2024-03-05_10-11-12.jpg",
            MediaDateExtractor.Shared.ResolveDateName(Path.Combine(downloads, "IMG_2024-03-05_10-11-12.JPG")));

        AppSettings.Shared.AddCustomRule("Books", ".EPUB", Path.Combine(downloads, "Books"));
        Assert.Contains(AppSettings.Shared.CustomRules, r => r.IsEnabled && r.FileExtension == "epub");

        var filed = Path.Combine(downloads, "Receipts", suggested);
        var action = TriageAction.Create(invoice, filed, "scan.pdf", FileCategory.Invoice, "Filed");
        HistoryManager.Shared.AddAction(action);
        Assert.True(HistoryManager.Shared.HasProcessed(invoice));
        Assert.Equal(action, HistoryManager.Shared.GetAllActions()[0]);
    }

    [Fact]
    public void Job3_HistoryUndo_MovesTheFileBack()
    {
        var dir = NewTempDir();
        var original = Path.Combine(dir, "Downloads", "photo.png");
        var destination = MakeImage(Path.Combine(dir, "photo_filed.png"));
        var action = TriageAction.Create(original, destination, "photo.png", FileCategory.Image, "Filed");
        HistoryManager.Shared.AddAction(action);

        HistoryManager.Shared.Undo(action.Id);

        Assert.True(File.Exists(original));
        Assert.False(File.Exists(destination));
        Assert.True(HistoryManager.Shared.GetAllActions().Single(a => a.Id == action.Id).IsUndone);
        Assert.True(HistoryManager.Shared.IsIgnored(original));
    }

    [Fact]
    public void Job5_Rack_ClothSettlesAndConvertToWritesTheFormat()
    {
        var hanging = new HangingClothController();
        hanging.Configure(100, 140);
        hanging.TriggerDropImpulse(0);
        double t = 0;
        while (hanging.StepTick(t += 1.0 / 60) && t < 10) { }
        Assert.False(hanging.IsAnimating);
        Assert.True(t <= 3.1);
        Assert.True(hanging.Points[ClothGrid.VertexCount - 1].Y > hanging.Points[0].Y);

        var floating = new FloatingDragClothPhysics();
        var pivot = new Vector2(300, 300);
        floating.Reset(pivot, 200, 300, 0);
        for (int i = 1; i <= 240; i++) floating.Step(pivot, i / 60.0);
        var before = floating.LocalPoints.ToArray();
        floating.Step(pivot, 241 / 60.0);
        Assert.All(floating.LocalPoints.Zip(before), p => Assert.True(Vector2.Distance(p.First, p.Second) < 0.5f));
        Assert.True(floating.LocalPoints[ClothGrid.VertexCount - 1].Y > 260);

        var source = MakeImage(Path.Combine(NewTempDir(), "garment.png"), 64, 32);
        var output = BatchConverterService.Shared.ConvertFile(source, TargetImageFormat.Jpg);
        Assert.Equal(Path.ChangeExtension(source, ".jpg"), output);
        using var converted = Image.Load(output, out var format);
        Assert.Equal("JPEG", format.Name);
        Assert.Equal(64, converted.Width);
    }

    [Fact]
    public void Job6_MagicRename_PreviewsRenamesAndUndoes()
    {
        var dir = NewTempDir();
        var paths = new[] { Path.Combine(dir, "beach.txt"), Path.Combine(dir, "city.txt") };
        foreach (var p in paths) File.WriteAllText(p, p);
        var engine = new PowerRenameEngine { Mode = PowerRenameMode.Format, FormatPattern = "{name}_{counter}" };

        var previews = engine.BuildPreviews(paths);
        Assert.Equal(new[] { "beach_001.txt", "city_002.txt" }, previews.Select(p => p.ProposedName));

        Assert.Equal(2, engine.Execute(previews));
        Assert.Equal(new[] { "beach_001.txt", "city_002.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());

        ExplorerUndoRedoManager.Shared.PerformUndo();
        Assert.Equal(new[] { "beach.txt", "city.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Job7_Metadata_InspectsStripsAndShifts()
    {
        var photo = MakeExifJpeg(Path.Combine(NewTempDir(), "holiday.jpg"));

        var info = MetadataModifier.Shared.InspectEXIF(photo);
        Assert.Equal("TestCam", info.CameraMake);
        Assert.Equal(new DateTime(2021, 6, 15, 10, 20, 30), info.ExifDateOriginal);
        Assert.Equal(52.5, info.Latitude!.Value, 3);
        Assert.Equal(4.75, info.Longitude!.Value, 3);
        Assert.Equal((32, 24), (info.PixelWidth, info.PixelHeight));

        Assert.Equal(1, MetadataModifier.Shared.StripGPSAndPrivacyEXIF(new[] { photo }));
        var stripped = MetadataModifier.Shared.InspectEXIF(photo);
        Assert.False(stripped.HasGPS);
        Assert.Equal(info.ExifDateOriginal, stripped.ExifDateOriginal);

        Assert.Equal(1, MetadataModifier.Shared.ShiftDates(new[] { photo }, TimeSpan.FromHours(2)));
        Assert.Equal(new DateTime(2021, 6, 15, 12, 20, 30), File.GetLastWriteTime(photo));
    }

    [Fact]
    public void Job8_Takeout_PairsSidecarsAndRestoresDates()
    {
        var dir = NewTempDir();
        var photo = MakeImage(Path.Combine(dir, "IMG_0001.jpg"));
        var sidecar = Path.Combine(dir, "IMG_0001.jpg.supplemental-metadata.json");
        File.WriteAllText(sidecar, """{"photoTakenTime": {"timestamp": "1600000000"}, "geoData": {"latitude": 48.85, "longitude": 2.35}}""");

        var pairs = GooglePhotosTakeoutService.Shared.ScanDirectoryForPairs(dir);
        var match = Assert.Single(pairs);
        Assert.Equal(sidecar, match.JsonPath);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1600000000), match.TakenDate);
        Assert.Equal(48.85, match.Latitude);

        var trashed = new List<string>();
        var report = GooglePhotosTakeoutService.Shared.ProcessBatch(pairs, trashed.Add);
        Assert.Equal((1, 1, 0), (report.MatchedCount, report.ModifiedCount, report.FailedCount));
        Assert.Equal(new[] { sidecar }, trashed);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1600000000).LocalDateTime, File.GetLastWriteTime(photo));
    }

    [Fact]
    public void Job9_ConverterAndPdfs()
    {
        var dir = NewTempDir();
        var images = new[] { MakeImage(Path.Combine(dir, "a.png")), MakeImage(Path.Combine(dir, "b.bmp")) };
        var batch = BatchConverterService.Shared.ConvertBatch(images, TargetImageFormat.Webp, Path.Combine(dir, "out"));
        Assert.Equal((2, 2, 0), (batch.Total, batch.Successful, batch.Failed));
        Assert.All(batch.OutputPaths, p => Assert.Equal("Webp", Image.DetectFormat(p).Name));

        var csv = Path.Combine(dir, "people.csv");
        File.WriteAllText(csv, "name,age\nAda,36\nAlan,41\n");
        var json = BatchConverterService.Shared.ConvertDataFile(csv, "json");
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(json))!;
        Assert.Equal(new[] { "Ada", "Alan" }, rows.Select(r => r["name"]));
        Assert.Equal("41", rows[1]["age"]);

        var first = MakePdf(Path.Combine(dir, "first.pdf"), "Curriculum Vitae", "Work experience");
        var second = MakePdf(Path.Combine(dir, "second.pdf"), "Appendix");
        var merged = Path.Combine(dir, "merged.pdf");
        PDFStudioService.Shared.MergePdfs(new[] { first, second }, merged);
        Assert.Equal(3, PDFStudioService.Shared.GetPageCount(merged));
        var pages = PDFStudioService.Shared.SplitPdf(merged, Path.Combine(dir, "pages"));
        Assert.Equal(new[] { "merged_Page_001.pdf", "merged_Page_002.pdf", "merged_Page_003.pdf" }, pages.Select(Path.GetFileName));
        Assert.Equal(1, PDFStudioService.Shared.GetPageCount(pages[2]));

        Assert.Equal(PDFCategory.Resume, DocumentClassifier.Shared.AnalyzePdf(first).Category);
    }

    [Fact]
    public void Job10_Settings_PersistAndTranslate()
    {
        var settings = AppSettings.Shared;
        settings.AutoSortInvoices = false;
        settings.RackRetentionMinutes = 90;
        settings.ScheduledCleanFrequency = "weekly";
        settings.AddCustomWatchedFolder("/tmp/watched");

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaZa", "settings.json");
        var saved = JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(file))!;
        Assert.False(saved.AutoSortInvoices);
        Assert.Equal(90, saved.RackRetentionMinutes);
        Assert.Equal("weekly", saved.ScheduledCleanFrequency);
        Assert.Contains("/tmp/watched", saved.CustomWatchedFolders);

        settings.Language = AppLanguage.Fr;
        try
        {
            Assert.Equal("fr", JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(file))!.AppLanguageCode);
            Assert.Equal("1 heure", L10n.RetentionLabel(90));
            Assert.Equal("Infini", L10n.RetentionLabel(AppSettings.RackNeverExpiresMinutes));
        }
        finally
        {
            settings.Language = AppLanguage.En;
            settings.AutoSortInvoices = true;
        }
    }

    [Fact]
    public async Task Job11_UpdateCheck_ReadsVersionJson()
    {
        UpdateReceiverService.ManifestUrl = ServeOnce(
            """{"windows": {"version": "0.6.0-beta", "downloadUrl": "http://127.0.0.1/EltaZa.exe", "notes": "Faster rack"}}""");

        var result = await UpdateReceiverService.Shared.CheckForUpdatesAsync();

        Assert.True(result.UpdateAvailable);
        Assert.Equal("0.6.0-beta", result.RemoteVersion);
        Assert.Equal("http://127.0.0.1/EltaZa.exe", result.DownloadUrl);
        Assert.Equal("Update v0.6.0-beta available!", result.StatusMessage);
        Assert.Same(result, UpdateReceiverService.Shared.LastResult);
    }
}
