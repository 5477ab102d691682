/*
 * Tests FfmpegManager and Encoders against an ffmpeg program at a fixed path. The tests cover
 * finding files through the configured path and PATH, checking that a file runs as ffmpeg,
 * downloading a zip from a local HTTP listener and unpacking it, picking encoders from probe
 * results, and encoding raw frames to an MP4 that ffprobe then reads. The PATH variable and
 * DownloadUrl are process-wide, so each is put back in a finally block. The probe cache and the
 * forgotten-encoder set in Encoders are static, so they last for the whole test run.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using TimelapseStudio.Core;
using Xunit;

namespace TimelapseStudio.Tests;

/// <summary>Debian's ffmpeg and ffprobe, which .ci/run installs.</summary>
public class FfmpegTests
{
    /// <summary>
    /// This path is used as a configured path for Locate and as the program for probes and encodes,
    /// so it must exist on the test machine.
    /// </summary>
    private const string Ffmpeg = "/usr/bin/ffmpeg";

    [Fact]
    public async Task Locate_prefers_the_configured_file_then_falls_through_to_PATH()
    {
        // Locate checks only File.Exists, so an empty file named ffmpeg.exe is enough for it to be
        // found.
        var dir = Directory.CreateTempSubdirectory("tls-path").FullName;
        var exe = Path.Combine(dir, "ffmpeg.exe");
        File.WriteAllText(exe, "");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder is added after the existing entries, so the assertions below expect that no
        // earlier candidate folder holds a file named ffmpeg.exe.
        Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + dir);
        try
        {
            // A configured file that exists is returned unchanged, before any folder is searched.
            Assert.Equal(Ffmpeg, FfmpegManager.Locate(Ffmpeg));
            // A configured path that does not exist falls through to the folder search, where the
            // temp folder added to PATH gives the match.
            Assert.Equal(exe, FfmpegManager.Locate(Path.Combine(dir, "missing", "ffmpeg.exe")));
        }
        finally
        {
            // PATH is restored before the folder is deleted, so later tests never see an entry for
            // a folder that is gone.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }

        Assert.True(await FfmpegManager.WorksAsync(Ffmpeg));
        // The empty temp file either cannot start or does not print "ffmpeg version", so
        // WorksAsync returns false.
        var notAProgram = Path.GetTempFileName();
        Assert.False(await FfmpegManager.WorksAsync(notAProgram));
        File.Delete(notAProgram);
    }

    [Fact]
    public async Task DownloadAsync_unpacks_ffmpeg_exe_and_reports_HTTP_errors()
    {
        // (byte)i wraps, so this is 3,000,000 bytes of a repeating 0–255 pattern. The size is just
        // under 3 MiB, so the download crosses two whole megabytes.
        var exe = new byte[3_000_000].Select((_, i) => (byte)i).ToArray();
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The README entry comes first, so the download must choose the entry by its file name
            // and not take the first entry in the zip.
            a.CreateEntry("ffmpeg-build/README.txt");
            // Without compression the zip stays a little over 3,000,000 bytes, so the progress
            // reports step through the megabytes.
            using var s = a.CreateEntry("ffmpeg-build/bin/ffmpeg.exe", CompressionLevel.NoCompression).Open();
            s.Write(exe);
        }
        var bytes = zip.ToArray();

        // Binding to port 0 makes the OS choose a free port; the listener is then stopped so that
        // HttpListener can take that port.
        using var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // The server loop runs in the background and answers each request in turn.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                if (ctx.Request.Url!.AbsolutePath == "/ffmpeg.zip")
                {
                    // Setting the Content-Length lets DownloadAsync know the total size, so it
                    // reports fractions and "of N MB".
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });

        // SyncProgress reports on the calling thread, so the list is complete once DownloadAsync
        // returns, unlike the posted callbacks of Progress<T>.
        var reports = new List<(double, string)>();
        var progress = new SyncProgress(reports.Add);
        // DownloadUrl is static, so it is saved here and restored for any later caller.
        var old = FfmpegManager.DownloadUrl;
        try
        {
            FfmpegManager.DownloadUrl = $"http://127.0.0.1:{port}/ffmpeg.zip";
            // The file is unpacked into AppSettings.AppDataDir, which is why it is deleted after
            // the comparison.
            var dest = await FfmpegManager.DownloadAsync(progress);
            Assert.Equal(exe, File.ReadAllBytes(dest));
            File.Delete(dest);
            // The total is 3,000,000-odd bytes, and dividing by 1,048,576 gives 2. The last report
            // comes when the count passes 2,097,152 bytes, so it shows "2 of 2 MB".
            Assert.Equal("Downloading FFmpeg… 2 of 2 MB", reports[^1].Item2);
            // That last report falls just past 2,097,152 bytes, somewhat over 0.69 of the total,
            // which lies inside 0.66 to 1.
            Assert.InRange(reports[^1].Item1, 0.66, 1);

            FfmpegManager.DownloadUrl = $"http://127.0.0.1:{port}/missing.zip";
            // The 404 answer makes DownloadAsync throw a message that includes the status code.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => FfmpegManager.DownloadAsync(progress));
            Assert.Contains("404", ex.Message);
        }
        finally { FfmpegManager.DownloadUrl = old; }
    }

    /// <summary>
    /// Forwards each report straight to the given action, with no thread switch.
    /// </summary>
    private sealed class SyncProgress(Action<(double, string)> report) : IProgress<(double, string)>
    {
        public void Report((double, string) value) => report(value);
    }

    [Fact]
    public async Task PickAsync_gives_the_CPU_encoder_when_no_GPU_works()
    {
        // With cpuOnly, PickAsync runs no probe and returns Cpu(format) directly.
        Assert.Equal(Encoders.Cpu("web"), await Encoders.PickAsync(Ffmpeg, "web", cpuOnly: true));
        Assert.Contains("libx265", (await Encoders.PickAsync(Ffmpeg, "hq", cpuOnly: true)).Args);
        // Each GPU probe runs the real ffmpeg here, and the test expects none of the three H.264
        // GPU encoders to pass on the test machine.
        var auto = await Encoders.PickAsync(Ffmpeg, "web", cpuOnly: false);
        Assert.False(auto.Gpu);
        Assert.Contains("libx264", auto.Args);
    }

    [Fact]
    public async Task ForgetProbe_moves_on_to_the_next_GPU_encoder()
    {
        // /bin/true exits 0 for any arguments, so every probe passes.
        var first = await Encoders.PickAsync("/bin/true", "hq", cpuOnly: false);
        // The probe cache is keyed by ffmpeg path plus arguments, so results for /bin/true never
        // mix with results for the real ffmpeg. hevc_nvenc is first in the HEVC list.
        Assert.Contains("hevc_nvenc", first.Args);
        // Forgotten is static, so hevc_nvenc stays skipped for the rest of this test run.
        Encoders.ForgetProbe(first);
        // The next entry in the list, hevc_qsv, is tried and passes.
        Assert.Contains("hevc_qsv", (await Encoders.PickAsync("/bin/true", "hq", cpuOnly: false)).Args);
    }

    [Theory]
    [InlineData("web", "h264")]
    [InlineData("hq", "hevc")]
    public async Task The_CPU_encoder_turns_raw_frames_into_an_MP4(string format, string codec)
    {
        // "web" gives x264 and "hq" gives x265.
        var enc = Encoders.Cpu(format);
        var output = Path.Combine(Path.GetTempPath(), $"tls-{Guid.NewGuid():N}.mp4");
        // The same arguments as VideoExporter, on five 64x48 bgr0 frames from stdin.
        var psi = new ProcessStartInfo(Ffmpeg) { RedirectStandardInput = true, RedirectStandardError = true };
        // "-i -" reads the frames from stdin, and -y lets ffmpeg overwrite the output file.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgr0", "-video_size", "64x48", "-framerate", "30", "-i", "-", "-vf", Encoders.Filter(enc) }
                     .Concat(Encoders.Split(enc.Args))
                     .Concat(Encoders.Split("-an -movflags +faststart -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv"))
                     .Append(output))
            psi.ArgumentList.Add(a);
        using (var p = Process.Start(psi)!)
        {
            // stderr is drained while the frames are written, so a full pipe cannot stall ffmpeg.
            var err = p.StandardError.ReadToEndAsync();
            // Each bgr0 frame is 64 × 48 × 4 = 12,288 bytes, all set to i × 40, which gives levels
            // 0, 40, 80, 120 and 160.
            for (var i = 0; i < 5; i++) await p.StandardInput.BaseStream.WriteAsync(Enumerable.Repeat((byte)(i * 40), 64 * 48 * 4).ToArray());
            // Closing stdin ends the input, so ffmpeg finishes the file and exits.
            p.StandardInput.Close();
            await p.WaitForExitAsync();
            // On failure, ffmpeg's error text becomes the assertion message.
            Assert.True(p.ExitCode == 0, await err);
        }

        var probe = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        // -count_frames decodes the stream to fill nb_read_frames, and csv=p=0 prints only the
        // values, for example "h264,5".
        foreach (var a in Encoders.Split("-v error -count_frames -select_streams v:0 -show_entries stream=codec_name,nb_read_frames -of csv=p=0")) probe.ArgumentList.Add(a);
        probe.ArgumentList.Add(output);
        using var fp = Process.Start(probe)!;
        var info = (await fp.StandardOutput.ReadToEndAsync()).Trim();
        // The file is deleted before the assertion, so a failed check still removes it.
        File.Delete(output);
        Assert.Equal($"{codec},5", info);
    }
}
