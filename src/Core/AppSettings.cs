using System.IO;
using System.Text.Json;

namespace TimelapseStudio.Core;

/// <summary>
/// Per-user settings, kept in settings.json in <see cref="AppDataDir"/>. Properties missing from the
/// file keep the defaults below.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// %LOCALAPPDATA%\TimelapseStudio, created on first use. Log writes studio.log here before any
    /// settings are loaded, so this is a static path rather than a setting.
    /// </summary>
    public static string AppDataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimelapseStudio");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string FilePath => Path.Combine(AppDataDir, "settings.json");

    /// <summary>The library root; "" means no folder has been chosen yet.</summary>
    public string RecordingsFolder { get; set; } = "";
    /// <summary>Folder path of the recording to select again at the next start; "" for none.</summary>
    public string LastSelected { get; set; } = "";
    /// <summary>An ffmpeg.exe that was located by hand or downloaded; null lets FfmpegManager search.</summary>
    public string? FfmpegPath { get; set; }
    public bool CpuOnly { get; set; }
    public string? LastOutputFolder { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a damaged settings.json never stops the start.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppSettings>(Recording.ReadShared(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
