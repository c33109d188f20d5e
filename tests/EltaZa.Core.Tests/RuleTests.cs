using System.Globalization;
using System.Text.Json;
using EltaZa.Core.Models;
using EltaZa.Core.Physics;
using EltaZa.Core.Services;
using static EltaZa.Core.Tests.Support;

namespace EltaZa.Core.Tests;

/// <summary>
/// The rules, branches and error paths the jobs rest on, grouped by part.
/// </summary>
public class MetadataRuleTests
{
    [Theory]
    [InlineData("Screenshot 2023-05-14 at 09.30.12", "2023-05-14 09:30:12")]
    [InlineData("signal-2022-01-02-030405", "2022-01-02 03:04:05")]
    [InlineData("IMG_2021-03-04", "2021-03-04 12:00:00")]
    [InlineData("IMG_20190708_101112", "2019-07-08 10:11:12")]
    [InlineData("2023-02-30", null)]
    [InlineData("IMG_20231345", null)]
    public void ExtractDateFromFilename_ReadsEachPatternAndRejectsImpossibleDates(string name, string? expected)
    {
        var date = MetadataModifier.Shared.ExtractDateFromFilename(name);
        Assert.Equal(expected, date?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ExtractDateFromFilename_FallsBackToEpochSeconds()
    {
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime,
            MetadataModifier.Shared.ExtractDateFromFilename("VID-1700000000"));
    }

    [Fact]
    public void UpdateFileCreationDateFromFilename_ReportsANameWithoutDate()
    {
        var file = Path.Combine(NewTempDir(), "notes.txt");
        File.WriteAllText(file, "x");
        var (success, date, message) = MetadataModifier.Shared.UpdateFileCreationDateFromFilename(file);
        Assert.False(success);
        Assert.Null(date);
        Assert.Contains("notes.txt", message);
    }

    [Fact]
    public void ApplySequentialDates_StepsInNameOrderAndSkipsMissingFiles()
    {
        var dir = NewTempDir();
        var b = MakeImage(Path.Combine(dir, "b.png"));
        var a = MakeImage(Path.Combine(dir, "A.png"));
        var start = new DateTime(2020, 1, 1, 8, 0, 0);
        Assert.Equal(2, MetadataModifier.Shared.ApplySequentialDates(new[] { b, Path.Combine(dir, "gone.png"), a }, start, TimeSpan.FromMinutes(1)));
        Assert.Equal(start, File.GetLastWriteTime(a));
        Assert.Equal(start.AddMinutes(1), File.GetLastWriteTime(b));
    }
}

public class MediaDateRuleTests
{
    [Theory]
    [InlineData(PhotoNamingFormat.DateOnly, "2024-03-05.jpg")]
    [InlineData(PhotoNamingFormat.DateSuffix, "2024-03-05_Receipt.jpg")]
    [InlineData(PhotoNamingFormat.OriginalName, "IMG_2024-03-05.JPG")]
    public void ResolveDateName_FollowsTheNamingFormat(PhotoNamingFormat format, string expected)
    {
        AppSettings.Shared.RenamePhotos = true;
        AppSettings.Shared.PhotoNamingFormat = format;
        Assert.Equal(expected, MediaDateExtractor.Shared.ResolveDateName("/in/IMG_2024-03-05.JPG", "Photo", "Receipt"));
    }

    [Fact]
    public void ResolveDateName_ReadsMillisecondEpochNamesAndKeepsNamesWhenRenamingIsOff()
    {
        AppSettings.Shared.PhotoNamingFormat = PhotoNamingFormat.PrefixDate;
        AppSettings.Shared.RenamePhotos = true;
        var local = DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime;
        Assert.Equal($"Video_{local:yyyy-MM-dd_HH-mm-ss}.mp4", MediaDateExtractor.Shared.ResolveDateName("/in/1700000000000.mp4", "Video", ""));

        AppSettings.Shared.RenamePhotos = false;
        try
        {
            Assert.Equal("1700000000000.mp4", MediaDateExtractor.Shared.ResolveDateName("/in/1700000000000.mp4"));
        }
        finally { AppSettings.Shared.RenamePhotos = true; }
    }
}

public class DocumentClassifierRuleTests
{
    private static readonly DateTime Today = new(2024, 3, 5);

    [Theory]
    [InlineData("certificate of enrollment, receipt attached", "letter.pdf", PDFCategory.Certificate, "2024-03-05_Certificate_letter.pdf")]
    [InlineData("", "Attest_2023.pdf", PDFCategory.Certificate, "2024-03-05_Certificate_Attest_2023.pdf")]
    [InlineData("invoice from amazon, paid with apple pay", "x.pdf", PDFCategory.Invoice, "2024-03-05_Apple_Receipt.pdf")]
    [InlineData("subtotal 10.00", "x.pdf", PDFCategory.Invoice, "2024-03-05_Receipt_Receipt.pdf")]
    [InlineData("iban be00 closing balance", "x.pdf", PDFCategory.BankStatement, "2024-03-05_Bank_Statement.pdf")]
    [InlineData("meeting notes", "notes.pdf", PDFCategory.General, "2024-03-05_notes.pdf")]
    public void ClassifyExtractedText_KeepsItsPrecedence(string text, string fileName, PDFCategory category, string name)
    {
        Assert.Equal((category, name), DocumentClassifier.ClassifyExtractedText(text, fileName, Today));
    }

    [Fact]
    public void AnalyzePdf_FallsBackToGeneralForABrokenFile()
    {
        var broken = Path.Combine(NewTempDir(), "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        var (category, name) = DocumentClassifier.Shared.AnalyzePdf(broken);
        Assert.Equal(PDFCategory.General, category);
        Assert.Null(name);
    }
}

public class PowerRenameRuleTests
{
    private static string[] Files(params string[] names)
    {
        var dir = NewTempDir();
        return names.Select(n =>
        {
            var path = Path.Combine(dir, n);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, n);
            return path;
        }).ToArray();
    }

    [Fact]
    public void CountOnlyDuplicates_NumbersRepeatedNamesOnly()
    {
        var engine = new PowerRenameEngine { FormatPattern = "shot_{counter}", CountOnlyDuplicates = true, CounterDigits = 2 };
        var names = engine.BuildPreviews(Files("a.png", "b.png", "c.jpg")).Select(p => p.ProposedName);
        Assert.Equal(new[] { "shot_01.png", "shot_02.png", "shot.jpg" }, names);
    }

    [Fact]
    public void CountOnlyDuplicates_NumbersUnderACaseMode()
    {
        var engine = new PowerRenameEngine { FormatPattern = "Shot_{counter}", CountOnlyDuplicates = true, CounterDigits = 2, CaseMode = PowerRenameCaseMode.Lowercase };
        var names = engine.BuildPreviews(Files("a.png", "b.png", "c.jpg")).Select(p => p.ProposedName);
        Assert.Equal(new[] { "shot_01.png", "shot_02.png", "shot.jpg" }, names);
    }

    [Fact]
    public void FindReplace_HonoursMatchCase()
    {
        var files = Files("Holiday holiday.txt");
        var engine = new PowerRenameEngine { Mode = PowerRenameMode.Replace, FindText = "holiday", ReplaceText = "Trip" };
        Assert.Equal("Trip Trip.txt", engine.BuildPreviews(files)[0].ProposedName);
        engine.MatchCase = true;
        Assert.Equal("Holiday Trip.txt", engine.BuildPreviews(files)[0].ProposedName);
    }

    [Fact]
    public void RemoveSymbolsAndCase_CleanTheStem()
    {
        var engine = new PowerRenameEngine { Mode = PowerRenameMode.Replace, RemoveSymbols = true, CaseMode = PowerRenameCaseMode.Uppercase };
        Assert.Equal("REPORT_V2.txt", engine.BuildPreviews(Files("re#port!_(v2).txt"))[0].ProposedName);
    }

    [Fact]
    public void FolderAndExtTokens_NameTheFolderAndExtension()
    {
        var engine = new PowerRenameEngine { FormatPattern = "{folder}_{name}_{ext}" };
        Assert.Equal("Trips_beach_JPG.JPG", engine.BuildPreviews(Files("Trips/beach.JPG"))[0].ProposedName);
    }

    [Fact]
    public void Redo_RenamesAgainAndANewRenameClearsIt()
    {
        var files = Files("a.txt");
        var engine = new PowerRenameEngine { FormatPattern = "new_{name}" };
        engine.Execute(engine.BuildPreviews(files));
        var undo = ExplorerUndoRedoManager.Shared;
        undo.PerformUndo();
        Assert.True(File.Exists(files[0]));

        undo.PerformRedo();
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(files[0])!, "new_a.txt")));
        undo.PerformUndo();
        engine.Execute(engine.BuildPreviews(files));
        Assert.False(undo.CanRedo);
    }

    [Fact]
    public void Execute_SkipsATargetThatIsTaken()
    {
        var files = Files("a.txt", "b.txt");
        var engine = new PowerRenameEngine { Mode = PowerRenameMode.Replace, FindText = "a", ReplaceText = "b" };
        Assert.Equal(0, engine.Execute(engine.BuildPreviews(files)));
        Assert.True(File.Exists(files[0]));
    }

    [Fact]
    public void Execute_SkipsAFileThatCannotMoveAndKeepsEarlierRenamesUndoable()
    {
        // The second name doubles past the 255-byte limit of a file name, so its move fails.
        var files = Files("a.txt", new string('b', 130) + ".txt");
        var engine = new PowerRenameEngine { FormatPattern = "{name}{name}" };
        Assert.Equal(1, engine.Execute(engine.BuildPreviews(files)));
        ExplorerUndoRedoManager.Shared.PerformUndo();
        Assert.All(files, f => Assert.True(File.Exists(f)));
    }
}

public class BatchConverterRuleTests
{
    [Fact]
    public void ConvertFile_NeverOverwritesAnExistingOutput()
    {
        var source = MakeImage(Path.Combine(NewTempDir(), "photo.png"));
        Assert.EndsWith("photo_1.png", BatchConverterService.Shared.ConvertFile(source, TargetImageFormat.Png));
        Assert.EndsWith("photo_2.png", BatchConverterService.Shared.ConvertFile(source, TargetImageFormat.Png));
    }

    [Fact]
    public void ConvertBatch_RecordsAFailedFileAndGoesOn()
    {
        var dir = NewTempDir();
        var result = BatchConverterService.Shared.ConvertBatch(new[] { Path.Combine(dir, "gone.png"), MakeImage(Path.Combine(dir, "ok.png")) }, TargetImageFormat.Ico);
        Assert.Equal((1, 1), (result.Successful, result.Failed));
        Assert.StartsWith("gone.png: ", result.Errors.Single());
        var ico = File.ReadAllBytes(result.OutputPaths.Single());
        Assert.Equal(new byte[] { 0, 0, 1, 0, 6, 0 }, ico[..6]);
    }

    [Fact]
    public void ConvertFile_PlacesAnImageOnAPageSizedAt96Dpi()
    {
        var pdf = BatchConverterService.Shared.ConvertFile(MakeImage(Path.Combine(NewTempDir(), "wide.png"), 960, 480), TargetImageFormat.Pdf);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        var page = document.GetPage(1);
        Assert.Equal((720.0, 360.0), (page.Width, page.Height));
        Assert.Equal(TargetImageFormat.Jpg, TargetImageFormatExtensions.FromExtension(" .JPEG"));
        Assert.Null(TargetImageFormatExtensions.FromExtension("heic"));
    }

    [Fact]
    public void ConvertDataFile_KeepsQuotedFieldsBothWays()
    {
        var dir = NewTempDir();
        var csv = Path.Combine(dir, "q.csv");
        File.WriteAllText(csv, "name,note\n\"Smith, J\",\"said \"\"hi\"\"\"\n");
        var json = BatchConverterService.Shared.ConvertDataFile(csv, "json");
        var row = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(json))!.Single();
        Assert.Equal("Smith, J", row["name"]);
        Assert.Equal("said \"hi\"", row["note"]);

        var back = BatchConverterService.Shared.ConvertDataFile(json, "csv", Path.Combine(dir, "back"));
        Assert.Equal(new[] { "name,note", "\"Smith, J\",\"said \"\"hi\"\"\"" }, File.ReadAllLines(back));
    }

    [Fact]
    public void ConvertDataFile_WritesASingleRowAsPlainArrays()
    {
        var tsv = Path.Combine(NewTempDir(), "one.tsv");
        File.WriteAllText(tsv, "a\tb\n");
        var json = BatchConverterService.Shared.ConvertDataFile(tsv, ".JSON");
        Assert.Equal(new[] { new[] { "a", "b" } }, JsonSerializer.Deserialize<string[][]>(File.ReadAllText(json)));
    }
}

public class TakeoutRuleTests
{
    [Fact]
    public void ScanDirectoryForPairs_FindsDuplicateAndTruncatedSidecarNames()
    {
        var dir = NewTempDir();
        MakeImage(Path.Combine(dir, "IMG_0001(1).jpg"));
        File.WriteAllText(Path.Combine(dir, "IMG_0001.jpg.supplemental-metadata(1).json"), """{"creationTime": {"timestamp": 1500000000}}""");
        var longName = new string('x', 50) + ".jpg";
        MakeImage(Path.Combine(dir, longName));
        File.WriteAllText(Path.Combine(dir, longName[..46] + ".json"), """{"photoTakenTime": {"timestamp": "1400000000"}}""");

        var pairs = GooglePhotosTakeoutService.Shared.ScanDirectoryForPairs(dir).ToDictionary(m => m.Title, m => m.TakenDate);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1500000000), pairs["IMG_0001(1).jpg"]);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1400000000), pairs[longName]);
    }

    [Fact]
    public void MatchForMediaFile_DoesNotTakeALongerNamesSidecar()
    {
        var dir = NewTempDir();
        File.WriteAllText(Path.Combine(dir, "IMG_10.jpg.json"), "{}");
        Assert.Null(GooglePhotosTakeoutService.Shared.MatchForMediaFile(Path.Combine(dir, "IMG_1.jpg")).JsonPath);
    }

    [Fact]
    public void ProcessBatch_DropsAMatchWithoutADate()
    {
        var dir = NewTempDir();
        var photo = MakeImage(Path.Combine(dir, "a.png"));
        var stamp = File.GetLastWriteTime(photo);
        File.WriteAllText(Path.Combine(dir, "a.png.json"), """{"description": "no date here"}""");

        var pairs = GooglePhotosTakeoutService.Shared.ScanDirectoryForPairs(dir);
        Assert.NotNull(pairs.Single().JsonPath);
        var report = GooglePhotosTakeoutService.Shared.ProcessBatch(pairs, _ => throw new InvalidOperationException());
        Assert.Equal((0, 0), (report.MatchedCount, report.ModifiedCount));
        Assert.Equal(stamp, File.GetLastWriteTime(photo));
    }
}

public class PdfStudioRuleTests
{
    [Fact]
    public void MergePdfs_RefusesWhenNoPagesAreFound()
    {
        var dir = NewTempDir();
        var ex = Assert.Throws<InvalidOperationException>(() =>
            PDFStudioService.Shared.MergePdfs(new[] { Path.Combine(dir, "missing.pdf") }, Path.Combine(dir, "out.pdf")));
        Assert.Equal("No valid PDF pages found to merge.", ex.Message);
        Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
    }

    [Fact]
    public void SplitPdf_NamesChunksByTheirPageRange()
    {
        var dir = NewTempDir();
        var source = MakePdf(Path.Combine(dir, "book.pdf"), "one", "two", "three");
        var parts = PDFStudioService.Shared.SplitPdf(source, dir, 2);
        Assert.Equal(new[] { "book_Part_01_pp1-2.pdf", "book_Part_02_pp3-3.pdf" }, parts.Select(Path.GetFileName));
        Assert.Equal(new[] { 2, 1 }, parts.Select(PDFStudioService.Shared.GetPageCount));
    }

    [Fact]
    public void SaveReorderedPdf_DropsIndicesOutOfRange()
    {
        var dir = NewTempDir();
        var source = MakePdf(Path.Combine(dir, "s.pdf"), "one", "two");
        var output = Path.Combine(dir, "r.pdf");
        PDFStudioService.Shared.SaveReorderedPdf(source, new[] { 1, 5, 0, 1 }, output);
        Assert.Equal(3, PDFStudioService.Shared.GetPageCount(output));
        Assert.Throws<InvalidOperationException>(() => PDFStudioService.Shared.SaveReorderedPdf(source, new[] { -1, 2 }, output));
    }
}

public class AppSettingsRuleTests
{
    [Fact]
    public void Setters_ClampRackLimits()
    {
        var settings = AppSettings.Shared;
        settings.RackCopiedTextMaxLetters = 0;
        Assert.Equal(5, settings.RackCopiedTextMaxLetters);
        settings.RackCopiedTextMaxLetters = 500;
        Assert.Equal(200, settings.RackCopiedTextMaxLetters);
        settings.RackMaxHangers = 0;
        Assert.Equal(1, settings.RackMaxHangers);
        settings.RackMaxHangers = 99;
        Assert.Equal(50, settings.RackMaxHangers);
    }

    [Fact]
    public void CustomRules_AreNormalisedIgnoredWhenIncompleteAndRemovedById()
    {
        var settings = AppSettings.Shared;
        var before = settings.CustomRules.Count;
        settings.AddCustomRule("Scans", "  .TIFF ", "/tmp/scans");
        settings.AddCustomRule("Nothing", " . ", "/tmp/none");
        settings.AddCustomRule("Nowhere", "doc", "");
        var rule = settings.CustomRules.Last();
        Assert.Equal(before + 1, settings.CustomRules.Count);
        Assert.Equal(("Scans", "tiff"), (rule.Name, rule.FileExtension));

        settings.RemoveCustomRule(rule.Id);
        Assert.DoesNotContain(settings.CustomRules, r => r.Id == rule.Id);
    }

    [Fact]
    public void Language_SystemResolvesToAConcreteLanguage()
    {
        Assert.Equal(AppLanguage.ZhHant, AppLanguageExtensions.FromCode("zh-TW"));
        Assert.Equal(AppLanguage.System, AppLanguageExtensions.FromCode("xx"));
        Assert.NotEqual(AppLanguage.System, AppLanguage.System.Resolve());
    }
}

public class HistoryRuleTests
{
    [Fact]
    public void Undo_ReportsAFileThatIsGoneAndAnUnknownAction()
    {
        var history = new HistoryManager(NewTempDir());
        var action = TriageAction.Create("/in/a.png", Path.Combine(NewTempDir(), "gone.png"), "a.png", FileCategory.Image, "Filed");
        history.AddAction(action);

        Assert.Throws<FileNotFoundException>(() => history.Undo(action.Id));
        Assert.False(history.GetAllActions().Single().IsUndone);
        Assert.Throws<KeyNotFoundException>(() => history.Undo(Guid.NewGuid()));
    }

    [Fact]
    public void AddAction_SkipsARepeatAndReloadsFromDisk()
    {
        var dir = NewTempDir();
        var history = new HistoryManager(dir);
        history.AddAction(TriageAction.Create("/in/a.pdf", "/out/a.pdf", "a.pdf", FileCategory.Document, "Filed"));
        history.AddAction(TriageAction.Create("/IN/A.pdf", "/out/a_1.pdf", "a.pdf", FileCategory.Document, "Filed"));
        history.Ignore("/in/b.pdf");

        var reloaded = new HistoryManager(dir);
        Assert.Single(reloaded.GetAllActions());
        Assert.True(reloaded.HasProcessed("/in/a.pdf"));
        Assert.True(reloaded.IsIgnored("/IN/B.PDF"));
    }
}

public class UpdateRuleTests
{
    [Fact]
    public async Task CheckForUpdates_ReportsAnHttpErrorStatus()
    {
        UpdateReceiverService.ManifestUrl = ServeOnce("oops", 503);
        var result = await UpdateReceiverService.Shared.CheckForUpdatesAsync();
        Assert.False(result.UpdateAvailable);
        Assert.Equal("Update server returned HTTP 503.", result.StatusMessage);
    }

    [Fact]
    public async Task CheckForUpdates_ReportsAMissingWindowsEntryAndAnOlderVersion()
    {
        UpdateReceiverService.ManifestUrl = ServeOnce("""{"mac": {"version": "9.0.0"}}""");
        Assert.Equal("No Windows release entry in version.json.", (await UpdateReceiverService.Shared.CheckForUpdatesAsync()).StatusMessage);

        UpdateReceiverService.ManifestUrl = ServeOnce("""{"windows": {"version": "0.4.9"}}""");
        var result = await UpdateReceiverService.Shared.CheckForUpdatesAsync();
        Assert.False(result.UpdateAvailable);
        Assert.Equal("Up to date (v0.5.0-alpha)", result.StatusMessage);
    }

    [Fact]
    public async Task DownloadAndApply_TakesTheExecutableOnlyFromTheUpdateServer()
    {
        UpdateReceiverService.ManifestUrl = "http://127.0.0.1:9/version.json";
        var (success, message) = await UpdateReceiverService.Shared.DownloadAndApplyWindowsUpdateAsync("http://127.0.0.2:9/EltaZa.exe");
        Assert.False(success);
        Assert.Equal("Update download is not from the update server.", message);
    }

    [Fact]
    public void CompareVersions_IgnoresPreReleaseSuffixes()
    {
        Assert.True(UpdateReceiverService.CompareVersions("0.10.0", "0.9.1") > 0);
        Assert.Equal(0, UpdateReceiverService.CompareVersions("0.5.0-beta", "0.5.0"));
    }
}

public class PhysicsRuleTests
{
    [Fact]
    public void BuildTriangleIndices_CoversTheGridWithTwoTrianglesAQuad()
    {
        var indices = HangingClothController.BuildTriangleIndices();
        Assert.Equal(360, indices.Length);
        Assert.Equal(new ushort[] { 0, 1, 7, 1, 8, 7 }, indices[..6]);
        Assert.Equal(ClothGrid.VertexCount - 1, indices.Max());
    }

    [Fact]
    public void HangingCloth_IgnoresEmptySizesAndDoesNotAnimateUnconfigured()
    {
        var cloth = new HangingClothController();
        cloth.Configure(0, 100);
        cloth.TriggerDropImpulse(0);
        Assert.False(cloth.StepTick(0.1));
        Assert.Empty(cloth.Points);
    }

    [Fact]
    public void FloatingCloth_KeepsTheImageAspectWithinItsBounds()
    {
        var physics = new FloatingDragClothPhysics();
        physics.Reset(new System.Numerics.Vector2(0, 0), 1000, 500, 0);
        Assert.Equal((156, 78), (physics.ClothWidth, physics.ClothHeight));
        physics.Reset(new System.Numerics.Vector2(0, 0), 10, 1000, 0);
        Assert.Equal(48, physics.ClothWidth);
    }
}
