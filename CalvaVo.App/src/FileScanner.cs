using CalvaVo.Core;
using CalvaVo.Core.Shield;

namespace CalvaVo.App;

/// <summary>
/// The Shield page's look through the protected folders: ransom notes (RansomNote), files renamed
/// the way encryptors rename them, and files that no longer read as their own type (Entropy).
/// </summary>
internal sealed class FileScanner
{
    /// <summary>Files looked at in all, so a huge tree cannot hold the page for ever.</summary>
    private const int Limit = 50_000;

    private static readonly EnumerationOptions Options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };

    public IReadOnlyList<ScanHit> Scan(IReadOnlyList<string> folders)
    {
        var hits = new List<ScanHit>();
        var seen = 0;
        for (var i = 0; i < folders.Count && seen < Limit; i++)
        {
            OperationProgress.Report(OperationProgress.Text("progress.shield.folders"), i, folders.Count, folders[i]);
            try
            {
                foreach (var path in Directory.EnumerateFiles(folders[i], "*", Options))
                {
                    if (seen++ >= Limit) break;
                    if (Judge(path) is { } hit) hits.Add(hit);
                }
            }
            // A folder that goes away or locks up mid-walk keeps the hits found so far.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        OperationProgress.Report(OperationProgress.Text("progress.shield.folders"), folders.Count, folders.Count);
        return hits;
    }

    /// <summary>A ransom note may be taken into quarantine; the user's own files are only named.</summary>
    internal static ScanHit? Judge(string path)
    {
        if (RansomNote.IsCandidate(path) && RansomNote.JudgeFile(path) is { IsNote: true } note)
            return new ScanHit { Id = "shield.hit.note", Level = Severity.Attack, Path = path, Detail = string.Join(", ", note.Signals), CanQuarantine = true };
        if (RansomNote.LooksRenamedByEncryptor(Path.GetFileName(path)))
            return new ScanHit { Id = "shield.hit.renamed", Level = Severity.Suspicious, Path = path };
        if (Entropy.LooksLikeItsOwnType(path) == false)
        {
            // Near 8 bits per byte the head is ciphertext or packed data, not the document it claims.
            var (head, _) = Entropy.OfFile(path);
            return new ScanHit { Id = "shield.hit.mismatch", Level = head >= 7.5 ? Severity.Serious : Severity.Suspicious, Path = path, Detail = $"{head:0.0} bits/byte" };
        }
        return null;
    }
}
