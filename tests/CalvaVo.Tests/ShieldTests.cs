/*
 * Tests the Shield. ShieldService places decoys on a redirected desktop, watches them and writes
 * alarms and response outcomes to a chained ShieldJournal. CanaryLattice sorts decoys into intact,
 * missing, changed and encrypted. RansomNote judges text, Quarantine moves files into a store
 * under common application data and checks them on restore, and Entropy recognises a file's own
 * format. One test rewrites HOME and others use a machine-wide folder, so both classes share the
 * "env" collection.
 */
using System.Security.Cryptography;
using CalvaVo.Core.Shield;

namespace CalvaVo.Tests;

[Collection("env")]
public sealed class ShieldGuardTests
{
    [Fact]
    public void Started_it_places_decoys_alarms_on_encryption_and_a_note_and_stopped_it_writes_no_more()
    {
        using var home = new TempDir();
        using var files = new TempDir();
        var desktop = Directory.CreateDirectory(Path.Combine(home.Path, "Desktop")).FullName;
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        // Redirecting HOME makes the service's desktop resolve inside the temp folder, and the
        // finally block restores it.
        Environment.SetEnvironmentVariable("HOME", home.Path);
        var journal = new ShieldJournal(Path.Combine(files.Path, "shield.log"));
        // A one-second check period keeps the waits below short.
        using var guard = new ShieldService(new ShieldConfig { CheckSeconds = 1 }, Path.Combine(files.Path, "canaries.json"), journal.Path);
        try
        {
            guard.Start();

            Assert.True(guard.Watching);
            var decoys = Directory.GetFiles(desktop, "*" + CanaryLattice.Marker + "*");
            // Three decoys land on the desktop, each named with the lattice's Marker.
            Assert.Equal(3, decoys.Length);
            Assert.Contains(journal.Read(), e => e.Text == "shield.log.started");

            // Overwriting a decoy with 4096 random bytes is what the check reads as encryption.
            File.WriteAllBytes(decoys[0], RandomNumberGenerator.GetBytes(4096));
            // The responses follow the alarm; without Windows' own means both fail, and say so.
            WaitFor(journal, e => e.Text == "shield.log.snapshot.failed");
            // Only one alarm exists so far: it is of Attack level and names the encrypted decoy
            // first in its evidence.
            var alarm = journal.Read().Single(e => e.Kind == "alarm");
            Assert.Equal(nameof(Severity.Attack), alarm.Level);
            Assert.StartsWith("shield.canary.encrypted " + decoys[0], alarm.Evidence[0]);
            Assert.Contains(journal.Read(), e => e.Text == "shield.log.processstop.failed");

            var note = Path.Combine(desktop, "HOW_TO_RESTORE.txt");
            File.WriteAllText(note, ShieldTests.NoteText);
            // Dropping a file with ransom-note text on the desktop raises a second alarm that
            // names that file.
            WaitFor(journal, e => e.Kind == "alarm" && e.Evidence.Any(x => x.StartsWith("shield.ransomnote " + note)));

            guard.Stop();
            Assert.False(guard.Watching);
            // The line count is taken after Stop. A new note plus a wait longer than two check
            // periods must add nothing.
            var lines = File.ReadAllLines(journal.Path).Length;
            File.WriteAllText(Path.Combine(desktop, "second note.txt"), ShieldTests.NoteText);
            Thread.Sleep(2500);
            Assert.Equal(lines, File.ReadAllLines(journal.Path).Length);
            // Verify returns null for an unbroken chain, and otherwise the 1-based number of the
            // first bad line.
            Assert.Null(journal.Verify());
        }
        finally { Environment.SetEnvironmentVariable("HOME", oldHome); }
    }

    /// <summary>
    /// Polls every 100 ms for up to ten seconds, then fails the test if no entry matches.
    /// </summary>
    private static void WaitFor(ShieldJournal journal, Func<ShieldEntry, bool> match)
    {
        for (var waited = 0; waited < 10_000; waited += 100)
        {
            if (journal.Read().Any(match)) return;
            Thread.Sleep(100);
        }
        Assert.Fail("the journal never got the expected line");
    }
}

[Collection("env")]
public sealed class ShieldTests
{
    /// <summary>
    /// Contains a claim that files are locked, a payment demand and attack markers, which the judge
    /// needs all together.
    /// </summary>
    internal const string NoteText =
        "!!! ATTENTION !!!\nAll your files have been encrypted by us.\n" +
        "Pay 0.5 BTC to decrypt your files.\nOpen our site in Tor Browser.\nYour personal ID: 7F3A-11C2\n";

    [Fact]
    public void Verify_tells_intact_missing_changed_and_encrypted_decoys_apart()
    {
        using var dir = new TempDir();
        var lattice = new CanaryLattice(Path.Combine(dir.Path, "canaries.json"));
        // Two folders get six decoys in all, which is why Verify yields six verdicts.
        var placed = lattice.Place([Directory.CreateDirectory(Path.Combine(dir.Path, "a")).FullName,
                                    Directory.CreateDirectory(Path.Combine(dir.Path, "b")).FullName]);
        // Deleting the second decoy, appending to the third and randomising the fourth leaves one
        // verdict of each kind, with the first intact.
        File.Delete(placed[1].Path);
        File.AppendAllText(placed[2].Path, "\nedited");
        File.WriteAllBytes(placed[3].Path, RandomNumberGenerator.GetBytes(4096));

        var verdicts = lattice.Verify().ToDictionary(c => c.Canary.Path, c => c.Verdict);

        Assert.Equal(6, verdicts.Count);
        Assert.Equal(new[] { CanaryVerdict.Intact, CanaryVerdict.Missing, CanaryVerdict.Changed, CanaryVerdict.Encrypted },
            placed.Take(4).Select(c => verdicts[c.Path]));
        // Remove deletes every placed decoy, so folder a ends up empty.
        lattice.Remove();
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "a")));
    }

    [Theory]
    [InlineData(NoteText, true)]
    // Pay and a due date, but nothing is claimed locked: an ordinary letter.
    [InlineData("Dear Ms Ivanova,\nplease pay the balance of 120 EUR within 14 days. We now also accept bitcoin.\nKind regards", false)]
    // A claim and money, but only a currency and an address: an article, not a note.
    [InlineData("In 2017 the files of many hospitals were encrypted. Victims paid in bitcoin to 1A1zP1eP5QGefi2DMPTfTL5SLmv7DivfNa.", false)]
    public void Judge_needs_a_claim_a_demand_and_an_attack_marker(string text, bool isNote)
        => Assert.Equal(isNote, RansomNote.Judge(text).IsNote);

    [Fact]
    public void Quarantine_restores_byte_for_byte_and_refuses_a_changed_copy()
    {
        using var dir = new TempDir();
        // The store and its index live in a fixed folder under common application data, not in the
        // temp dir, so each test deletes its items in finally.
        var quarantine = new Quarantine();
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var path = Path.Combine(dir.Path, "suspect.exe");
        File.WriteAllBytes(path, bytes);

        // Take moves the file away and returns an item whose Id names the stored .bin blob.
        var item = quarantine.Take(path, "test");
        Assert.False(File.Exists(path));
        Assert.True(quarantine.Restore(item.Id));
        Assert.Equal(bytes, File.ReadAllBytes(path));

        item = quarantine.Take(path, "test");
        var stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalvaVo", "shield", "quarantine", item.Id + ".bin");
        var blob = File.ReadAllBytes(stored);
        // Flipping the last stored byte must make Restore refuse the copy and write nothing back
        // to the original path.
        blob[^1] ^= 0xFF;
        File.WriteAllBytes(stored, blob);
        try
        {
            Assert.False(quarantine.Restore(item.Id));
            Assert.False(File.Exists(path));
        }
        finally { quarantine.Delete(item.Id); }
        // Delete also drops the item from the index.
        Assert.DoesNotContain(quarantine.Items(), i => i.Id == item.Id);
    }

    [Fact]
    public void Quarantine_keeps_the_file_and_the_earlier_items_while_the_index_cannot_be_read()
    {
        using var dir = new TempDir();
        var quarantine = new Quarantine();
        var first = quarantine.Take(dir.File("first.exe", "first"), "test");
        var second = dir.File("second.exe", "second");
        var index = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalvaVo", "shield", "quarantine", "index.json");
        try
        {
            // Holding index.json with FileShare.None makes Take throw an IOException. The second
            // file must stay where it was, and the index must still list the first item.
            using (new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.ThrowsAny<IOException>(() => quarantine.Take(second, "test"));
            Assert.True(File.Exists(second));
            Assert.Contains(quarantine.Items(), i => i.Id == first.Id);
        }
        finally { quarantine.Delete(first.Id); }
    }

    [Fact]
    public void A_genuine_mp4_looks_like_its_type()
    {
        using var dir = new TempDir();
        var clip = Path.Combine(dir.Path, "clip.mp4");
        // A size field, ftyp and a brand, then zeros, match the .mp4 extension.
        File.WriteAllBytes(clip, [0, 0, 0, 0x20, .. "ftypisom"u8, .. new byte[24]]);
        Assert.True(Entropy.LooksLikeItsOwnType(clip));
    }

    [Fact]
    public void Journal_verify_finds_the_edited_line()
    {
        using var dir = new TempDir();
        var journal = new ShieldJournal(Path.Combine(dir.Path, "shield.log"));
        // Each Write appends a line linked to the previous one.
        foreach (var text in new[] { "shield.log.started", "shield.canary.changed", "shield.log.stopped" })
            journal.Write(new ShieldEntry { Kind = "log", Text = text });
        Assert.Null(journal.Verify());

        var lines = File.ReadAllLines(journal.Path);
        lines[1] = lines[1].Replace("changed", "intact");
        File.WriteAllLines(journal.Path, lines);

        // The edited line still points at its predecessor; the line after it no longer points at it.
        Assert.Equal(3, journal.Verify());

        // A blank line is damage too, not an intact chain.
        File.WriteAllLines(journal.Path, [File.ReadAllLines(journal.Path)[0], ""]);
        Assert.Equal(2, journal.Verify());
    }
}
