/*
 * Tests how RecordingLibrary scans and merges, and how Recording finds frames and stores export
 * settings. Every test builds its folders under its own temp root, which Dispose deletes.
 */
using System.Collections.ObjectModel;
using TimelapseStudio.Core;
using Xunit;

namespace TimelapseStudio.Tests;

public class LibraryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tls-lib").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Folder(string name, params string[] files)
    {
        var d = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        // Every file listed gets the same two bytes, so none is empty.
        foreach (var f in files) File.WriteAllBytes(Path.Combine(d, f), [0xFF, 0xD8]);
        return d;
    }

    [Fact]
    public void Scan_lists_recordings_newest_first_and_Merge_keeps_instances()
    {
        var rec = Folder("rec", "f0000001.jpg", "f0000003.jpg");
        // "updated" is set a day ahead, so this recording is expected to sort before the plain
        // one.
        var updated = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(rec, Recording.MetaFile),
            $$"""{"app":"TimelapseRecorder","docName":"Portrait","recording":true,"created":1700000000000,"updated":{{updated}}}""");
        var plain = Folder("plain", "f0000002.jpg");
        // The test expects none of these to make the folder count as a recording: a text file,
        // names with a different prefix or digit count, and an empty f0000001.jpg.
        var unusable = Folder("unusable", "notes.txt", "f12.jpg", "frame0000001.jpg");
        File.WriteAllBytes(Path.Combine(unusable, "f0000001.jpg"), []);

        var list = RecordingLibrary.Scan(_root);

        Assert.Equal([rec, plain], list.Select(r => r.FolderPath));
        Assert.Equal("Portrait", list[0].DocName);
        Assert.True(list[0].IsLive);
        // Frame numbers come from the file names and keep their gaps.
        Assert.Equal([1, 3], list[0].FrameNumbers);
        // With no meta file, the folder name serves as DocName.
        Assert.Equal("plain", list[1].DocName);
        Assert.False(list[1].IsLive);

        var target = new ObservableCollection<Recording>();
        // The first Merge fills the collection.
        RecordingLibrary.Merge(target, _root);
        var kept = target[0];
        Directory.Delete(plain, true);
        // After the plain folder is deleted, a second Merge leaves one item, and it is the same
        // object as before.
        RecordingLibrary.Merge(target, _root);

        Assert.Same(kept, Assert.Single(target));
    }

    [Fact]
    public void Trim_points_map_to_frames_and_settings_round_trip()
    {
        var r = Recording.TryLoad(Folder("gaps", "f0000001.jpg", "f0000002.jpg", "f0000005.jpg", "f0000006.jpg"))!;
        // The frames are 1, 2, 5 and 6 at indices 0 to 3. Frame 3 is missing, so preferAfter gives
        // index 2 (frame 5), and otherwise index 1 (frame 2).
        Assert.Equal(2, r.IndexOfNumber(3, preferAfter: true));
        Assert.Equal(1, r.IndexOfNumber(3, preferAfter: false));
        Assert.Equal(3, r.IndexOfNumber(6, preferAfter: false));
        // Frame 9 lies past the last frame, so even with preferAfter the result is the last index,
        // 3.
        Assert.Equal(3, r.IndexOfNumber(9, preferAfter: true));

        // The settings are written to the recording's StudioFile and read back from it.
        r.SaveExportSettings(new ExportSettings { TrimStart = 2, TrimEnd = 5, Framing = Framing.Fill, CropX = 0.25, Ratio = "9:16" });
        var back = r.LoadExportSettings();
        Assert.Equal((2, 5, Framing.Fill, 0.25, "9:16"), (back.TrimStart, back.TrimEnd, back.Framing, back.CropX, back.Ratio));

        // A StudioFile that cannot be parsed gives the defaults: no trim, Fit, CropX 0.5 and
        // "original".
        File.WriteAllText(Path.Combine(r.FolderPath, Recording.StudioFile), "{ broken");
        var defaults = r.LoadExportSettings();
        Assert.Equal((null, null, Framing.Fit, 0.5, "original"), (defaults.TrimStart, defaults.TrimEnd, defaults.Framing, defaults.CropX, defaults.Ratio));
    }
}
