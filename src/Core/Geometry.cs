namespace TimelapseStudio.Core;

/// <summary>
/// DrawW/DrawH are the scaled source size. OffX/OffY is its top-left corner inside the output,
/// negative where Fill crops. Scale is output pixels per source pixel.
/// </summary>
public readonly record struct Placement(int DrawW, int DrawH, int OffX, int OffY, double Scale);

/// <summary>
/// The output frame that FrameRenderer renders into: OutW x OutH Bgr32 pixels, the framing and crop
/// handed to <see cref="Geometry.Place"/>, and the colour of the bars that Fit leaves, for example
/// 0xFF000000 for black. The preview uses the same layout at a smaller size.
/// </summary>
public sealed record FrameLayout(int OutW, int OutH, Framing Framing, double CropX, double CropY, uint BarColor);

/// <summary>One aspect option. Aspect == null means "natural canvas".</summary>
public sealed record RatioOption(string Key, string Label, double? Aspect)
{
    public static readonly RatioOption[] All =
    {
        new("original", "Original canvas", null),
        new("16:9", "16:9 · YouTube", 16.0 / 9.0),
        new("9:16", "9:16 · Reels / TikTok / Shorts", 9.0 / 16.0),
        new("1:1", "1:1 · Square", 1.0),
        new("4:5", "4:5 · Instagram portrait", 0.8),
        new("3:4", "3:4 · Instagram grid", 0.75),
    };

    /// <summary>
    /// An unknown key falls back to the natural canvas.
    /// </summary>
    public static RatioOption Find(string key) => All.FirstOrDefault(r => r.Key == key) ?? All[0];
    public override string ToString() => Label;
}

public static class Geometry
{
    /// <summary>Cap of both output edges.</summary>
    public const int MaxLongEdge = 3840;

    /// <summary>
    /// Output dimensions for an aspect, the shorter edge held near <paramref name="shortEdge"/>. Landscape/square
    /// derive the width from the short edge; portrait outputs hold the width. Both edges cap at 4K without distorting
    /// the ratio.
    /// </summary>
    public static (int width, int height) OutputSize(double aspect, int shortEdge)
    {
        // Any unusable aspect falls back to 16:9.
        if (aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect))
        {
            aspect = 16.0 / 9.0;
        }

        double w, h;
        // E.g. 16:9 at 1080 gives 1920x1080; 9:16 at 1080 gives 1080x1920.
        if (aspect >= 1)
        {
            h = shortEdge;
            w = h * aspect;
        }
        else
        {
            w = shortEdge;
            h = w / aspect;
        }

        double longEdge = Math.Max(w, h);
        // E.g. 16:9 at 2400: w is about 4266.7, k = 0.9, giving 3840x2160.
        if (longEdge > MaxLongEdge)
        {
            double k = MaxLongEdge / longEdge;
            w *= k;
            h *= k;
        }

        return (Even(w), Even(h)); // the exact aspect survives the cap within 2px
    }

    /// <summary>
    /// Nearest even integer, never below 2: 1079.4 gives 1080, 0.6 gives 2.
    /// </summary>
    public static int Even(double v) => Math.Max(2, (int)(Math.Round(v / 2, MidpointRounding.AwayFromZero) * 2));

    /// <summary>
    /// Placement of a source inside an output box. Non-positive source dimensions are treated as 1.
    /// </summary>
    public static Placement Place(int srcW, int srcH, int outW, int outH, Framing framing, double cropX, double cropY)
    {
        srcW = Math.Max(1, srcW);
        srcH = Math.Max(1, srcH);
        double sx = (double)outW / srcW, sy = (double)outH / srcH;
        if (framing == Framing.Fill)
        {
            double k = Math.Max(sx, sy);
            int drawW = Math.Max(outW, (int)Math.Round(srcW * k)), drawH = Math.Max(outH, (int)Math.Round(srcH * k)); // the 1.0000x clamp can floor onto the edge
            // cropX 0 keeps the left edge and 1 the right. E.g. drawW 2400, outW 1920, cropX 0.5
            // gives OffX -240.
            return new Placement(drawW, drawH, -(int)Math.Round((drawW - outW) * Math.Clamp(cropX, 0, 1)), -(int)Math.Round((drawH - outH) * Math.Clamp(cropY, 0, 1)), k);
        }
        else
        {
            double k = Math.Min(sx, sy);
            int drawW = Math.Clamp((int)Math.Round(srcW * k), 1, outW), drawH = Math.Clamp((int)Math.Round(srcH * k), 1, outH);
            // Gaps of up to 2px left by rounding are closed so the draw fills that edge.
            if (outW - drawW <= 2)
            {
                drawW = outW;
            }

            if (outH - drawH <= 2)
            {
                drawH = outH;
            }

            // Integer division puts the extra pixel of an odd gap on the right or bottom.
            return new Placement(drawW, drawH, (outW - drawW) / 2, (outH - drawH) / 2, k);
        }
    }

    /// <summary>Where a placed draw lands visibly inside the output.</summary>
    public static (int srcX, int srcY, int dstX, int dstY, int width, int height) Visible(Placement p, int outW, int outH)
    {
        // A negative offset skips source pixels; a positive one leaves a bar before the draw.
        int srcX = Math.Max(0, -p.OffX), srcY = Math.Max(0, -p.OffY);
        int dstX = Math.Max(0, p.OffX), dstY = Math.Max(0, p.OffY);
        int width = Math.Min(p.DrawW - srcX, outW - dstX), height = Math.Min(p.DrawH - srcY, outH - dstY);
        return (srcX, srcY, dstX, dstY, Math.Max(0, width), Math.Max(0, height));
    }
}
