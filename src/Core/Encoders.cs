using System.Collections.Concurrent;

namespace TimelapseStudio.Core;

/// <summary>
/// One FFmpeg video encoder. Args pick and tune it; PixFmt is the pixel format it takes, which
/// <see cref="Encoders.Filter"/> converts to.
/// </summary>
public sealed record EncoderSpec(string Label, string Args, bool Gpu, string PixFmt);

/// <summary>
/// The export formats and the encoder chosen for each: a GPU encoder when a short test encode shows
/// that one works, else the CPU encoder.
/// </summary>
public static class Encoders
{
    public static readonly (string Key, string Label)[] Formats =
    [
        ("web", "H.264 · plays everywhere"),
        ("hq", "HEVC / H.265 · best quality"),
    ];

    // HEVC is tagged hvc1, which Apple players and some browsers need before they play it from an MP4.
    // x265 logs to stderr past -loglevel; it is quieted so that a failed export shows the error itself.
    private static readonly EncoderSpec X264 = new("CPU · H.264 (x264)", "-c:v libx264 -preset medium -crf 18", false, "yuv420p");
    private static readonly EncoderSpec X265 = new("CPU · HEVC (x265)", "-c:v libx265 -preset medium -crf 20 -x265-params log-level=error -tag:v hvc1", false, "yuv420p");

    /// <summary>Tried in this order: NVIDIA, Intel, AMD.</summary>
    private static readonly EncoderSpec[] GpuWeb =
    [
        new("NVIDIA GPU · H.264 (h264_nvenc)", "-c:v h264_nvenc -preset p5 -rc vbr -cq 19 -b:v 0", true, "yuv420p"),
        new("Intel GPU · H.264 (h264_qsv)", "-c:v h264_qsv -preset slow -global_quality 20", true, "nv12"),
        new("AMD GPU · H.264 (h264_amf)", "-c:v h264_amf -quality quality -rc cqp -qp_i 18 -qp_p 20", true, "yuv420p"),
    ];
    private static readonly EncoderSpec[] GpuHq =
    [
        new("NVIDIA GPU · HEVC (hevc_nvenc)", "-c:v hevc_nvenc -preset p5 -rc vbr -cq 21 -b:v 0 -tag:v hvc1", true, "yuv420p"),
        new("Intel GPU · HEVC (hevc_qsv)", "-c:v hevc_qsv -preset slow -global_quality 22 -tag:v hvc1", true, "nv12"),
        new("AMD GPU · HEVC (hevc_amf)", "-c:v hevc_amf -quality quality -rc cqp -qp_i 20 -qp_p 22 -tag:v hvc1", true, "yuv420p"),
    ];

    /// <summary>
    /// Probe results per ffmpeg path and encoder for the rest of the run: the window asks again on every
    /// format change, and a probe takes up to a few seconds.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<bool>> Probes = new();
    /// <summary>GPU encoders that failed partway through an export; they are not offered again this run.</summary>
    private static readonly ConcurrentDictionary<EncoderSpec, bool> Forgotten = new();

    public static EncoderSpec Cpu(string format) => format == "hq" ? X265 : X264;

    /// <summary>
    /// The first of the format's GPU encoders whose test encode works, else the CPU encoder. Never throws.
    /// </summary>
    public static async Task<EncoderSpec> PickAsync(string ffmpeg, string format, bool cpuOnly)
    {
        if (!cpuOnly)
        {
            foreach (var enc in format == "hq" ? GpuHq : GpuWeb)
            {
                if (Forgotten.ContainsKey(enc)) continue;
                if (await Probes.GetOrAdd(ffmpeg + "|" + enc.Args, _ => ProbeAsync(ffmpeg, enc))) return enc;
            }
        }
        return Cpu(format);
    }

    public static void ForgetProbe(EncoderSpec enc) => Forgotten[enc] = true;

    /// <summary>
    /// Encodes a few frames of a small colour source through the encoder's own filter and arguments,
    /// discarding the output. An encoder the build lacks, or a GPU or driver that is missing, makes
    /// FFmpeg exit non-zero; a probe still running after 15 s counts as failed.
    /// </summary>
    private static async Task<bool> ProbeAsync(string ffmpeg, EncoderSpec enc)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=black:s=256x256:r=30", "-frames:v", "5", "-vf", Filter(enc) };
        args.AddRange(Split(enc.Args));
        args.AddRange(["-f", "null", "-"]);
        var (exit, _) = await FfmpegManager.RunAsync(ffmpeg, args, 15000);
        return exit == 0;
    }

    /// <summary>
    /// VideoExporter feeds full-range bgr0; this converts it to the encoder's pixel format in BT.709
    /// limited range, which the -colorspace / -color_range tags of the export declare. For example
    /// libx264 gives "scale=out_color_matrix=bt709:out_range=tv,format=yuv420p".
    /// </summary>
    public static string Filter(EncoderSpec enc) => $"scale=out_color_matrix=bt709:out_range=tv,format={enc.PixFmt}";

    /// <summary>Arguments hold no quoted values, so splitting on spaces is enough.</summary>
    public static string[] Split(string args) => args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
