/*
 * Tests run the built lacutil.exe as a child process under mono and check its exit code, its
 * combined stdout and stderr, and the files it writes. Each test instance creates its own temp
 * root in a field initializer, and Dispose deletes it. Compile builds the test assemblies there
 * with sn and mcs. Run always adds MONO_GAC_PREFIX for root/gac. Start sets MONO_IOMAP and drops
 * an inherited ELREVIA_OUTPUTDIR, so only a test's own environment decides where output goes.
 * Token and GacFile rebuild the paths the tests expect.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace PELTELOR.ElreVia.LACUtil.Tests;

/// <summary>
/// Starts the built lacutil.exe under Mono with MONO_IOMAP=all, as its users do, on signed
/// assemblies made at run time with Mono's sn and mcs. MONO_GAC_PREFIX points every run at a
/// private GAC in the test's temp folder.
/// </summary>
public sealed class LacUtilTests : IDisposable
{
    /// <summary>
    /// Read from the test assembly's AssemblyMetadata entry keyed "LacUtilExe". Single throws if
    /// that entry is missing or repeated, which fails every test at type initialization.
    /// </summary>
    static readonly string LacUtilExe = Path.GetFullPath(typeof(LacUtilTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LacUtilExe").Value!);

    readonly string root = Directory.CreateTempSubdirectory("lacutil").FullName;
    string Gac => Path.Combine(root, "gac");

    /// <summary>
    /// Recursive delete removes the sources, the key, the outputs and the private GAC together.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void HelpPrintsUsage()
    {
        // Both no arguments and --help must print usage and exit with 0.
        foreach (var args in new[] { new string[0], new[] { "--help" } })
        {
            var (code, output) = Run(args);
            Assert.Equal(0, code);
            Assert.Contains("lacutil install <path> [--target=<path>]", output);
        }
    }

    [Fact]
    public void InstallCopiesAssemblyAndSatelliteIntoLac()
    {
        string foo = Compile("src/Foo.dll", "public class Foo {}");
        Compile("src/de/Foo.resources.dll", "", culture: "de");
        string lacDir = Path.Combine("LacBinaries", "GAC_MSIL", "Foo", "1.2.3.4__" + Token(foo));

        // The target contains %LAC_ROOT%. The file checks below find output under root/out, so the
        // variable must be expanded.
        var (code, output) = Run(new[] { "install", foo, "--target=%LAC_ROOT%/out" }, ("LAC_ROOT", root));
        Assert.Equal(0, code);
        Assert.Contains("Installing de-Foo.resources.dll", output);
        Assert.True(File.Exists(Path.Combine(root, "out", lacDir, "Foo.dll")), output);
        Assert.True(File.Exists(Path.Combine(root, "out", lacDir, "de", "Foo.resources.dll")), output);
        // Only GAC_MSIL may appear, so the satellite is not placed in a culture-specific tree of
        // its own.
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "out", "LacBinaries")));

        (code, output) = Run(new[] { "install", foo }, ("ELREVIA_OUTPUTDIR", Path.Combine(root, "default")));
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(root, "default", lacDir, "Foo.dll")), output);

        // A .dll that is not an assembly must give exit code 1. This run also uses the short /t:
        // form of the target.
        File.WriteAllText(Path.Combine(root, "notes.dll"), "not an assembly");
        (code, output) = Run("install", Path.Combine(root, "notes.dll"), "/t:" + root);
        Assert.Equal(1, code);
    }

    [Fact]
    public void InstallFolderInstallsSignedNeutralAssembliesOnly()
    {
        string foo = Compile("dir/sub/Foo.dll", "public class Foo {}");
        Compile("dir/sub/de/Foo.resources.dll", "", culture: "de");
        Compile("dir/Bar.dll", "public class Bar {}");
        Compile("dir/Plain.dll", "public class Plain {}", signed: false);
        string msil = Path.Combine(root, "out", "LacBinaries", "GAC_MSIL");

        var (code, output) = Run("installfolder", Path.Combine(root, "dir"), "--target=" + Path.Combine(root, "out"));
        Assert.Equal(0, code);
        // Foo is found in a subfolder, and unsigned Plain is skipped. The de satellite gets no
        // entry of its own. Order is needed because GetDirectories returns no fixed order.
        Assert.Equal(new[] { "Bar", "Foo" }, Directory.GetDirectories(msil).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(msil, "Foo", "1.2.3.4__" + Token(foo), "de", "Foo.resources.dll")), output);
    }

    [Fact]
    public void CopyRefsCopiesReferenceFoundInSearchPathWithItsSiblings()
    {
        string foo = Compile("lib/Foo.dll", "public class Foo {}");
        // Builds a LAC tree by hand under root/lac with Foo.dll, a de satellite and an unrelated
        // nested file. The copy must take every sibling recursively.
        string lacDir = Path.Combine(root, "lac", "GAC_MSIL", "Foo", "1.2.3.4__" + Token(foo));
        // lacDir is absolute, so Path.Combine inside Compile returns it unchanged and ignores
        // root.
        Compile(Path.Combine(lacDir, "de", "Foo.resources.dll"), "", culture: "de");
        Directory.CreateDirectory(Path.Combine(lacDir, "de", "sub"));
        File.WriteAllText(Path.Combine(lacDir, "de", "sub", "notes.txt"), "");
        File.Copy(foo, Path.Combine(lacDir, "Foo.dll"));
        // Bar has a field of type Foo, so Foo becomes a reference that copyrefs must resolve.
        string bar = Compile("app/Bar.dll", "public class Bar { public Foo F; }", refs: foo);

        // The first search folder does not exist. Foo can only be found in the second entry after
        // the semicolon.
        var (code, output) = Run("copyrefs", bar, $"--gacsearchpath={Path.Combine(root, "none")};{Path.Combine(root, "lac")}");
        Assert.Equal(0, code);
        Assert.Contains("Foo.dll added.", output);
        Assert.True(File.Exists(Path.Combine(root, "app", "Foo.dll")), output);
        Assert.True(File.Exists(Path.Combine(root, "app", "de", "Foo.resources.dll")), output);
        Assert.True(File.Exists(Path.Combine(root, "app", "de", "sub", "notes.txt")), output);
    }

    [Fact]
    public void UpdateGacReplacesOnlyAnOlderFileVersion()
    {
        foreach (var name in new[] { "Older", "Same" })
        {
            string inGac = Compile($"old/{name}.dll", $"public class {name} {{}}", fileVersion: name == "Older" ? "1.0.0.0" : "1.0.0.7");
            // Installs straight into the private GAC that Run points lacutil at.
            Start("gacutil", "-i", inGac, "-gacdir", Gac);
            Compile($"new/{name}.dll", $"public class {name} {{ public int Changed; }}", fileVersion: "1.0.0.7");
        }

        var (code, output) = Run("updategac", Path.Combine(root, "new"));
        Assert.Equal(0, code);
        // Bytes are compared because the assembly identity does not change when the file is
        // replaced.
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "new", "Older.dll")), File.ReadAllBytes(GacFile("Older")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "old", "Same.dll")), File.ReadAllBytes(GacFile("Same")));
        Assert.DoesNotContain("'Same,", output);
    }

    [Theory]
    [InlineData(1, "Unrecognized option: 'bogus'", "bogus")]
    [InlineData(1, "Combination of option /install|installfolder|updateGAC is not allowed", "install", "a.dll", "/f:dir")]
    [InlineData(1, "No target defined", "install", "a.dll")]
    [InlineData(2, "Mandatory option --gacsearchpath not specified", "copyrefs", "a.dll")]
    [InlineData(2, "Assembly 'missing.dll' not found", "copyrefs", "missing.dll", "--gacsearchpath=lac")]
    [InlineData(2, "Invalid --gacsearchpath option", "copyrefs", "{exe}", "--gacsearchpath=;")]
    public void RejectsBadCommandLines(int expectedCode, string message, params string[] args)
    {
        // {exe} becomes a real assembly path, so the only fault left in that case is the empty
        // search path ";".
        var (code, output) = Run(args.Select(a => a.Replace("{exe}", LacUtilExe)).ToArray());
        Assert.Equal(expectedCode, code);
        Assert.Contains(message, output);
    }

    [Fact]
    public void NonRootUserNeedsAdminRights()
    {
        // The other user can't read a checkout under a private folder: it runs a copy in the temp folder.
        string exe = Path.Combine(root, "lacutil.exe");
        File.Copy(LacUtilExe, exe);
        // Makes root mode 0705, letting another user traverse it and read the copied exe.
        File.SetUnixFileMode(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        // setpriv changes the real uid and gid and clears supplementary groups before mono starts.
        var (code, output) = Start("setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", exe, "install", exe, "/t:" + root);
        Assert.Equal(1, code);
        Assert.Contains("Admin rights needed", output);
    }

    (int Code, string Output) Run(params string[] args) => Run(args, new (string, string)[0]);

    (int Code, string Output) Run(string[] args, params (string Name, string Value)[] environment) =>
        Start("mono", new[] { LacUtilExe }.Concat(args).ToArray(), environment.Append(("MONO_GAC_PREFIX", Gac)).ToArray());

    static (int Code, string Output) Start(string file, params string[] args) => Start(file, args, new (string, string)[0]);

    static (int Code, string Output) Start(string file, string[] args, (string Name, string Value)[] environment)
    {
        // The child inherits this process's environment, and the changes below are made on top of
        // it.
        var startInfo = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.Environment["MONO_IOMAP"] = "all";
        startInfo.Environment.Remove("ELREVIA_OUTPUTDIR");
        foreach (var (name, value) in environment)
            startInfo.Environment[name] = value;
        using var process = Process.Start(startInfo)!;
        // stderr is drained asynchronously while stdout is read, so a full pipe on either cannot
        // block the child. stderr text is appended after stdout.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>Makes a signed (or unsigned) assembly of version 1.2.3.4 at the path below the temp folder.</summary>
    string Compile(string path, string code, string fileVersion = "1.0.0.0", string culture = "", bool signed = true, string? refs = null)
    {
        string output = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // A GUID name keeps source files from several Compile calls in one test apart.
        string source = Path.Combine(root, Guid.NewGuid() + ".cs");
        File.WriteAllText(source, "[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")]\n" +
            $"[assembly: System.Reflection.AssemblyFileVersion(\"{fileVersion}\")]\n" +
            $"[assembly: System.Reflection.AssemblyCulture(\"{culture}\")]\n" + code);
        var args = new List<string> { "-t:library", "-out:" + output, source };
        string key = Path.Combine(root, "key.snk");
        // One key per root: all signed assemblies in a test share a public key token. That is why
        // Token(foo) also names the satellite's folder.
        if (signed && !File.Exists(key))
            Start("sn", "-q", "-k", key);
        if (signed)
            args.Add("-keyfile:" + key);
        if (refs != null)
            args.Add("-r:" + refs);
        var (exitCode, text) = Start("mcs", args.ToArray());
        // mcs output becomes the failure message.
        Assert.True(exitCode == 0, text);
        return output;
    }

    /// <summary>
    /// Lowercase hex, matching the token part of the LAC folder names.
    /// </summary>
    static string Token(string assembly) =>
        Convert.ToHexStringLower(AssemblyName.GetAssemblyName(assembly).GetPublicKeyToken()!);

    /// <summary>
    /// Searches root/gac/lib/mono/gac/&lt;name&gt; recursively. Single fails unless exactly one
    /// copy of the file is installed.
    /// </summary>
    string GacFile(string name) =>
        Directory.GetFiles(Path.Combine(Gac, "lib", "mono", "gac", name), name + ".dll", SearchOption.AllDirectories).Single();
}
