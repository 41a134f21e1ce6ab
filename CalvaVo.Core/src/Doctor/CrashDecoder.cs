namespace CalvaVo.Core.Doctor;

public sealed record BlueScreen(DateTime When, uint Code, string Name, string ExplainKey);

/// <summary>
/// Reads the stop code out of the crash dumps Windows already keeps and names
/// it. BAD_POOL_CALLER, for example, is the kernel reporting a component that
/// handed it bad memory — a driver.
/// </summary>
public static class CrashDecoder
{
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");

    /// <summary>
    /// Up to <paramref name="max"/> crashes that happened since
    /// <paramref name="since"/>, newest first.
    /// </summary>
    public static IReadOnlyList<BlueScreen> Recent(DateTime since, int max = 5, string? folder = null)
    {
        folder ??= DefaultFolder;
        // No folder means no crashes, not an error.
        if (!Directory.Exists(folder)) return Array.Empty<BlueScreen>();

        var found = new List<BlueScreen>();
        try
        {
            // Take(max) runs before any stop code is read, so dumps whose code cannot be read
            // leave fewer than max results.
            foreach (var file in Directory.EnumerateFiles(folder, "*.dmp")
                         .Select(f => (Path: f, When: File.GetLastWriteTime(f)))
                         .Where(f => f.When >= since)
                         .OrderByDescending(f => f.When)
                         .Take(max))
            {
                var code = ReadStopCode(file.Path);
                if (code is not null) found.Add(Describe(file.When, code.Value));
            }
        }
        catch
        {
            // a dump folder that vanishes or locks mid-read is not a Doctor failure.
        }
        // If enumeration fails midway, the crashes already decoded are still returned.
        return found;
    }

    // Stop codes this can name, with the key of their explanation. Anything
    // else is reported as other.
    public static readonly IReadOnlyDictionary<uint, (string Name, string Explain)> Known =
        new Dictionary<uint, (string, string)>
        {
            [0x0000000A] = ("IRQL_NOT_LESS_OR_EQUAL", "crash.code.driver"),
            [0x0000001E] = ("KMODE_EXCEPTION_NOT_HANDLED", "crash.code.driver"),
            [0x0000003B] = ("SYSTEM_SERVICE_EXCEPTION", "crash.code.driver"),
            [0x0000007E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "crash.code.driver"),
            [0x000000C2] = ("BAD_POOL_CALLER", "crash.code.driver"),
            [0x000000D1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "crash.code.driver"),
            [0x0000009F] = ("DRIVER_POWER_STATE_FAILURE", "crash.code.power"),
            [0x00000116] = ("VIDEO_TDR_FAILURE", "crash.code.video"),
            [0x00000050] = ("PAGE_FAULT_IN_NONPAGED_AREA", "crash.code.memory"),
            [0x0000001A] = ("MEMORY_MANAGEMENT", "crash.code.memory"),
            [0x00000124] = ("WHEA_UNCORRECTABLE_ERROR", "crash.code.hardware"),
            [0x0000007A] = ("KERNEL_DATA_INPAGE_ERROR", "crash.code.disk"),
            [0x00000133] = ("DPC_WATCHDOG_VIOLATION", "crash.code.storage"),
            [0x000000EF] = ("CRITICAL_PROCESS_DIED", "crash.code.system"),
            [0x00000139] = ("KERNEL_SECURITY_CHECK_FAILURE", "crash.code.system"),
        };

    /// <summary>
    /// Unknown codes get an empty Name and the "crash.code.other" key, so a caller cannot count on
    /// Name having text.
    /// </summary>
    public static BlueScreen Describe(DateTime when, uint code) =>
        Known.TryGetValue(code, out var known)
            ? new BlueScreen(when, code, known.Name, known.Explain)
            : new BlueScreen(when, code, "", "crash.code.other");

    /// <summary>
    /// The stop code sits at offset 56 in the 64-bit header and 32 in the 32-bit
    /// one — a fixed place, which is what makes this a read and not a search.
    /// </summary>
    public static uint? ReadStopCode(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            // 64 bytes covers both places: the 64-bit code ends at byte 60 and the 32-bit one at
            // byte 36.
            var head = new byte[64];
            var read = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            var signature = System.Text.Encoding.ASCII.GetString(head, 0, 8);

            // This is too short for even the 32-bit code. A 64-bit header also needs 60 bytes
            // before its code is read.
            if (read < 36) return null;
            if (signature == "PAGEDU64" && read >= 60) return BitConverter.ToUInt32(head, 56);
            if (signature == "PAGEDUMP") return BitConverter.ToUInt32(head, 32);
            return null;
        }
        catch
        {
            // A locked or damaged dump yields null and is skipped, so one bad file does not stop
            // the rest.
            return null;
        }
    }
}
