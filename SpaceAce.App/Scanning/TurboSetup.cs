using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using SpaceAce.Core.Turbo;

namespace SpaceAce.App.Scanning;

/// <summary>
/// Helper-service management inside the settings page: install from the packaged helper, uninstall, and the
/// status the page shows. This layer only reports the outcome.
/// </summary>
public static class TurboSetup
{
    public static string PackagedExe => Path.Combine(AppContext.BaseDirectory, "turbo", "SpaceAce.TurboService.exe");

    public static string InstalledExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "SpaceAce Turbo", "SpaceAce.TurboService.exe");

    /// <summary>(state, installed version, detail) — the caller localises the state key.</summary>
    public static (string State, string? Version, string? Detail) Status()
    {
        // When elevated, the helper is not queried at all.
        if (ElevationHelper.IsElevated()) return ("elevated", null, null);
        var s = TurboClient.GetStatus(timeoutMs: 10_000);
        var state = s.State switch
        {
            TurboState.Ready => TurboProtocol.IsOlderBuild(s.ServiceVersion) ? "update" : "ready",
            TurboState.NotInstalled => "notInstalled",
            TurboState.NoAccess => "noAccess",
            TurboState.Outdated => "outdated",
            _ => "unavailable",
        };
        return (state, s.ServiceVersion, s.Detail);
    }

    /// <summary>Runs the packaged helper's install with elevation and returns its exit code.</summary>
    public static Task<int> InstallAsync()
    {
        if (!File.Exists(PackagedExe))
            throw new FileNotFoundException("Turbo service not found in the app package.", PackagedExe);
        using var identity = WindowsIdentity.GetCurrent();
        // The current user's SID is passed so the helper can be installed for this account.
        string arg = "install " + identity.User!.Value;
        return RunElevatedAsync(PackagedExe, arg);
    }

    public static Task<int> UninstallAsync()
    {
        // Uninstall prefers the installed copy and falls back to the packaged one when that copy
        // is gone.
        string exe = File.Exists(InstalledExe) ? InstalledExe : PackagedExe;
        return RunElevatedAsync(exe, "uninstall");
    }

    /// <summary>Velopack removes only its own files, so the installed helper is uninstalled along with
    /// the app.</summary>
    public static void RemoveOnUninstall()
    {
        try
        {
            // Returns without prompting for elevation when nothing is installed.
            if (!TurboClient.IsInstalled() || !File.Exists(InstalledExe)) return;
            var psi = new ProcessStartInfo(InstalledExe, "uninstall")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Does not wait for the uninstall to finish; only the process handle is released.
            Process.Start(psi)?.Dispose();
        }
        catch { /* cancelled prompt or policy */ }
    }

    private static async Task<int> RunElevatedAsync(string exe, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe, Arguments = arguments, UseShellExecute = true, Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var p = Process.Start(psi)
            ?? throw new InvalidOperationException("Could not start the turbo setup.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // After two minutes this throws OperationCanceledException and leaves the elevated process
        // running.
        await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        return p.ExitCode;
    }
}
