/*
 * Encodes a list of image files into a video by piping raw frames into an FFmpeg process. RunAsync
 * starts FFmpeg reading bgr0 frames from standard input, renders frames a few at a time on the
 * shared export pool, and writes them strictly in sequence order. A failed frame is replaced by
 * the last good frame, and the last good frame is also repeated for the hold at the end.
 * Cancellation or any non-pipe failure kills the encoder and deletes the partial file. A nonzero
 * exit becomes an EncoderFailedException carrying FFmpeg's last error lines.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TimelapseStudio.Core;

public sealed record ExportJob(
    string Ffmpeg,
    IReadOnlyList<string> Frames,
    FrameLayout Layout,
    int Fps,
    int HoldFrames,
    EncoderSpec Encoder,
    string OutputPath);

/// <summary>
/// Thrown when FFmpeg exits with a nonzero code; the message holds up to six trailing stderr lines,
/// or just the exit code if stderr was empty.
/// </summary>
public sealed class EncoderFailedException : Exception
{
    public EncoderFailedException(string message) : base(message) { }
}

public static class VideoExporter
{
    public static async Task RunAsync(ExportJob job, IProgress<(double,string)> progress, CancellationToken ct)
    {
        var l = job.Layout;
        // bgr0 uses four bytes per pixel, so a 1920x1080 frame is 8,294,400 bytes. Every buffer
        // and every pipe write uses exactly this size.
        int frameBytes = l.OutW * l.OutH * 4;
        // The hold frames repeat the last frame. Total can shrink later when leading frames fail.
        int total = job.Frames.Count + job.HoldFrames;
        if (job.Frames.Count == 0) throw new InvalidOperationException("No frames to export");

        var psi = new ProcessStartInfo(job.Ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-f", "rawvideo", "-pix_fmt", "bgr0", "-video_size", $"{l.OutW}x{l.OutH}",
            "-framerate", job.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-i", "-",
            "-vf", Encoders.Filter(job.Encoder),
        };
        args.AddRange(Encoders.Split(job.Encoder.Args));
        args.AddRange(Encoders.Split("-an -movflags +faststart -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv"));
        args.Add(job.OutputPath);
        // ArgumentList passes each entry as its own argument, so paths containing spaces need no
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = new Process { StartInfo = psi };
        var stderr = new StringBuilder();
        // The handler runs on another thread and the text is read after exit, hence the lock.
        // Capture stops once about 20,000 characters are stored.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) { if (stderr.Length < 20000) stderr.AppendLine(e.Data); } };
        // Standard output is read and discarded so its redirected pipe cannot fill up and stall
        // FFmpeg.
        proc.OutputDataReceived += (_, _) => { };
        proc.Start();
        // Lowering the priority is best effort, and any failure is ignored.
        try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();

        var pool = new ConcurrentBag<byte[]>();
        // Reuses a returned buffer when one is available; otherwise it allocates a new one of
        // frameBytes.
        byte[] Rent() => pool.TryTake(out var b) ? b : new byte[frameBytes];

        // Frames are rendered a few ahead on the export pool (never more than its thread count)
        // and written to FFmpeg in order, so the encode never waits on the CPU decoding a frame.
        int workers = StaPool.Export.Size;
        string? firstError = null;
        // Renders frame i into a rented buffer on a pool thread. A failed frame gives its buffer
        // back, records the first message and yields null, so the export continues.
        Task<byte[]?> Render(int i) => StaPool.Export.Run<byte[]?>(() =>
        {
            ct.ThrowIfCancellationRequested();
            var buf = Rent();
            try { FrameRenderer.RenderInto(buf, l, job.Frames[i]); return buf; }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                pool.Add(buf);
                firstError ??= e.Message;
                Log.Error("Export: frame skipped: " + job.Frames[i], e);
                return null;
            }
        }, ct);

        var sw = Stopwatch.StartNew();
        var stdin = proc.StandardInput.BaseStream;

        void Report(int written)
        {
            // The ETA scales elapsed time by the remaining fraction: 100 of 400 frames after 20 s
            // gives 20 × 0.75 / 0.25 = 60 s, shown as "about 1 min 0 s left". Bar progress tops
            // out at 0.99 until FFmpeg finishes.
            double frac = total > 0 ? (double)written / total : 0;
            string eta = "";
            if (written > 10 && frac > 0.02)
            {
                var done = sw.Elapsed;
                var left = TimeSpan.FromSeconds(done.TotalSeconds * (1 - frac) / frac);
                eta = $" · about {(left.TotalMinutes >= 1 ? $"{(int)left.TotalMinutes} min " : "")}{left.Seconds} s left";
            }
            progress.Report((frac * 0.99, $"Encoding frame {written} of {total}{eta}"));
        }

        try
        {
            var queue = new Queue<Task<byte[]?>>();
            int next = 0; int written = 0;
            // Prefills up to one render per pool thread, so the writer always has frames rendering
            // ahead of it.
            for (; next < job.Frames.Count && queue.Count < workers; next++) queue.Enqueue(Render(next));

            byte[]? last = null;
            while (queue.Count > 0)
            {
                var buf = await queue.Dequeue();
                // The next render starts as soon as one is taken, keeping the window full while
                // this frame is written.
                if (next < job.Frames.Count) queue.Enqueue(Render(next++));
                var use = buf ?? last;
                // Failed frames are replaced by the last good one. Failures before any good frame
                // have nothing to repeat, so they are dropped and total shrinks to keep the
                // fraction accurate.
                if (use == null) { total--; continue; }
                await stdin.WriteAsync(use.AsMemory(0, frameBytes), ct);
                written++;
                // The newest good buffer is kept as last, and the previous one goes back to the
                // bag. A substituted frame leaves last untouched.
                if (buf != null) { if (last != null) pool.Add(last); last = buf; }
                Report(written);
            }
            // The hold repeats the final good frame and reports only every tenth write.
            for (int i = 0; i < job.HoldFrames && last != null; i++)
            {
                await stdin.WriteAsync(last.AsMemory(0, frameBytes), ct);
                written++;
                if (i % 10 == 0) Report(written);
            }
            // With no good frame there is nothing to encode. Throwing here lands in the catch
            // below, which kills FFmpeg and deletes the output.
            if (last == null) throw new InvalidOperationException("None of the frames could be read: " + (firstError ?? "unknown error") + " (details in " + Log.FilePath + ")");

            // Closing standard input tells FFmpeg the input has ended, so it can finalize the file
            // and exit.
            stdin.Close();
            progress.Report((0.995, "Finishing video…"));
            await proc.WaitForExitAsync(ct);
        }
        catch (Exception e) when (e is not IOException)
        {
            // On cancel, or any other failure such as no frame being readable, the encoder is
            // killed and the partial output is deleted. A closed pipe is handled below.
            Kill(proc);
            TryDelete(job.OutputPath);
            throw;
        }
        catch (IOException)
        {
            // encoder exited early; the exit code below explains why
            Kill(proc, waitOnly: true);
        }
        // ExitCode can only be read after the process has exited.
        if (!proc.HasExited) Kill(proc);

        if (proc.ExitCode != 0)
        {
            TryDelete(job.OutputPath);
            string err;
            lock (stderr) err = stderr.ToString().Trim();
            throw new EncoderFailedException(string.IsNullOrEmpty(err) ? $"FFmpeg exited with code {proc.ExitCode}" : LastLines(err, 6));
        }
        progress.Report((1.0, $"Done in {sw.Elapsed:m\\:ss}"));
    }

    /// <summary>
    /// With waitOnly, gives FFmpeg up to 10 s to exit on its own before killing it. Otherwise it
    /// kills it at once if it is still running. Either way it then waits up to 5 s more, and errors
    /// are ignored.
    /// </summary>
    private static void Kill(Process p, bool waitOnly = false)
    {
        try
        {
            if (waitOnly) { if (!p.WaitForExit(10000)) p.Kill(true); }
            else if (!p.HasExited) p.Kill(true);
            p.WaitForExit(5000);
        }
        catch { }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Drops carriage returns and blank lines, then joins the last n non-empty lines.
    /// </summary>
    private static string LastLines(string s, int n)
    {
        var lines = s.Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Length > 0).ToArray();
        return string.Join(Environment.NewLine, lines.TakeLast(n));
    }
}
