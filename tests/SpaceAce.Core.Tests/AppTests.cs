/*
 * Checks snapshot files, the Loc string table and the mapping of .NET exceptions and native error
 * codes to scan error codes, with ModelTests.Sample as the model to store. xUnit makes a new
 * instance for each test, so each test gets its own temporary file path. Dispose deletes that file
 * and sets Loc back to German, because the locale is set through static calls and the next test
 * would see it. The refusal test damages copies of one saved file in one way at a time and checks
 * the message Load gives for each.
 */
using SpaceAce.App.Localization;
using SpaceAce.App.Scanning;
using SpaceAce.Core.Model;
using SpaceAce.Core.Scanning;
using Xunit;

namespace SpaceAce.Core.Tests;

public class AppTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".spacescan");

    public void Dispose()
    {
        File.Delete(_path);
        // German is the start locale that Loc_LooksUpGermanAndEnglishAndFallsBack asserts first,
        // so resetting here keeps that check true whichever test ran before it.
        Loc.SetLocale("de");
    }

    [Fact]
    public void Snapshot_SavesAndLoadsModelTimeAndRoot()
    {
        // The Utc kind lets the Kind check below show that Load hands back UTC, not just the same
        // ticks.
        var taken = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
        SnapshotFile.Save(_path, ModelTests.Sample(), taken, "C:\\");

        var (model, takenUtc, root) = SnapshotFile.Load(_path);

        Assert.Equal(taken, takenUtc);
        Assert.Equal(DateTimeKind.Utc, takenUtc.Kind);
        Assert.Equal("C:\\", root);
        // 35 is the root's total logical size in Sample, so the columns came back intact.
        Assert.Equal(35, model.AggLogical[0]);
    }

    [Fact]
    public void Snapshot_RefusesOtherFilesVersionsAndDamage()
    {
        Loc.SetLocale("en");
        File.WriteAllBytes(_path, new byte[16]);
        Assert.Equal("Not a SpaceAce snapshot file.",
            Assert.Throws<InvalidDataException>(() => SnapshotFile.Load(_path)).Message);

        SnapshotFile.Save(_path, ModelTests.Sample(), DateTime.UtcNow, "C:\\");
        byte[] good = File.ReadAllBytes(_path);
        byte[] version = (byte[])good.Clone();
        // The expected message shows byte 4 holds the version; patching a clone leaves good intact
        // for the truncation case.
        version[4] = 9;
        File.WriteAllBytes(_path, version);
        Assert.Equal("Unsupported snapshot version.",
            Assert.Throws<InvalidDataException>(() => SnapshotFile.Load(_path)).Message);

        // Dropping the last four bytes makes the reader run out; Load wraps the
        // EndOfStreamException in an InvalidDataException with its own message.
        File.WriteAllBytes(_path, good[..^4]);
        var damaged = Assert.Throws<InvalidDataException>(() => SnapshotFile.Load(_path));
        Assert.Equal("The snapshot file is damaged or incomplete.", damaged.Message);
        Assert.IsType<EndOfStreamException>(damaged.InnerException);
    }

    [Fact]
    public void Loc_LooksUpGermanAndEnglishAndFallsBack()
    {
        // The OS language cannot be read here, so the shell starts in German.
        Assert.Equal("de", Loc.Lang);
        Assert.Equal("Pfad kopiert", Loc.T("toast.pathCopied"));
        Loc.SetLocale("en-GB");
        Assert.Equal("en", Loc.Lang);
        Assert.Equal("Exported: a.csv", Loc.T("toast.exported", "a.csv"));
        Loc.SetLocale("");
        Assert.Equal("en", Loc.Lang);
        // An unknown key comes back as itself.
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
        Loc.SetLocale("fr");
        // An unsupported language gives the German text, as Dokumente shows.
        Assert.Equal("Dokumente", Loc.T("places.documents"));
    }

    [Fact]
    public void ErrorCodes_ClassifyNativeFailures()
    {
        Assert.True(ScanErrorCodes.IsDeviceLost(21));
        Assert.False(ScanErrorCodes.IsDeviceLost(5));
        Assert.Equal(ScanRootProblem.Missing, ScanErrorCodes.Classify(3));
        Assert.Equal(ScanRootProblem.AccessDenied, ScanErrorCodes.Classify(1920));
        Assert.Equal(ScanRootProblem.Unavailable, ScanErrorCodes.Classify(21));
        Assert.Equal(5, ScanErrorCodes.FromException(new UnauthorizedAccessException()));
        Assert.Equal(2, ScanErrorCodes.FromException(new FileNotFoundException()));
        Assert.Equal(3, ScanErrorCodes.FromException(new DirectoryNotFoundException()));
        // 0x80070015 is the HRESULT that wraps Win32 code 21, so FromException unwraps it; a bare
        // 0x15 lacks the Win32 facility and gives 0, like an exception with no known code.
        Assert.Equal(21, ScanErrorCodes.FromException(new IOException("x", unchecked((int)0x80070015))));
        Assert.Equal(0, ScanErrorCodes.FromException(new IOException("x", 0x15)));
        Assert.Equal(0, ScanErrorCodes.FromException(new InvalidOperationException()));
    }
}
