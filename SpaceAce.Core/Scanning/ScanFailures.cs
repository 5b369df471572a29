namespace SpaceAce.Core.Scanning;

/// <summary>
/// Why a scan root could not work, as reported by the native enumeration.
/// </summary>
public enum ScanRootProblem
{
    /// <summary>The root path does not exist.</summary>
    Missing,
    /// <summary>The root exists but its volume could not be enumerated.</summary>
    Unavailable,
    /// <summary>Access to the root or to its volume was refused.</summary>
    AccessDenied,
}

/// <summary>
/// The scan root could not be enumerated at all.
/// </summary>
public sealed class ScanRootException(string rootPath, ScanRootProblem problem, int win32Error)
    : IOException($"Scan root '{rootPath}' is unavailable ({problem}; error {win32Error}).")
{
    public string RootPath { get; } = rootPath;
    public ScanRootProblem Problem { get; } = problem;
    /// <summary>
    /// Kept beside Problem so callers can tell apart codes that Classify folds into one value.
    /// </summary>
    public int Win32Error { get; } = win32Error;
}

/// <summary>
/// A native directory enumeration returned a device-lost failure. The scan cancels and reports the
/// failing path (and Win32 error) instead of treating the mounted volume as empty or "success".
/// </summary>
public sealed class ScanInterruptedException(string atPath, int win32Error)
    : IOException($"Scan interrupted at '{atPath}' (error {win32Error}).")
{
    public string AtPath { get; } = atPath;
    public int Win32Error { get; } = win32Error;
}

/// <summary>
/// Maps native enumeration failures (Win32 error codes) onto ScanRootProblem.
/// </summary>
internal static class ScanErrorCodes
{
    /// <summary>
    /// Disk, volume, device and network faults. These are never skipped; they fail the
    /// whole scan so the UI can report what happened.
    /// </summary>
    public static bool IsDeviceLost(int err) => err is
        21 or 51 or 53 or 54 or 55 or 58 or 59 or 64 or 67 or 121 or 240 or 433 or
        1117 or 1167 or 1231 or 1236 or 2250;

    /// <summary>
    /// Any code not listed, including 0 from FromException, classifies as Unavailable.
    /// </summary>
    public static ScanRootProblem Classify(int err) => err switch
    {
        2 or 3 or 123 or 161 or 267 => ScanRootProblem.Missing,        // not found or invalid path
        5 or 1920 => ScanRootProblem.AccessDenied,                     // access denied, file cannot be accessed by the system
        _ => ScanRootProblem.Unavailable,
    };

    public static int FromException(Exception ex)
    {
        // Known exception types map to fixed codes first. Other IOExceptions yield a code only
        // when their HResult has the 0x8007 prefix, whose low 16 bits are the Win32 error
        // (0x80070015 gives 21). Anything else yields 0.
        return ex switch
        {
            UnauthorizedAccessException => 5,
            DirectoryNotFoundException => 3,
            FileNotFoundException => 2,
            _ => ex is IOException io && (io.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
                ? io.HResult & 0xFFFF
                : 0,
        };
    }
}
