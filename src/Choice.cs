namespace TimelapseStudio;

/// <summary>
/// A selectable option: a stable key and the label shown to the user.
/// </summary>
public sealed record Choice(string Key, string Label)
{
    /// <summary>
    /// Controls that display items through ToString show the label, not the key.
    /// </summary>
    public override string ToString() => Label;
}
