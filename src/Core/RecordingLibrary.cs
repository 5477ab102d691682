using System.Collections.ObjectModel;
using System.IO;

namespace TimelapseStudio.Core;

public static class RecordingLibrary
{
    /// <summary>
    /// Newest Updated first. Folders that throw or fail to load are skipped.
    /// </summary>
    public static List<Recording> Scan(string root)
    {
        var list = new List<Recording>();
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return list;
        foreach (var d in Directory.EnumerateDirectories(root))
        {
            try { var r = Recording.TryLoad(d); if (r != null) list.Add(r); } catch { }
        }
        list.Sort((a, b) => b.Updated.CompareTo(a.Updated));
        return list;
    }

    /// <summary>
    /// Updates <paramref name="target"/> in place so its order and members match a fresh scan, without
    /// replacing Recording instances that already exist. Replacing instances makes bound lists go blank
    /// until they re-render, which is a visible flicker on every refresh.
    /// </summary>
    public static void Merge(ObservableCollection<Recording> target, string root)
    {
        var fresh = Scan(root);
        var existing = target.ToDictionary(r => r.FolderPath, StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt does not shift items not yet checked.
        for (int i = target.Count - 1; i >= 0; i--)
            if (!fresh.Any(f => string.Equals(f.FolderPath, target[i].FolderPath, StringComparison.OrdinalIgnoreCase)))
                target.RemoveAt(i);

        for (int i = 0; i < fresh.Count; i++)
        {
            // The existing instance is reloaded and kept, and the fresh duplicate is discarded.
            if (existing.TryGetValue(fresh[i].FolderPath, out var known))
            {
                known.Reload();
                int from = target.IndexOf(known);
                // Positions before i already match the fresh order, so moving into i fixes one
                // slot per step.
                if (from != i && from >= 0 && i < target.Count) target.Move(from, i);
            }
            else target.Insert(Math.Min(i, target.Count), fresh[i]);
        }
    }
}
