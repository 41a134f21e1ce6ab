namespace CalvaVo.Core.Execution;

/// <summary>
/// Last gate in front of every deletion. A finding may come from a signed model, which is data, but the
/// executor removes files as the elevated service — so a path is only removable when it resolves below
/// a known Windows or reviewed tool directory and is neither a reparse point nor a protected system path.
/// </summary>
public sealed class PathSafety
{
    private readonly List<string> _allowedRoots;
    private readonly HashSet<string> _protectedPaths;

    public PathSafety(IEnumerable<string> allowedRoots)
    {
        // Roots are normalised, deduplicated case-insensitively, and dropped if missing at
        // construction, so a folder created later stays disallowed for this instance.
        _allowedRoots = allowedRoots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(Normalize).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var special in new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
        })
        {
            var path = Environment.GetFolderPath(special);
            // Protected folders match exactly, not their subtrees; a path below one is deletable
            // only through an allowed root.
            if (!string.IsNullOrEmpty(path)) _protectedPaths.Add(Normalize(path));
        }
    }

    public IReadOnlyList<string> AllowedRoots => _allowedRoots;

    public bool IsDeletable(string path, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(path)) { reason = "empty path"; return false; }

        string full;
        try { full = Normalize(path); }
        catch (Exception ex) { reason = "unreadable path: " + ex.Message; return false; }

        // Normalize keeps a root as "C:\", three characters, so anything shorter than four is a
        // root or a bare drive.
        if (full.Length < 4) { reason = "a drive root is never deletable"; return false; }
        if (IsDriveRoot(full)) { reason = "a drive root is never deletable"; return false; }
        if (_protectedPaths.Contains(full)) { reason = "protected system or user folder"; return false; }

        // The first matching root wins, and the reparse walk starts from that root.
        var root = _allowedRoots.FirstOrDefault(r => IsUnder(full, r));
        if (root is null) { reason = "outside every allowed root"; return false; }
        if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
        { reason = "the root itself is kept, only its contents are removed"; return false; }

        // A reparse point hides a different location. Its parent chain is checked as well; a Windows user
        // profile itself can contain profile links, so a root's own entry is not punished.
        var reparse = ReparsePointBelowRoot(full, root);
        if (reparse is not null)
        { reason = reparse == full ? "reparse point (junction or symlink)" : "reparse point (junction or symlink) on the way: " + reparse; return false; }

        return true;
    }

    /// <summary>First junction or symlink between the root and the target, or null when the path is clean.</summary>
    private static string? ReparsePointBelowRoot(string full, string root)
    {
        var chain = new Stack<string>();
        var trimmedRoot = root.TrimEnd('\\', '/');
        // Root C:\R and target C:\R\a\b push C:\R\a\b then C:\R\a. Popping checks nearest the root
        // first, and the root itself is never checked.
        for (var cursor = full; cursor is not null && cursor.Length > trimmedRoot.Length;
             cursor = Path.GetDirectoryName(cursor))
            chain.Push(cursor);
        while (chain.Count > 0)
        {
            var entry = chain.Pop();
            if (IsReparsePoint(entry)) return entry;
        }
        return null;
    }

    public static bool IsUnder(string path, string root)
    {
        // Equality counts as under; IsDeletable rejects the root itself separately.
        if (path.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
        var withSlash = root.TrimEnd('\\', '/') + "\\";
        // Matching up to a separator keeps C:\Temp2 from counting as under C:\Temp.
        return path.StartsWith(withSlash, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(root.TrimEnd('\\', '/') + '/', StringComparison.OrdinalIgnoreCase);
    }

    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        if (full.Length <= 3) return full; // keep "C:\" spelled the way the OS does
        return full.TrimEnd(Path.DirectorySeparatorChar);
    }

    private static bool IsDriveRoot(string full)
    {
        var root = Path.GetPathRoot(full);
        return root is not null && string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReparsePoint(string full)
    {
        try
        {
            var attributes = File.GetAttributes(full);
            return attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch { return true; } // unknown is not safe to delete
    }
}
