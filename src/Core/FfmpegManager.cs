using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace TimelapseStudio.Core;

/// <summary>
/// Finds, checks and downloads the ffmpeg.exe that exports run through.
/// </summary>
public static class FfmpegManager
{
    /// <summary>
    /// A public Windows build: a zip of about 100 MB holding ffmpeg-…/bin/ffmpeg.exe. Settable so that a
    /// test can serve its own zip from this machine.
    /// </summary>
    public static string DownloadUrl { get; set; } = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

    private const string ExeName = "ffmpeg.exe";

    /// <summary>
    /// Looks only at files, in this order: the configured path, the copy DownloadAsync left in
    /// AppDataDir, one beside the program, one in a folder on PATH. Null when there is none.
    /// </summary>
    public static string? Locate(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var dirs = new List<string> { AppSettings.AppDataDir, AppContext.BaseDirectory };
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        // A Windows PATH entry may be quoted, as in "C:\Program Files\ffmpeg\bin".
        return dirs.Select(d => Path.Combine(d.Trim('"'), ExeName)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// True when the file runs, prints "ffmpeg version" for -version and exits 0 within 10 s. Never throws.
    /// </summary>
    public static async Task<bool> WorksAsync(string path)
    {
        var (exit, output) = await RunAsync(path, ["-hide_banner", "-version"], 10000);
        return exit == 0 && output.Contains("ffmpeg version", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs a program to its end and returns its exit code and standard output. A program that cannot
    /// start gives -1, and one still running after <paramref name="timeoutMs"/> is killed and gives -1.
    /// </summary>
    internal static async Task<(int exit, string output)> RunAsync(string exe, IEnumerable<string> args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var proc = Process.Start(psi)!;
            // Both pipes are drained so that neither fills up and stalls the program.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(timeoutMs);
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException)
            {
                try { proc.Kill(true); } catch { }
                return (-1, "");
            }
            await stderr;
            return (proc.ExitCode, await stdout);
        }
        catch { return (-1, ""); }
    }

    /// <summary>
    /// Downloads <see cref="DownloadUrl"/> into AppDataDir, unpacks ffmpeg.exe beside it and deletes the zip.
    /// Returns the full path of ffmpeg.exe. A failure throws with a one-sentence message, because the
    /// window shows it and adds its own advice after it.
    /// </summary>
    public static async Task<string> DownloadAsync(IProgress<(double, string)> progress)
    {
        var dir = AppSettings.AppDataDir;
        var zip = Path.Combine(dir, "ffmpeg-download.zip");
        var dest = Path.Combine(dir, ExeName);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var resp = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"The FFmpeg download failed (HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}).");
            long total = resp.Content.Headers.ContentLength ?? 0;
            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var fs = File.Create(zip))
            {
                var buf = new byte[81920];
                long got = 0;
                int n;
                // Reported once a megabyte, so the window is not flooded with updates.
                long lastMb = -1;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    if (got / 1048576 == lastMb) continue;
                    lastMb = got / 1048576;
                    // E.g. 25 MB of 100 MB reports (0.25, "Downloading FFmpeg… 25 of 100 MB").
                    progress.Report(total > 0
                        ? ((double)got / total, $"Downloading FFmpeg… {lastMb} of {total / 1048576} MB")
                        : (0, $"Downloading FFmpeg… {lastMb} MB"));
                }
            }

            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals(ExeName, StringComparison.OrdinalIgnoreCase))
                            ?? throw new InvalidDataException("The downloaded file holds no ffmpeg.exe.");
                entry.ExtractToFile(dest, overwrite: true);
            }
            return dest;
        }
        finally
        {
            try { File.Delete(zip); } catch { }
        }
    }
}
