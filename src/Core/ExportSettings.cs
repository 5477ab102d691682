namespace TimelapseStudio.Core;

public enum Framing { Fit, Fill }

/// <summary>
/// Stored per recording in studio.json. Properties missing from the file keep the defaults below.
/// </summary>
public sealed class ExportSettings
{
    public string Format { get; set; } = "web";
    public string Ratio { get; set; } = "original";
    public string Bars { get; set; } = "black";
    /// <summary>Subject position, 0..1; 0.5 is centred.</summary>
    public double CropX { get; set; } = 0.5;
    public double CropY { get; set; } = 0.5;
    public int Resolution { get; set; } = 1080;
    public int Fps { get; set; } = 30;
    /// <summary>Seconds the last frame is held at the end.</summary>
    public double HoldSeconds { get; set; } = 2.0;
    /// <summary>Saved trim points (frame numbers) so the studio reopens where you left it. Null = no trim.</summary>
    public int? TrimStart { get; set; }
    public int? TrimEnd { get; set; }
    public Framing Framing { get; set; }
    /// <summary>
    /// A shallow copy is independent because every member is a value type or a string.
    /// </summary>
    public ExportSettings Clone() => (ExportSettings)MemberwiseClone();
}
