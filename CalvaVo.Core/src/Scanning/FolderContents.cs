namespace CalvaVo.Core.Scanning;

/// <summary>Sizes the contents of a folder for the scanners; unreadable entries are passed over.</summary>
public static class FolderContents
{
    /// <summary>
    /// The folder's direct children as targets (files, and sub-folders with their whole size).
    /// With minAge, a file written more recently is left out, and so is a sub-folder holding one.
    /// A missing folder gives nothing.
    /// </summary>
    public static (List<ScanTarget> Targets, long Bytes, int Count) Measure(string folder, CancellationToken cancellation, TimeSpan? minAge = null)
    {
        var targets = new List<ScanTarget>();
        long bytes = 0;
        if (!Directory.Exists(folder)) return (targets, 0, 0);
        var cutoff = minAge is { } age ? DateTime.UtcNow - age : DateTime.MaxValue;
        IEnumerable<FileSystemInfo> entries;
        try { entries = new DirectoryInfo(folder).EnumerateFileSystemInfos().ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (targets, 0, 0); }
        foreach (var entry in entries)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                if (entry is FileInfo file)
                {
                    if (file.LastWriteTimeUtc > cutoff) continue;
                    targets.Add(new ScanTarget(file.FullName, file.Length, false));
                    bytes += file.Length;
                }
                else if (entry is DirectoryInfo dir && !dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    if (minAge is not null && NewestWrite(dir) > cutoff) continue;
                    var size = DirectorySize(dir.FullName, cancellation);
                    targets.Add(new ScanTarget(dir.FullName, size, true));
                    bytes += size;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return (targets, bytes, targets.Count);
    }

    /// <summary>Total bytes of the files below a folder, 0 for a missing one.</summary>
    public static long DirectorySize(string folder, CancellationToken cancellation)
    {
        long total = 0;
        if (!Directory.Exists(folder)) return 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        try
        {
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
            {
                cancellation.ThrowIfCancellationRequested();
                try { total += file.Length; } catch (IOException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return total;
    }

    private static DateTime NewestWrite(DirectoryInfo dir)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var newest = dir.LastWriteTimeUtc;
        foreach (var file in dir.EnumerateFiles("*", options))
            if (file.LastWriteTimeUtc > newest) newest = file.LastWriteTimeUtc;
        return newest;
    }
}
