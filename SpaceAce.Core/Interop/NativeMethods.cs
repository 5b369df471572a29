/*
 * Declares kernel32's GetDiskFreeSpaceW, which reports a volume's sectors per cluster, bytes per
 * sector, and its free and total cluster counts.
 */
using System.Runtime.InteropServices;

namespace SpaceAce.Core.Interop;

/// <summary>Win32 calls of the scanner (Windows only).</summary>
internal static class NativeMethods
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetDiskFreeSpaceW(string lpRootPathName, out uint lpSectorsPerCluster,
        out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);
}
