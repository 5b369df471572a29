/*
 * Finds the operating system's display language once and uses it to choose German or English
 * strings for the native shell. OsLanguage reads the user's default UI language ID from kernel32,
 * converts it to a locale name, and keeps the name only if it passes a strict character check.
 * Otherwise it uses an empty string. Loc maps any tag beginning with "en" to English and
 * everything else to German; SetLocale can switch this later. T looks a key up in the active
 * dictionary, then in German, and finally returns the key itself.
 */
using System.Runtime.InteropServices;

namespace SpaceAce.App.Localization;

/// <summary>
/// The OS display language, read once at startup — never the process thread's language, which
/// SetThreadUILanguage can override and GetThreadPreferredUILanguages reports first.
/// </summary>
internal static partial class OsLanguage
{
    /// <summary>
    /// Returns the user's UI language as a 16-bit language ID, which LCIDToLocaleName then turns
    /// into a name.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    private static partial ushort GetUserDefaultUILanguage();

    /// <summary>
    /// Writes the locale name into the buffer and returns the number of characters written
    /// including the terminating null, or 0 on failure.
    /// </summary>
    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int LCIDToLocaleName(uint locale, [Out] char[] name, int nameLength, uint flags);

    /// <summary>
    /// Accepts only 2 to 40 letters, digits or hyphens, so a malformed or truncated name becomes an
    /// empty tag rather than leaking into language selection.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9-]{2,40}$")]
    private static partial System.Text.RegularExpressions.Regex SafeTag();

    private static string Read()
    {
        // Any failure of the native calls, such as a missing entry point, yields an empty tag
        // instead of breaking static initialisation.
        try
        {
            ushort lang = GetUserDefaultUILanguage();
            var buf = new char[85];
            int n = LCIDToLocaleName(lang, buf, buf.Length, 0);
            // The returned count includes the null terminator, so "de-DE" comes back as 6 and 5
            // characters are kept; a count of 0 or 1 gives "".
            string tag = n > 1 ? new string(buf, 0, n - 1) : "";
            // An empty tag fails the two-character minimum, so failure and rejection both end as
            // "".
            return SafeTag().IsMatch(tag) ? tag : "";
        }
        catch { return ""; }
    }

    /// <summary>BCP-47 tag of the OS UI language, e.g. “de-DE”; empty when unknown.</summary>
    public static string Tag { get; } = Read();
}

/// <summary>Two hand-rolled languages for the thin native shell (native file dialogs, errors,
/// the WebView2-missing message).</summary>
internal static class Loc
{
    /// <summary>
    /// Starts in English only for tags such as "en-US" or "en-GB"; an unknown tag ("") or "fr-FR"
    /// starts in German. The field is volatile so a language set from one thread is seen by readers
    /// on others.
    /// </summary>
    private static volatile string _lang = OsLanguage.Tag.StartsWith("en", StringComparison.OrdinalIgnoreCase)
        ? "en" : "de";

    /// <summary>Backend locale name ("de" or "en") for the translation dictionary.</summary>
    public static string Lang => _lang;

    /// <summary>Setting change from the UI: "de" / "en"; an empty tag keeps the current language.</summary>
    public static void SetLocale(string? tag)
    {
        // Null or empty leaves the language unchanged, so a blank setting never resets it.
        if (string.IsNullOrEmpty(tag)) return;
        // Any tag not starting with "en" selects German, for example "fr" becomes "de".
        string lang = tag.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
        _lang = lang;
    }

    /// <summary>
    /// German is also the fallback for every key missing from the English table. {0} and {1}
    /// placeholders must match the arguments passed to the formatting overload of T.
    /// </summary>
    private static readonly Dictionary<string, string> De = new()
    {
        ["folder.pickTitle"] = "Ordner zum Scannen wählen",
        ["dialog.diffTitle"] = "Snapshot als Vergleichsbasis wählen",
        ["snapshot.filter"] = "SpaceAce-Snapshot (*.spacescan)|*.spacescan",
        ["export.csvFilter"] = "CSV (*.csv)|*.csv",
        ["export.jsonFilter"] = "JSON (*.json)|*.json",
        ["toast.pathCopied"] = "Pfad kopiert",
        ["toast.recycleEmptied"] = "Papierkorb geleert",
        ["toast.recycleFailed"] = "Papierkorb konnte nicht geleert werden",
        ["toast.exported"] = "Exportiert: {0}",
        ["toast.exportFailed"] = "Export fehlgeschlagen: {0}",
        ["error.noScan"] = "Kein Scan geladen.",
        ["error.noScanToSave"] = "Kein Scan zum Speichern geladen.",
        ["error.noScanToDiff"] = "Kein aktueller Scan zum Vergleichen geladen.",
        ["error.snapshotMismatch"] = "Snapshot stammt von einem anderen Ordner: „{0}“ ≠ aktueller Scan „{1}“. "
            + "Bitte einen Snapshot desselben Ordners wählen.",
        ["webview.initFailed"] = "WebView2 konnte nicht initialisiert werden.\n\n{0}\n\nIst die WebView2-Runtime installiert?",
        ["error.unexpected"] = "Unerwarteter Fehler:\n\n{0}",
        ["error.fatal"] = "Schwerwiegender Fehler:\n\n{0}",
        ["snapshot.notFile"] = "Keine SpaceAce-Snapshot-Datei.",
        ["snapshot.badVersion"] = "Nicht unterstützte Snapshot-Version.",
        ["snapshot.corrupt"] = "Die Snapshot-Datei ist beschädigt oder unvollständig.",
        ["snapshot.readOnly"] = "Im Snapshot nicht möglich: Er zeigt einen früheren Stand. Für Änderungen den Ordner neu scannen.",
        ["error.transfer"] = "Übertragung an die Oberfläche fehlgeschlagen: {0}",
        ["error.badRoot"] = "Kein gültiger Ordnerpfad: {0}",
        ["error.rootMissing"] = "Der Ordner {0} existiert nicht (mehr).",
        ["error.rootDenied"] = "Kein Zugriff auf {0}. Windows verweigert das Lesen dieses Ordners.",
        ["error.rootUnavailable"] = "{0} ist nicht lesbar: Das Laufwerk ist nicht bereit, gesperrt (BitLocker) "
            + "oder nicht erreichbar.",
        ["error.interrupted"] = "Der Scan wurde abgebrochen, weil das Laufwerk oder die Netzwerkfreigabe nicht "
            + "mehr antwortet ({0}). Ein unvollständiges Ergebnis wird nicht angezeigt.",
        ["turbo.failed"] = "Turbo-Scan fehlgeschlagen (Code {0}). {1}",
        ["turbo.workerStart"] = "Worker konnte nicht gestartet werden.",
        ["places.desktop"] = "Desktop",
        ["places.downloads"] = "Downloads",
        ["places.documents"] = "Dokumente",
        ["places.pictures"] = "Bilder",
        ["places.music"] = "Musik",
        ["places.videos"] = "Videos",
    };

    /// <summary>
    /// Keys mirror the German table; a key missing here shows German text rather than failing.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["folder.pickTitle"] = "Choose a folder to scan",
        ["dialog.diffTitle"] = "Choose a snapshot to compare against",
        ["snapshot.filter"] = "SpaceAce snapshot (*.spacescan)|*.spacescan",
        ["export.csvFilter"] = "CSV (*.csv)|*.csv",
        ["export.jsonFilter"] = "JSON (*.json)|*.json",
        ["toast.pathCopied"] = "Path copied",
        ["toast.recycleEmptied"] = "Recycle Bin emptied",
        ["toast.recycleFailed"] = "Could not empty the Recycle Bin",
        ["toast.exported"] = "Exported: {0}",
        ["toast.exportFailed"] = "Export failed: {0}",
        ["error.noScan"] = "No scan loaded.",
        ["error.noScanToSave"] = "No scan loaded to save.",
        ["error.noScanToDiff"] = "No current scan loaded to compare.",
        ["error.snapshotMismatch"] = "Snapshot is from a different folder: “{0}” ≠ current scan “{1}”. "
            + "Please choose a snapshot of the same folder.",
        ["webview.initFailed"] = "WebView2 could not be initialized.\n\n{0}\n\nIs the WebView2 runtime installed?",
        ["error.unexpected"] = "Unexpected error:\n\n{0}",
        ["error.fatal"] = "Fatal error:\n\n{0}",
        ["snapshot.notFile"] = "Not a SpaceAce snapshot file.",
        ["snapshot.badVersion"] = "Unsupported snapshot version.",
        ["snapshot.corrupt"] = "The snapshot file is damaged or incomplete.",
        ["snapshot.readOnly"] = "Not possible in a snapshot: it shows an earlier state. Rescan the folder to make changes.",
        ["error.transfer"] = "Transfer to the interface failed: {0}",
        ["error.badRoot"] = "Not a valid folder path: {0}",
        ["error.rootMissing"] = "The folder {0} does not exist (anymore).",
        ["error.rootDenied"] = "No access to {0}. Windows denies reading this folder.",
        ["error.rootUnavailable"] = "{0} cannot be read: the drive is not ready, locked (BitLocker) or unreachable.",
        ["error.interrupted"] = "The scan stopped because the drive or network share no longer responds ({0}). "
            + "An incomplete result is not shown.",
        ["turbo.failed"] = "Turbo scan failed (code {0}). {1}",
        ["turbo.workerStart"] = "Could not start the worker.",
        ["places.desktop"] = "Desktop",
        ["places.downloads"] = "Downloads",
        ["places.documents"] = "Documents",
        ["places.pictures"] = "Pictures",
        ["places.music"] = "Music",
        ["places.videos"] = "Videos",
    };

    /// <summary>
    /// With English active, "toast.pathCopied" gives "Path copied"; a key in neither table, for
    /// example "x", is returned as "x" so missing entries stay visible.
    /// </summary>
    public static string T(string key) => (_lang == "en" ? En : De).TryGetValue(key, out var v)
        ? v : (De.TryGetValue(key, out var d) ? d : key);

    /// <summary>
    /// Example: T("toast.exported", "a.csv") gives "Exported: a.csv". string.Format throws if the
    /// template references more arguments than are supplied.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);
}
