/*
 * Exercises four helpers with xUnit: building JSON from name–value pairs, counting photo files in
 * a folder tree up to a cap, writing and keeping a pending crash report, and recognising virtual
 * webcams by name. The crash tests rely on TestEnvironment's module initializer, which moves the
 * local data folder under a temporary root and routes HTTP to a closed port. They also share one
 * crash-pending.json file, so they depend on test parallelisation being turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CrashReporting;
using Xunit;

namespace Fototessere.Tests;

public class JsonHelperTests
{
    [Fact]
    public void ToJson_SerializesPairsInOrderAndTheLastDuplicateWins()
    {
        // The duplicate "tipo" keeps its first position but takes the last value, "scatti". The
        // null is written as JSON null and the list as an array.
        Assert.Equal("""{"tipo":"scatti","indice":2,"nome":null,"scatti":["a.jpg"]}""",
            JsonHelper.ToJson(("tipo", "x"), ("indice", 2), ("nome", null), ("scatti", new List<string> { "a.jpg" }), ("tipo", "scatti")));
        // With no pairs, the result is an empty object.
        Assert.Equal("{}", JsonHelper.ToJson());
    }
}

public class FolderSelectorTests
{
    /// <summary>
    /// Creates empty files named f0 up to f{count-1}; only the extensions matter to the count.
    /// </summary>
    private static void Files(string dir, int count, string extension)
    {
        Directory.CreateDirectory(dir);
        for (int i = 0; i < count; i++) File.WriteAllText(Path.Combine(dir, $"f{i}{extension}"), "");
    }

    [Fact]
    public void CountPhotosInTree_CountsPicturesInAnyCaseTwoLevelsDown()
    {
        string root = TestEnvironment.NewFolder();
        Files(root, 2, ".JPG");
        Files(root, 1, ".txt");
        Files(Path.Combine(root, "DCIM"), 3, ".Png");
        Files(Path.Combine(root, "DCIM", "100CANON"), 4, ".jpeg");
        Files(Path.Combine(root, "DCIM", "100CANON", "deeper"), 5, ".jpg");

        // 2 .JPG in the root, 3 .Png in DCIM and 4 .jpeg in 100CANON make 9. The .txt file is
        // skipped, and the 5 files in "deeper", three levels down, are not counted.
        Assert.Equal(9, FolderSelector.CountPhotosInTree(root));
    }

    [Fact]
    public void CountPhotosInTree_StopsAtTheCap()
    {
        string top = TestEnvironment.NewFolder();
        // Thirty files more than the cap, all in one folder, still give exactly TETTO.
        Files(top, FolderSelector.TETTO + 30, ".jpg");
        Assert.Equal(FolderSelector.TETTO, FolderSelector.CountPhotosInTree(top));

        string split = TestEnvironment.NewFolder();
        Files(split, 150, ".jpg");
        Files(Path.Combine(split, "sub"), 120, ".jpg");
        // 150 files plus 120 files across two levels still give TETTO, so the cap limits the
        // running total, not each folder.
        Assert.Equal(FolderSelector.TETTO, FolderSelector.CountPhotosInTree(split));

        // A folder that does not exist counts as 0 instead of throwing.
        Assert.Equal(0, FolderSelector.CountPhotosInTree(Path.Combine(split, "missing")));
    }
}

public class CrashReporterTests
{
    private static string PendingFile => Path.Combine(StoragePaths.Impostazioni, "crash-pending.json");

    private static JsonElement ReadPending() => JsonDocument.Parse(File.ReadAllText(PendingFile)).RootElement;

    [Fact]
    public void WriteCrashLog_KeepsTheFirstReportUntilAFatalOneReplacesIt()
    {
        // The log holds 50000 characters: 30000 'a' followed by 20000 'b'. The assertion on the
        // log shows that the report keeps only the last 20000.
        string log = new string('a', 30000) + new string('b', 20000);
        File.WriteAllText(Path.Combine(StoragePaths.Impostazioni, "activity.log"), log);
        CrashReporter.Licenza = "ABC-123";

        CrashReporter.WriteCrashLog(new InvalidOperationException("primo"), "test.uno", false);
        var first = ReadPending();
        Assert.Equal("test.uno", first.GetProperty("dove").GetString());
        Assert.False(first.GetProperty("fatale").GetBoolean());
        Assert.Equal(typeof(InvalidOperationException).FullName, first.GetProperty("tipo").GetString());
        Assert.Equal("primo", first.GetProperty("messaggio").GetString());
        Assert.Contains("primo", first.GetProperty("stackTrace").GetString());
        Assert.Equal(new string('b', 20000), first.GetProperty("log").GetString());
        Assert.Equal(Environment.MachineName, first.GetProperty("machine").GetString());
        Assert.Equal("ABC-123", first.GetProperty("Licenza").GetString());
        Assert.True(DateTime.TryParse(first.GetProperty("timestamp").GetString(), out _));

        // A second non-fatal report leaves the pending file unchanged.
        CrashReporter.WriteCrashLog(new Exception("secondo"), "test.due", false);
        Assert.Equal("test.uno", ReadPending().GetProperty("dove").GetString());

        // A fatal report overwrites the pending one.
        CrashReporter.WriteCrashLog(new Exception("fatale"), "test.tre", true);
        var fatal = ReadPending();
        Assert.Equal("test.tre", fatal.GetProperty("dove").GetString());
        Assert.True(fatal.GetProperty("fatale").GetBoolean());
    }

    [Fact]
    public void SendPendingLogs_KeepsTheReportWhenTheServerCannotBeReached()
    {
        // The server cannot be reached, so the file must stay byte-for-byte the same.
        File.WriteAllText(PendingFile, """{"dove":"pending"}""");
        CrashReporter.SendPendingLogs();
        Assert.Equal("""{"dove":"pending"}""", File.ReadAllText(PendingFile));
    }
}

public class WebcamServiceTests
{
    [Theory]
    [InlineData("OBS Virtual Camera", true)]
    [InlineData("Camo", true)]
    [InlineData("DroidCam Source 3", true)]
    [InlineData("Integrated Webcam", false)]
    [InlineData("Logitech BRIO", false)]
    public void IsVirtuale_HidesKnownVirtualCamerasWhateverTheCase(string nome, bool virtuale)
    {
        Assert.Equal(virtuale, WebcamService.IsVirtuale(nome));
    }
}
