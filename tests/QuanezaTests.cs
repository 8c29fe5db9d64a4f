/*
 * Runs the QUANEZA executable under mono as a child process and checks its exit codes, the
 * LhaError.log it writes beside itself, and the archives it packs or unpacks. Each test gets its
 * own temp folder, which Dispose deletes. The constructor deletes the shared log, so each test
 * reads only its own entries. Archives are listed with lhasa and built with jlha, so results are
 * checked against tools outside the program.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace SELROTEC.ACSystem.ACCommon.QUANEZA.Tests;

// All tests share LhaError.log beside the exe, so they stay in one class and run one at a time.
public class QuanezaTests : IDisposable
{
    /// <summary>
    /// The exe path comes from an assembly metadata entry keyed "QuanezaExe". Single throws if that
    /// entry is absent or repeated, which fails every test.
    /// </summary>
    static readonly string Exe = typeof(QuanezaTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "QuanezaExe").Value!;
    static readonly string Log = Path.Combine(Path.GetDirectoryName(Exe)!, "LhaError.log");
    readonly string dir = Directory.CreateTempSubdirectory("quaneza").FullName;

    /// <summary>
    /// Starting with no log lets the 255 case prove that nothing was written.
    /// </summary>
    public QuanezaTests() => File.Delete(Log);

    public void Dispose() => Directory.Delete(dir, true);

    static (int Code, string Output) Run(string workDir, string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = workDir, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // This variable is set for every child, including lhasa and jlha, not only for QUANEZA.
        info.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(info)!;
        // Output is read to the end before waiting, so a child that fills the pipe cannot deadlock
        // the test.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static int Quaneza(string workDir, params string[] args) => Run(workDir, "mono", [Exe, .. args]).Code;

    string MakeFolder()
    {
        // The spaces in these names and the nested subfolder exercise path handling.
        string src = Path.Combine(dir, "my src");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "a file.txt"), "first");
        File.WriteAllText(Path.Combine(src, "b.txt"), "second");
        File.WriteAllText(Path.Combine(src, "sub", "c.txt"), "third");
        return src;
    }

    [Fact]
    public void FewerThanThreeArgumentsGive255AndNoLog()
    {
        Assert.Equal(255, Quaneza(dir, "EXTRACT", "in.lzh"));
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void MissingArchiveGives246AndLogsTheException()
    {
        Assert.Equal(246, Quaneza(dir, "EXTRACT", "missing.lzh", "out"));
        Assert.Contains("UNLhaException", File.ReadAllText(Log));
    }

    [Fact]
    public void FileThatIsNoArchiveGives234()
    {
        File.WriteAllText(Path.Combine(dir, "text.lzh"), "just some text");
        // The lowercase verb shows that case does not matter here.
        Assert.Equal(234, Quaneza(dir, "extract", "text.lzh", "out"));
        Assert.Contains("UNLhaException", File.ReadAllText(Log));
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));
    }

    [Fact]
    public void LibraryThatCannotLoadGives236()
    {
        // The copy runs from the temp folder, where its library fails to load. It writes its log
        // beside the copy, not at Log.
        string copy = Path.Combine(dir, "QUANEZA.exe");
        File.Copy(Exe, copy);
        File.WriteAllText(Path.Combine(dir, "in.lzh"), "x");
        Assert.Equal(236, Run(dir, "mono", copy, "EXTRACT", "in.lzh", "out").Code);
        Assert.Contains("DllNotFoundException", File.ReadAllText(Path.Combine(dir, "LhaError.log")));
    }

    [Fact]
    public void PacksAFolderOrOneFile()
    {
        string src = MakeFolder();
        Assert.Equal(0, Quaneza(dir, "a", "all.lzh", src + "/"));
        string list = Run(dir, "lhasa", "l", "all.lzh").Output;
        Assert.Contains("a file.txt", list);
        Assert.Contains("b.txt", list);
        Assert.Contains("sub/c.txt", list);

        // An archive of the same name is replaced, not added to.
        Assert.Equal(0, Quaneza(dir, "a", "all.lzh", Path.Combine(src, "b.txt")));
        list = Run(dir, "lhasa", "l", "all.lzh").Output;
        Assert.Contains("b.txt", list);
        Assert.DoesNotContain("a file.txt", list);
        Assert.DoesNotContain("c.txt", list);
    }

    [Fact]
    public void ExtractsEveryEntryWithItsFolders()
    {
        string src = MakeFolder();
        // jlha runs inside src, so entries keep relative names such as sub/c.txt.
        Assert.Equal(0, Run(src, "jlha", "a", Path.Combine(dir, "in.lzh"), "a file.txt", "b.txt", "sub").Code);
        string target = Path.Combine(dir, "new dir");
        Assert.Equal(0, Quaneza(dir, "EXTRACT", "in.lzh", target, "backgroundmode=false"));
        // Comparing bytes at nested paths also proves that the subfolder was recreated.
        foreach (string name in new[] { "a file.txt", "b.txt", "sub/c.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(src, name)), File.ReadAllBytes(Path.Combine(target, name)));
    }
}
