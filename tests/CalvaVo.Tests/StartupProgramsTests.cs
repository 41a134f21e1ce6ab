/*
 * Covers the startup and uninstall helpers. InstalledPrograms.Split splits an uninstall command
 * into program and arguments. StartupManager reads startup-folder files and toggles them through
 * delegates for reading and writing approval bytes, and DeepUninstall.FindFolders looks for a
 * program's leftover folders under the roots it is given.
 */
using CalvaVo.Core.Programs;
using CalvaVo.Core.Startup;

namespace CalvaVo.Tests;

public sealed class StartupProgramsTests
{
    [Theory]
    [InlineData("\"C:\\Program Files\\Zephyr\\unins000.exe\" /SILENT", "C:\\Program Files\\Zephyr\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files (x86)\\Zephyr Notes\\uninstall.exe /S /D=x.exe", "C:\\Program Files (x86)\\Zephyr Notes\\uninstall.exe", "/S /D=x.exe")]
    [InlineData("MsiExec.exe /X{6F1A2B3C-0000-4000-8000-123456789ABC}", "MsiExec.exe", "/X{6F1A2B3C-0000-4000-8000-123456789ABC}")]
    [InlineData("msiexec /x {6F1A2B3C-0000-4000-8000-123456789ABC}", "msiexec", "/x {6F1A2B3C-0000-4000-8000-123456789ABC}")]
    public void Split_separates_the_program_from_its_arguments(string command, string exe, string arguments) =>
        Assert.Equal((exe, arguments), InstalledPrograms.Split(command));

    [Fact]
    public void A_startup_folder_file_is_an_entry_that_switches_off_and_on_as_Windows_records_it()
    {
        using var user = new TempDir();
        using var common = new TempDir();
        user.File("Zephyr Notes.lnk");
        user.File("desktop.ini");
        common.File("sync.cmd", "@echo off");
        var approved = new Dictionary<(StartupSource, string), byte[]>();
        // Reads both folders with the dictionary as the approval lookup and keeps only the
        // startup-folder entries.
        IReadOnlyList<StartupEntry> Folders() => StartupManager.Read(user.Path, common.Path, (s, n) => approved.GetValueOrDefault((s, n)))
            .Where(e => e.SourceLabel.StartsWith("Startup folder")).ToList();

        var entries = Folders();
        // desktop.ini is skipped and names lose their extension. With no approval bytes an entry
        // counts as enabled.
        Assert.Equal(new[] { ("Zephyr Notes", "Startup folder (this user)", true), ("sync", "Startup folder (all users)", true) },
            entries.Select(e => (e.Name, e.SourceLabel, e.IsEnabled)));
        // ExecutableBytes is the file's size, and @echo off is 9 bytes.
        Assert.Equal(9, entries[1].ExecutableBytes);

        Assert.True(StartupManager.SetEnabled(entries[0], false, (s, n, v) => { approved[(s, n)] = v; return true; }));
        // Switching off stores bytes whose first is 3 and whose bytes 4 to 11 read as a nonzero
        // 64-bit value. Read then reports only that entry disabled.
        Assert.Equal(3, approved[(StartupSource.FolderUser, "Zephyr Notes.lnk")][0]);
        Assert.NotEqual(0, BitConverter.ToInt64(approved[(StartupSource.FolderUser, "Zephyr Notes.lnk")], 4));
        Assert.False(Folders()[0].IsEnabled);
        Assert.True(Folders()[1].IsEnabled);

        Assert.True(StartupManager.SetEnabled(entries[0], true, (s, n, v) => { approved[(s, n)] = v; return true; }));
        Assert.True(Folders()[0].IsEnabled);
        // A writer that throws makes SetEnabled return false, and the entry keeps its enabled
        // state.
        Assert.False(StartupManager.SetEnabled(entries[1], false, (_, _, _) => throw new UnauthorizedAccessException()));
        Assert.True(entries[1].IsEnabled);
    }

    [Fact]
    public void Deep_uninstall_finds_the_program_s_own_folders_only()
    {
        using var dir = new TempDir();
        var files = Path.Combine(dir.Path, "Program Files");
        var data = Path.Combine(dir.Path, "AppData");
        dir.File("Program Files/Zephyr Notes/notes.exe", new string('z', 100));
        dir.File("AppData/Quillworks/Zephyr Notes/cache/a.bin", new string('c', 50));
        dir.File("AppData/Zephyr Notes Helper/keep.txt");
        dir.File("AppData/Quillworks/Other/keep.txt");
        dir.File("Program Files/Adobe/keep.txt");
        var program = new InstalledProgram { Name = "Zephyr Notes", RegistryKey = "" };
        var quill = new InstalledProgram { Name = "Zephyr Notes", Publisher = "Quillworks", RegistryKey = "" };
        string[] roots = [files, data];

        // A folder matches when it carries the program's name directly under a root or under
        // root/publisher. A longer name, a sibling under the same publisher and unrelated folders
        // are left out.
        var found = DeepUninstall.FindFolders(quill, roots);
        // Bytes sums the folder's files, 100 and 50. Sorting on the 50 puts the 100-byte folder
        // first whatever the enumeration order.
        Assert.Equal(new[] { (Path.Combine(files, "Zephyr Notes"), 100L), (Path.Combine(data, "Quillworks", "Zephyr Notes"), 50L) },
            found.Select(l => (l.Path, l.Bytes)).OrderBy(p => p.Item2 == 50));
        // Without a publisher only the folder directly under a root is found.
        Assert.Single(DeepUninstall.FindFolders(program, roots));
        Assert.Empty(DeepUninstall.FindFolders(new InstalledProgram { Name = "Adobe", RegistryKey = "" }, roots));
        // A folder holding a running program is left for later.
        Assert.DoesNotContain(DeepUninstall.FindFolders(quill, roots, [Path.Combine(files, "Zephyr Notes", "notes.exe")]),
            l => l.Path.StartsWith(files));
    }
}
