/*
 * Loads one recording folder: optional metadata from recording.json, plus the numbered frame
 * images, sorted by number. A folder counts as a recording if its metadata names the recorder app
 * or it holds at least one non-empty frame. Reload can be called repeatedly to refresh the same
 * instance, and bound properties raise PropertyChanged only when their values change.
 * Per-recording export settings are kept beside the frames in studio.json.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TimelapseStudio.Core;

public sealed class Recording : INotifyPropertyChanged
{
    public const string MetaFile = "recording.json";
    public const string StudioFile = "studio.json";
    /// <summary>
    /// Matches exactly seven digits, ignoring case: "f0000042.jpg" gives frame 42.
    /// </summary>
    private static readonly Regex FrameRx = new(@"^f(\d{7})\.jpg$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private string _docName = "";
    private bool _isLive;
    private string _summary = "";

    /// <summary>Absolute frame paths in sequence order (gaps allowed; missing just means no frame).</summary>
    public IReadOnlyList<string> Frames { get; private set; } = Array.Empty<string>();
    /// <summary>Frame numbers matching <see cref="Frames"/>, for mapping trim points.</summary>
    public IReadOnlyList<int> FrameNumbers { get; private set; } = Array.Empty<int>();

    public string FolderPath { get; }
    public string FolderName => Path.GetFileName(FolderPath);
    public string DocName { get => _docName; private set => Set(ref _docName, value); }
    public bool IsLive { get => _isLive; private set { if (Set(ref _isLive, value)) Raise(nameof(LiveText)); } }
    public string LiveText => IsLive ? "● recording" : "";
    public DateTime Created { get; private set; }
    public DateTime Updated { get; private set; }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public long Bytes { get; private set; }

    private Recording(string folder) { FolderPath = folder; }

    /// <summary>
    /// Returns null when the folder is missing, or when it has neither recorder metadata nor any
    /// usable frame.
    /// </summary>
    public static Recording? TryLoad(string folder)
    {
        var r = new Recording(folder);
        return r.Reload() ? r : null;
    }

    /// <summary>Returns false if the recording no longer exists on disk.</summary>
    public bool Reload()
    {
        if (!Directory.Exists(FolderPath)) return false;

        bool app = false;
        // The folder name and the filesystem's own timestamps are the fallbacks when the metadata
        // is absent, unreadable or not written by the recorder.
        string doc = FolderName;
        bool live = false;
        DateTime created = Directory.GetCreationTime(FolderPath);
        DateTime updated = Directory.GetLastWriteTime(FolderPath);

        var meta = Path.Combine(FolderPath, MetaFile);
        if (File.Exists(meta))
        {
            try
            {
                // Malformed JSON drops into the empty catch, and the fallbacks stand.
                using var json = JsonDocument.Parse(ReadShared(meta));
                var root = json.RootElement;
                if (root.TryGetProperty("app", out var a) && a.GetString() == "TimelapseRecorder")
                {
                    app = true;
                    if (root.TryGetProperty("docName", out var d) && d.ValueKind == JsonValueKind.String) doc = d.GetString() ?? doc;
                    if (root.TryGetProperty("recording", out var rec) && rec.ValueKind == JsonValueKind.True) live = true;
                    // The timestamps are Unix milliseconds, converted to local time.
                    if (root.TryGetProperty("created", out var c) && c.TryGetInt64(out var cms)) created = FromMs(cms);
                    if (root.TryGetProperty("updated", out var u) && u.TryGetInt64(out var ums)) updated = FromMs(ums);
                }
            }
            catch { }
        }

        var frames = new List<(int num, string path, long size)>();
        foreach (var fi in new DirectoryInfo(FolderPath).EnumerateFiles("f*.jpg"))
        {
            var m = FrameRx.Match(fi.Name);
            // Empty files are skipped. Seven digits always fit an int.
            if (m.Success && fi.Length > 0) frames.Add((int.Parse(m.Groups[1].Value), fi.FullName, fi.Length));
        }

        if (!app && frames.Count == 0) return false;

        frames.Sort((a, b) => a.num.CompareTo(b.num));
        // Properties are assigned only after the whole scan succeeds. Set raises a change only for
        // values that differ.
        DocName = doc; IsLive = live; Created = created; Updated = updated;
        Frames = frames.Select(f => f.path).ToArray();
        FrameNumbers = frames.Select(f => f.num).ToArray();
        Bytes = frames.Sum(f => f.size);
        // Reads like "1200 frames · 350.0 MB · 3 Mar 2024".
        Summary = $"{Frames.Count} frames · {FormatBytes(Bytes)} · {Created:d MMM yyyy}";
        return true;
    }

    /// <summary>
    /// Binary search over the sorted frame numbers. On a miss, lo is the insertion point. With
    /// numbers [10, 20, 30], 25 gives lo 2: index 2 (frame 30) if preferAfter, else index 1 (frame
    /// 20). Out-of-range numbers clamp: 35 gives 2, and 5 gives 0 either way. An empty list gives
    /// 0.
    /// </summary>
    public int IndexOfNumber(int number, bool preferAfter)
    {
        var nums = FrameNumbers;
        if (nums.Count == 0) return 0;
        int lo = 0, hi = nums.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (nums[mid] == number) return mid;
            if (nums[mid] < number) lo = mid + 1; else hi = mid - 1;
        }
        return preferAfter ? Math.Min(lo, nums.Count - 1) : Math.Max(lo - 1, 0);
    }

    public ExportSettings LoadExportSettings()
    {
        try
        {
            var p = Path.Combine(FolderPath, StudioFile);
            // A missing, unreadable or invalid file, or a JSON null, yields the defaults.
            if (File.Exists(p)) return JsonSerializer.Deserialize<ExportSettings>(ReadShared(p)) ?? new ExportSettings();
        }
        catch { }
        return new ExportSettings();
    }

    public void SaveExportSettings(ExportSettings s)
    {
        try
        {
            var p = Path.Combine(FolderPath, StudioFile);
            // Write failures are ignored, so settings may silently fail to persist.
            File.WriteAllText(p, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static string ReadShared(string path)
    {
        // Sharing ReadWrite and Delete lets another process keep writing to, or delete, the file
        // while it is read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    private static DateTime FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static string FormatBytes(long b)
    {
        // Binary units with 1 MiB and 1 GiB thresholds: 524288 gives "512 KB", and 1572864 gives
        // "1.5 MB".
        if (b < 1024 * 1024) return $"{b / 1024.0:0} KB";
        if (b < 1024 * 1024 * 1024) return $"{b / 1024.0 / 1024.0:0.0} MB";
        return $"{b / 1024.0 / 1024.0 / 1024.0:0.00} GB";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Returns whether the value changed, which lets IsLive raise LiveText only on a real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }
}
