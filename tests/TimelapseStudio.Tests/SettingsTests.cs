/*
 * Checks that AppSettings survive a save and load through the real settings.json, and that a
 * broken file gives the defaults. Also checks that Log writes a repeated error only once while
 * still writing other lines.
 */
using TimelapseStudio.Core;
using Xunit;

namespace TimelapseStudio.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_are_remembered_and_a_broken_file_gives_the_defaults()
    {
        var file = Path.Combine(AppSettings.AppDataDir, "settings.json");
        // Any existing settings file is kept so the finally block can put it back.
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            var s = AppSettings.Load();
            s.RecordingsFolder = "/tmp/recordings";
            s.FfmpegPath = "/usr/bin/ffmpeg";
            s.CpuOnly = true;
            s.Save();
            var back = AppSettings.Load();
            Assert.Equal(("/tmp/recordings", "/usr/bin/ffmpeg", true), (back.RecordingsFolder, back.FfmpegPath, back.CpuOnly));

            // The JSON cannot be parsed, so Load's catch returns a new AppSettings with its
            // defaults.
            File.WriteAllText(file, "{ broken");
            var defaults = AppSettings.Load();
            Assert.Equal(("", null, false), (defaults.RecordingsFolder, defaults.FfmpegPath, defaults.CpuOnly));
        }
        finally
        {
            // The file is deleted if there was none before, and otherwise its earlier text is
            // written back.
            if (before is null) File.Delete(file); else File.WriteAllText(file, before);
        }
    }

    [Fact]
    public void Log_writes_a_repeated_error_once()
    {
        // A fresh GUID means only lines from this run match, even if the log holds text from
        // earlier runs.
        var marker = Guid.NewGuid().ToString();
        // The context up to ':' and the exception make the key, so a second frame with the same fault is not logged again.
        Log.Error("Export: frame skipped: a.jpg", new IOException(marker));
        Log.Error("Export: frame skipped: b.jpg", new IOException(marker));
        Log.Info("Info " + marker);

        var text = File.ReadAllText(Log.FilePath);
        // One match splits the text into two pieces, so Skip(1) leaves exactly one.
        Assert.Single(text.Split("IOException: " + marker).Skip(1));
        Assert.Contains("Info " + marker, text);
    }
}
