/*
 * Decides whether a path can be scanned by reading the NTFS master file table and runs that scan.
 * An elevated process scans in-process with MftScanner. Otherwise the request goes through
 * TurboClient to the helper service, whose record counts are wrapped into ScanProgress with a
 * drive label. Access-denied and version-mismatch failures from the helper are rethrown as
 * TurboUnavailableException with a reason key ("noAccess", "outdated" or "notInstalled"). The
 * eligibility and readiness checks are meant to precede RunFolder and Run.
 */
using SpaceAce.Core.Interop;
using SpaceAce.Core.Model;
using SpaceAce.Core.Mft;
using SpaceAce.Core.Scanning;
using SpaceAce.Core.Turbo;
using System.IO;

namespace SpaceAce.App.Scanning;

/// <summary>
/// The turbo route: direct MFT reading, elevated directly or through the optional helper service.
/// </summary>
public static class TurboScan
{
    /// <summary>A manually selected folder counts as a turbo folder when it is a subfolder of a fixed NTFS
    /// volume. The relative path is taken from the resolved final path.</summary>
    public static bool IsFolderEligible(string path, out char drive, out string relative)
    {
        // The outputs are set before the try block, so every false return leaves them as '\0' and
        // "".
        drive = '\0';
        relative = "";
        try
        {
            // The resolved final path is preferred; if it is null, the plain full path is used.
            string full = PathConfinement.FinalPath(path) ?? Path.GetFullPath(path);
            // Requires "X:\" plus at least one more character, so a bare root "C:\" or a UNC path
            // is rejected here.
            if (full.Length < 4 || !char.IsAsciiLetter(full[0]) || full[1] != ':' || full[2] != '\\') return false;
            // "D:\Data\Photos\" gives "Data\Photos".
            string rel = full[3..].TrimEnd('\\');
            if (!TurboProtocol.IsValidFolderPath(rel)) return false;
            // full[..3] is the volume root, for example "D:\".
            var info = VolumeInfo.For(full[..3]);
            if (!info.IsNtfs || info.DriveType != System.IO.DriveType.Fixed) return false;
            drive = char.ToUpperInvariant(full[0]);
            relative = rel;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Whether folder scans can use an existing route; outdated reports a helper that is too old
    /// for it.</summary>
    public static bool FolderRouteReady(out bool outdated)
    {
        outdated = false;
        // An elevated process reads the MFT itself and needs no helper.
        if (ElevationHelper.IsElevated()) return true;
        if (!TurboClient.IsInstalled()) return false;
        var s = TurboClient.GetStatus(timeoutMs: 5_000);
        // The outdated flag is raised only for the Outdated state; not installed, no access and
        // other states leave it false.
        if (s.State != TurboState.Ready) { outdated = s.State == TurboState.Outdated; return false; }
        // Even a ready helper counts as outdated when its version lacks folder scanning.
        if (TurboProtocol.CanScanFolders(s.ServiceVersion)) return true;
        outdated = true;
        return false;
    }

    /// <summary>
    /// Unlike Run, this method does not check IsInstalled itself.
    /// </summary>
    public static ScanModel RunFolder(char drive, string relative,
        IProgress<ScanProgress> progress, CancellationToken ct)
    {
        if (ElevationHelper.IsElevated())
            return new MftScanner().ScanFolder(drive, relative, progress, ct);
        string label = $"{drive}: · MFT";
        try
        {
            // The helper reports only a record count, so files, bytes and the remaining
            // ScanProgress fields are sent as 0.
            return TurboClient.ScanFolder(drive, relative,
                new RecordProgress(r => progress.Report(new ScanProgress(r, 0, label, 0))), ct);
        }
        catch (UnauthorizedAccessException) { throw new TurboUnavailableException("noAccess"); }
        catch (TurboException ex) when (ex.Code == TurboProtocol.ErrorCode.AccessDenied)
            { throw new TurboUnavailableException("noAccess"); }
        catch (TurboException ex) when (ex.Code is TurboProtocol.ErrorCode.OutdatedService
            or TurboProtocol.ErrorCode.OutdatedClient)
            { throw new TurboUnavailableException("outdated"); }
    }

    public static bool IsWholeVolume(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            string? root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return false;
            // "D:\" and root "D:\" both trim to "D:", which gives true; "D:\Data" gives false.
            return string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Eligibility check for the scan page: a whole NTFS volume.</summary>
    public static bool IsEligible(string path)
    {
        if (!IsWholeVolume(path)) return false;
        // Unlike the folder check, the drive type is not checked here.
        try { return VolumeInfo.For(path).IsNtfs; }
        catch { return false; }
    }

    /// <summary>Whether the volume route is available at all: elevated directly or with the helper installed.</summary>
    public static bool Available() => ElevationHelper.IsElevated() || TurboClient.IsInstalled();

    public static ScanModel Run(string path, IProgress<ScanProgress> progress, CancellationToken ct)
    {
        // The drive letter is the first character of the full path, so the path is expected to
        // start with a drive letter.
        char letter = char.ToUpperInvariant(Path.GetFullPath(path)[0]);
        if (ElevationHelper.IsElevated())
            return new MftScanner().ScanVolume(letter, progress, ct);
        if (!TurboClient.IsInstalled())
            throw new TurboUnavailableException("notInstalled");
        try
        {
            string label = $"{letter}: · MFT";
            return TurboClient.ScanVolume(letter,
                new RecordProgress(r => progress.Report(new ScanProgress(r, 0, label, 0))), ct);
        }
        catch (UnauthorizedAccessException) { throw new TurboUnavailableException("noAccess"); }
        catch (TurboException ex) when (ex.Code == TurboProtocol.ErrorCode.AccessDenied)
            { throw new TurboUnavailableException("noAccess"); }
        catch (TurboException ex) when (ex.Code is TurboProtocol.ErrorCode.OutdatedService
            or TurboProtocol.ErrorCode.OutdatedClient)
            { throw new TurboUnavailableException("outdated"); }
    }

    /// <summary>
    /// Forwards each value directly to the delegate on the reporting thread.
    /// </summary>
    private sealed class RecordProgress : IProgress<long>
    {
        private readonly Action<long> report;
        public RecordProgress(Action<long> report) { this.report = report; }
        public void Report(long value) => report(value);
    }
}
