using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalvaVo.Core.Licensing;

/// <summary>
/// A stable, non-reversible fingerprint of this installation: a key activated on one machine does
/// not transfer to another, but it survives reboots and login changes.
///
/// <para>The value sent to the licence server is this hash and nothing else.</para>
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// Computed once per process. Later registry, disk or name changes show up only after a
    /// restart.
    /// </summary>
    public static string Current { get; } = Compute();

    private static string Compute()
    {
        var pieces = new List<string>();

        try
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid) pieces.Add(guid);
        }
        catch { }

        try
        {
            // The size of the volume Windows is installed on, whichever letter it has.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            // The size is in bytes. Resizing or replacing the system volume changes the id.
            if (root is not null) pieces.Add(new DriveInfo(root).TotalSize.ToString());
        }
        catch { }

        // Pieces that could not be read are simply left out, so the material may hold only the
        // machine name. Renaming the PC changes the id.
        pieces.Add(Environment.MachineName);

        var material = string.Join("|", pieces);
        // The first 32 hex characters (128 bits) of the SHA-256 hash are kept, in upper case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).Substring(0, 32);
    }
}
