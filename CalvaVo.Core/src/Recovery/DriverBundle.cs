/*
 * Collects third-party network and storage driver packages and turns a folder tree into one byte
 * pack that can later be written back to disk. ExportCritical queries WMI for signed drivers and
 * keeps the matching INF names. It has pnputil export each one into its own subfolder of workDir,
 * then packs that folder. Pack writes the magic, then one record per file (path length, path,
 * size, bytes) in ordinal path order. Unpack reads those records back and rejects any path that
 * fails SafeRelative or resolves outside the target.
 */
using System.Diagnostics;
using System.Text;
using System.Management;

namespace CalvaVo.Core.Recovery;

/// <summary>
/// Export the machine's critical boot drivers (network, storage) via pnputil into a pack.
/// Pack format: "RDB1" then per file —
/// uint16 path length, path (forward slashes), uint32 size, bytes. Paths are
/// validated on unpack (no absolute / ".." components).
/// </summary>
public static class DriverBundle
{
    static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("RDB1");

    public sealed record ExportResult(byte[] Pack, IReadOnlyList<string> Infs, IReadOnlyList<string> Log);

    /// <summary>Export oem*.inf matching net/storage/hdc classes into workDir and pack them.</summary>
    public static ExportResult ExportCritical(string workDir)
    {
        var log = new List<string>();
        // Case-insensitive set drops an INF reported by several devices, so each package is
        // exported and logged once.
        var infs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceClass, InfName, DeviceName FROM Win32_PnPSignedDriver");
            foreach (System.Management.ManagementObject d in searcher.Get())
            {
                var cls = Convert.ToString(d["DeviceClass"]) ?? "";
                var inf = Convert.ToString(d["InfName"]) ?? "";
                if (!Critical(cls, inf)) continue;
                if (infs.Add(inf)) log.Add($"{inf}: {Convert.ToString(d["DeviceName"])} ({cls})");
            }
        }
        catch (Exception ex) { log.Add("driver list unavailable: " + ex.Message); }

        // A failed query is only logged; export goes on with whatever INFs were gathered, possibly
        // none, and workDir is still packed.
        Directory.CreateDirectory(workDir);
        foreach (var inf in infs)
        {
            // Each INF gets a subfolder named without its extension, e.g. oem12.inf exports into
            // workDir/oem12.
            var dest = Path.Combine(workDir, Path.GetFileNameWithoutExtension(inf));
            Directory.CreateDirectory(dest);
            var psi = new ProcessStartInfo("pnputil.exe")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                ArgumentList = { "/export-driver", inf, dest }
            };
            using var p = Process.Start(psi)!;
            // Reading stdout to the end before waiting keeps pnputil from stalling on a full
            // redirected pipe; a nonzero exit is logged, not thrown.
            p.StandardOutput.ReadToEnd(); p.WaitForExit();
            log.Add($"export {inf}: {(p.ExitCode == 0 ? "ok" : "failed " + p.ExitCode)}");
        }
        return new ExportResult(Pack(workDir), infs.ToList(), log);
    }

    /// <summary>
    /// True only for INFs starting with "oem" whose class is NET, SCSIADAPTER or HDC, all compared
    /// ignoring case.
    /// </summary>
    internal static bool Critical(string cls, string inf)
        => inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
           && (cls.Equals("NET", StringComparison.OrdinalIgnoreCase)
               || cls.Equals("SCSIADAPTER", StringComparison.OrdinalIgnoreCase)
               || cls.Equals("HDC", StringComparison.OrdinalIgnoreCase));

    public static byte[] Pack(string folder)
    {
        using var ms = new MemoryStream();
        ms.Write(Magic);
        using var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        // A missing folder yields a pack of just the magic, which Unpack reads as zero files.
        if (Directory.Exists(folder))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                                          .OrderBy(f => f, StringComparer.Ordinal))
            {
                // Forward slashes make the path pass SafeRelative, which rejects backslashes.
                var rel = Path.GetRelativePath(folder, file).Replace('\\', '/');
                var bytes = File.ReadAllBytes(file);
                // The prefix counts UTF-8 bytes, not characters, matching the ReadBytes length in
                // Unpack.
                bw.Write((ushort)Encoding.UTF8.GetByteCount(rel));
                bw.Write(Encoding.UTF8.GetBytes(rel));
                bw.Write((uint)bytes.Length);
                bw.Write(bytes);
            }
        }
        bw.Flush();
        return ms.ToArray();
    }

    public static int Unpack(byte[] pack, string target)
    {
        if (pack.Length < 4 || !pack.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("not a driver bundle");

        // Reading starts after the magic; each loop pass consumes exactly one record until the
        // stream ends.
        using var r = new BinaryReader(new MemoryStream(pack, 4, pack.Length - 4), Encoding.UTF8);
        var root = Path.GetFullPath(target);
        // A target given with a trailing separator, or a drive root, already ends in one.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        int count = 0;
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var rel = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
            uint size = r.ReadUInt32();
            if (!SafeRelative(rel))
                throw new InvalidDataException("unsafe path in bundle: " + rel);

            var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Checked after full-path resolution; the trailing separator stops a sibling such as
            // C:\outX from matching root C:\out.
            if (!dest.StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidDataException("unsafe path in bundle: " + rel);

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The checked cast throws when size exceeds int.MaxValue instead of going negative.
            File.WriteAllBytes(dest, r.ReadBytes(checked((int)size)));
            count++;
        }
        return count;
    }

    /// <summary>Relative, no absolute root, no drive colon, no ".." component.</summary>
    internal static bool SafeRelative(string rel)
        => rel.Length > 0 && !rel.StartsWith('/') && !rel.Contains(':') && !rel.Contains('\\')
           && rel.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
}
