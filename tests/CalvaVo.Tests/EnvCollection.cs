namespace CalvaVo.Tests;

/// <summary>Tests that point environment variables (TMPDIR, HOME) at made folders run one at a time.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public sealed class EnvCollection;

/// <summary>A made folder that goes away with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("calvavo-test-").FullName;

    public string File(string relative, string text = "x", int daysOld = 0)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        if (daysOld > 0) System.IO.File.SetLastWriteTime(full, DateTime.Now.AddDays(-daysOld));
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
