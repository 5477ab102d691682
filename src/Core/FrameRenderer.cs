/*
 * Renders one image file into a caller-owned Bgr32 buffer shaped by a FrameLayout. The buffer is
 * filled with the bar colour, the source is placed with Geometry.Place and Geometry.Visible, and
 * only the visible part is copied in. RenderInto first tries RenderFast, which reads just the
 * header size (its own JPEG SOF parse, else a delayed WIC decode) and decodes reduced sources
 * straight to the drawn size. On any exception it falls back to RenderSafe's full decode, and
 * after one fallback succeeds a process-wide flag sends every later frame down the safe path.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TimelapseStudio.Core;

/// <summary>Decodes frames and composes Bgr32 outputs.</summary>
public static class FrameRenderer
{
    public const uint Black = 0xFF000000u;
    public const uint White = 0xFFFFFFFFu;

    // Latched once the fast path has failed; from then on every frame takes the safe path.
    private static volatile bool _fastPathBroken;

    /// <summary><paramref name="buffer"/> is l.OutW*l.OutH*4 bytes of caller-owned Bgr32 scan.</summary>
    public static void RenderInto(byte[] buffer, FrameLayout l, string path)
    {
        // Larger buffers are accepted; only the first OutW*OutH*4 bytes are written, for example
        // 8,294,400 for 1920x1080.
        if (buffer.Length < l.OutW * l.OutH * 4)
        {
            throw new ArgumentException("buffer too small");
        }

        if (_fastPathBroken)
        {
            RenderSafe(buffer, l, path);
            return;
        }

        try
        {
            RenderFast(buffer, l, path);
        }
        catch (Exception ex)
        {
            Log.Error("Fast frame decode failed, trying safe decode: " + path, ex);
            RenderSafe(buffer, l, path);
            // Set only after RenderSafe returned, so a file that fails both ways throws to the
            // caller and leaves the fast path in use for the next frame.
            _fastPathBroken = true;
            Log.Info("Safe decode works; using it for all frames.");
        }
    }

    /// <summary>The original path: full decode, then scale and copy the visible part.</summary>
    private static void RenderSafe(byte[] buffer, FrameLayout l, string path)
    {
        int W = l.OutW, H = l.OutH, stride = W * 4, total = stride * H;
        // Filling first means an empty visible area, returned early below, still leaves a buffer
        // made entirely of bar colour.
        MemoryMarshal.Cast<byte, uint>(new Span<byte>(buffer, 0, total)).Fill(l.BarColor);

        BitmapSource src;
        using (FileStream fs = OpenShared(path))
        {
            // OnLoad reads every pixel before the using block closes the stream, which the bitmap
            // would otherwise still need.
            src = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        }       
        if (src.CanFreeze)
        {
            src.Freeze();
        }

        if (src.Format != PixelFormats.Bgr32)
        {
            src = Freeze(new FormatConvertedBitmap(src, PixelFormats.Bgr32, null, 0));
        }

        Placement p = Geometry.Place(src.PixelWidth, src.PixelHeight, W, H, l.Framing, l.CropX, l.CropY);
        var (srcX, srcY, dstX, dstY, copyW, copyH) = Geometry.Visible(p, W, H);

        if (copyW <= 0 || copyH <= 0)
            return;
        BitmapSource scaled = p.DrawW == src.PixelWidth && p.DrawH == src.PixelHeight
            ? src
            : Freeze(new TransformedBitmap(src, new ScaleTransform((double)p.DrawW / src.PixelWidth, (double)p.DrawH / src.PixelHeight)));

        // The rectangle is clamped to the scaled bitmap's real size, so it stays inside even if
        // that size differs from DrawW x DrawH.
        int cx = Math.Clamp(srcX, 0, Math.Max(0, scaled.PixelWidth - 1));
        int cy = Math.Clamp(srcY, 0, Math.Max(0, scaled.PixelHeight - 1));
        int cw = Math.Min(copyW, scaled.PixelWidth - cx);
        int ch = Math.Min(copyH, scaled.PixelHeight - cy);

        if (cw <= 0 || ch <= 0)
        {
            return;
        }

        CopyInto(scaled, new Int32Rect(cx, cy, cw, ch), buffer, W, H, dstX, dstY);
    }

    private static unsafe void CopyInto(BitmapSource src, Int32Rect rect, byte[] buffer, int outW, int outH, int dstX, int dstY)
    {
        // Example: outW=100, dstX=10, dstY=2 gives stride 400 and start 840; total-start bounds
        // what CopyPixels may write.
        int stride = outW * 4, total = stride * outH, start = dstY * stride + dstX * 4;
        fixed (byte* pinned = buffer)
        {
            // Pinning keeps the pointer valid while CopyPixels writes each row at the output
            // stride.
            src.CopyPixels(rect, (IntPtr)pinned + start, total - start, stride);
        }
    }

    /// <summary>
    /// The common path: header-only size read, then a decode straight to the drawn size when the source is reduced,
    /// or a full decode cropped to the visible part and scaled up when it is magnified.
    /// </summary>
    private static void RenderFast(byte[] buffer, FrameLayout l, string path)
    {
        int W = l.OutW, H = l.OutH, total = W * H * 4;
        (int sw, int sh) = ReadSize(path);
        Placement p = Geometry.Place(sw, sh, W, H, l.Framing, l.CropX, l.CropY);
        var (srcX, srcY, dstX, dstY, copyW, copyH) = Geometry.Visible(p, W, H);

        // The size read above can throw before the buffer is touched, which leaves it unchanged
        // for RenderSafe.
        MemoryMarshal.Cast<byte, uint>(new Span<byte>(buffer, 0, total)).Fill(l.BarColor);
        if (copyW <= 0 || copyH <= 0)
        {
            return;
        }

        BitmapSource scaled;
        // Example: a 4000x3000 source in 1920x1080 Fill gives k=0.48 and a 1920x1440 draw; cropY
        // 0.5 gives OffY -180, so Visible yields srcY=180 and copyH=1080, and rows 180 to 1259 of
        // the reduced decode are kept.
        if (p.Scale <= 1.0)
        {
            BitmapSource dec = Decode(path, p.DrawW, p.DrawH);
            // The decoder may not return exactly DrawW x DrawH, so the crop is clamped to what it
            // did return.
            int sx = Math.Min(srcX, Math.Max(0, dec.PixelWidth - 1));
            int sy = Math.Min(srcY, Math.Max(0, dec.PixelHeight - 1));
            int cw = Math.Min(copyW, dec.PixelWidth - sx), ch = Math.Min(copyH, dec.PixelHeight - sy);

            scaled = sx == 0 && sy == 0 && cw == dec.PixelWidth && ch == dec.PixelHeight
                ? dec
                : Freeze(new CroppedBitmap(dec, new Int32Rect(sx, sy, cw, ch)));
        }
        else
        {
            // When magnified, only the source pixels under the visible region are cropped and then
            // scaled to exactly copyW x copyH.
            BitmapSource full = Decode(path, 0, 0);
            double s = p.Scale;
            // Example: s=2, srcX=5, copyW=100 gives cx=2, fw=50 and a scale of 100/50=2. Since cx
            // is at most PixelWidth-1, fw's upper bound stays at least 1.
            int cx = Math.Clamp((int)Math.Floor(srcX / s), 0, full.PixelWidth - 1);
            int cy = Math.Clamp((int)Math.Floor(srcY / s), 0, full.PixelHeight - 1);
            int fw = Math.Clamp((int)Math.Ceiling(copyW / s), 1, full.PixelWidth - cx), fh = Math.Clamp((int)Math.Ceiling(copyH / s), 1, full.PixelHeight - cy);
            scaled = Freeze(new TransformedBitmap(
                Freeze(new CroppedBitmap(full, new Int32Rect(cx, cy, fw, fh))),
                new ScaleTransform((double)copyW / fw, (double)copyH / fh)));
        }

        if (scaled.Format != PixelFormats.Bgr32)
        {
            scaled = Freeze(new FormatConvertedBitmap(scaled, PixelFormats.Bgr32, null, 0));
        }

        // Copying starts at 0,0 because both branches already begin scaled at the visible origin.
        int copyableW = Math.Min(copyW, scaled.PixelWidth), copyableH = Math.Min(copyH, scaled.PixelHeight);
        if (copyableW <= 0 || copyableH <= 0)
        {
            return;
        }

        CopyInto(scaled, new Int32Rect(0, 0, copyableW, copyableH), buffer, W, H, dstX, dstY);
    }

    /// <summary>Single-frame render to a frozen BitmapSource (focused preview, 100% crop).</summary>
    public static BitmapSource RenderBitmap(FrameLayout l, string path)
    {
        byte[] buf = new byte[l.OutW * l.OutH * 4];
        RenderInto(buf, l, path);
        // The stride matches the buffer rows, OutW*4 bytes each, at 96 DPI.
        return Freeze(BitmapSource.Create(l.OutW, l.OutH, 96, 96, PixelFormats.Bgr32, null, buf, l.OutW * 4));
    }

    /// <summary>Decodes the file fully loaded and frozen, optionally straight to the given size.</summary>
    private static BitmapSource Decode(string path, int width, int height)
    {
        using FileStream fs = OpenShared(path);
        BitmapImage bi = new();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        // IgnoreImageCache makes each call decode the file's current bytes instead of a cached
        // image.
        bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
        bi.StreamSource = fs;
        // Both sizes are set only together; zero for either means a native-size decode. The drawn
        // size already carries the aspect ratio.
        if (width > 0 && height > 0)
        {
            bi.DecodePixelWidth = width;
            bi.DecodePixelHeight = height;
        }

        bi.EndInit();
        // A frozen bitmap can be read from any thread and no longer needs the stream.
        bi.Freeze();
        return bi;
    }

    private static T Freeze<T>(T b) where T : Freezable
    {
        b.Freeze();
        return b;
    }

    /// <summary>Opens for reading while others may still read, write or delete the file.</summary>
    public static FileStream OpenShared(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);

    public static (int width, int height) ReadSize(string path)
    {
        using FileStream fs = OpenShared(path);
        (int width, int height)? hw = JpegSize(fs);
        // A non-JPEG or unparsable header falls through to a WIC decoder that reads only frame
        // metadata because of DelayCreation.
        if (hw != null)
        {
            return hw.Value;
        }

        // JpegSize has consumed bytes, so the decoder needs the stream rewound to its start.
        fs.Position = 0;
        var f = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        return (f.PixelWidth, f.PixelHeight);
    }

    /// <summary>
    /// Dimensions from the first SOF segment of a JPEG; null when the stream is not a JPEG or has no readable frame header.
    /// </summary>
    public static (int width, int height)? JpegSize(Stream s)
    {
        try
        {
            // Any read past the end throws here and is caught below, so a truncated file yields
            // null rather than an error.
            int Read()
            {
                int b = s.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }

                return b;
            }

            // Every JPEG starts with the SOI marker FF D8.
            if (Read() != 0xFF || Read() != 0xD8)
            {
                return null;
            }

            while (true)
            {
                if (Read() != 0xFF)
                {
                    return null;
                }

                int m;
                // Repeated FF bytes are fill before the marker code.
                do
                {
                    m = Read();
                }
                while (m == 0xFF);

                if (m == 0xD8)
                {
                    continue;
                }

                // TEM and RST0 to RST7 carry no length field.
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD7))
                {
                    continue;
                }

                if (m == 0xD9 || m == 0xDA)
                {
                    return null; // EOI / SOS before any frame header
                }

                // The big-endian length counts its own two bytes, so anything below 2 is invalid
                // and the skip below is len-2.
                int len = (Read() << 8) | Read();
                if (len < 2)
                {
                    return null;
                }

                // SOF0 to SOF15, except C4 (DHT), C8 (JPG) and CC (DAC), which share the range but
                // are not frame headers.
                bool frame = m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC;
                if (frame)
                {
                    Read(); // sample precision
                    // SOF stores height before width, each as a big-endian 16-bit value.
                    int h = (Read() << 8) | Read(), w = (Read() << 8) | Read();
                    return w > 0 && h > 0 ? (w, h) : null;
                }

                s.Seek(len - 2, SeekOrigin.Current);
            }
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }
}
