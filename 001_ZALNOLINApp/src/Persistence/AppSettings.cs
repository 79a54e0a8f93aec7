/*
 * Holds the app's general preferences as one flat object that Load reads from app-settings.json in
 * the user's local app-data ZALNOLIN folder and Save writes back whole. Load returns a fresh default
 * instance when the file is absent, unreadable, malformed or holds only the JSON null literal.
 * Otherwise System.Text.Json builds the object through its parameterless constructor and sets only
 * the keys it finds, so any property missing from the file keeps the initializer default shown
 * here.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZALNOLIN.App.Persistence;

public sealed class AppSettings
{
    public bool PaintOnClick { get; set; } = false;
    public bool RightClickDeleteEnabled { get; set; } = true;
    // Particle position indicator overlay on the Simulator.
    // Default off, user opt-in.
    public bool ShowParticleIndicator { get; set; } = false;
    // Whether applied events draw a colored dot on the SIM visualizer's
    // lighting bar. Default on.
    public bool LightingDotsEnabled { get; set; } = true;
    // User-chosen color for the swatch in the lighting strip.
    // Default is green (0x2ED64E).
    public string MarkerColor { get; set; } = "#2ED64E";
    /// <summary>
    /// Used only when the file has no such key; a loaded key replaces it with the saved number.
    /// </summary>
    public int LastSeenWhatsNewBuild { get; set; } = 3537;
    public bool UnderstudyEnabled { get; set; } = true;
    public bool UnderstudySyncEnabled { get; set; } = true;
    public bool UnderstudyServerDeletePending { get; set; }
    // JSON list of tip IDs the user has explicitly dismissed.
    public string OwnTipsRead { get; set; } = "";
    public bool SplashPadTipsOffered { get; set; }
    public string SplashPadTipsRead { get; set; } = "";
    public string SimQuality { get; set; } = "Auto";
    public double BlackLevel { get; set; } = 1.0;
    // Master output volume, 0.0–1.0.
    public double MasterVolume { get; set; } = 1.0;
    public bool TrackTimeEnabled { get; set; } = true;
    public bool GridScrollHoverButtonsEnabled { get; set; }
    public string SongLibraryApiKey { get; set; } = "";
    public string SongLibraryApiKey2 { get; set; } = "";
    /// <summary>
    /// Int keys are written as JSON property-name strings and parsed back to int on load.
    /// </summary>
    public Dictionary<int, string> ReviewDownloadedSubmissions { get; set; } = new();
    public Dictionary<int, string> ReviewViewedSubmissions { get; set; } = new();
    public Dictionary<int, string> ReviewHiddenRejected { get; set; } = new();
    public Dictionary<int, string> ReviewDownloadedPackages { get; set; } = new();
    public string LastCpuReportDate { get; set; } = "";
    public int? LastCpuReportBuild { get; set; }
    public string RegistrationRequestedEmail { get; set; } = "";
    public string RegistrationRequestedAt { get; set; } = "";
    public bool DoveSpazMode { get; set; } = false;
    // Field Data UDP relay + output server. Off by default.
    public bool FdRelayEnabled { get; set; } = false;
    // Field Data PLC simulator. Off by default -- an engineer opt-in for
    // dev/test, not a show gesture.
    public bool FdPlcSimulatorEnabled { get; set; } = false;
    // Ordinal of the latest EULA the user has accepted.
    // 0 = never accepted anything.
    public int EulaAcceptedVersion { get; set; } = 0;
    // Ordinal of the latest privacy policy the user has accepted, same
    // convention as EULA.
    public int PrivacyAcceptedVersion { get; set; } = 0;

    /// <summary>
    /// Recomputed on every access; Load and Save resolve the same path.
    /// </summary>
    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "app-settings.json");

    public static AppSettings Load()
    {
        // Any I/O or JSON error is swallowed, so a corrupt file resets every preference to its
        // default on the next Load.
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var d = JsonSerializer.Deserialize<AppSettings>(json);
                // Deserialize yields null for a file holding just the JSON null literal; that case
                // falls through to defaults.
                if (d is not null) return d;
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the ZALNOLIN folder on first save; errors in creating, serializing or writing are
            // swallowed, so callers get no sign the write failed.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
