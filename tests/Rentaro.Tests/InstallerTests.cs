using System.Diagnostics;
using Xunit;

namespace Rentaro.Tests;

/// <summary>The installer run under Mono as its users start it, silently, with its stand-in package.</summary>
public sealed class InstallerTests : IDisposable
{
    readonly string scratch = Directory.CreateTempSubdirectory("rentaro-setup-").FullName;

    static string Installer() => typeof(InstallerTests).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "Installer").Value!;

    (int Code, string Temp) Run(params string[] args)
    {
        string temp = Path.Combine(scratch, "tmp"), data = Path.Combine(scratch, "data");
        Directory.CreateDirectory(temp);
        Directory.CreateDirectory(data);
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Installer());
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = temp;
        psi.Environment["XDG_DATA_HOME"] = data;
        using var p = Process.Start(psi)!;
        p.WaitForExit(60_000);
        return (p.ExitCode, temp);
    }

    [Fact]
    public void SilentInstallLaysOutTheProgram()
    {
        string dest = Path.Combine(scratch, "Dranodex");
        Assert.Equal(0, Run("--silent", "--installto", dest).Code);
        Assert.Contains("<mainExe>Dranodex.exe</mainExe>", File.ReadAllText(Path.Combine(dest, "current", "sq.version")));
        Assert.True(File.Exists(Path.Combine(dest, "current", "Dranodex.exe")));
    }

    [Fact]
    public void RefusesBadDestinationsAndArguments()
    {
        string file = Path.Combine(scratch, "taken");
        File.WriteAllText(file, "x");
        string other = Path.Combine(scratch, "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "notes.txt"), "x");
        foreach (var args in new[] { new[] { "--silent", "--installto", file }, new[] { "--silent", "--installto", other }, new[] { "--silent", "--bogus" } })
        {
            var (code, temp) = Run(args);
            Assert.Equal(1, code);
            string error = Path.Combine(temp, "Dranodex-Setup-last-error.txt");
            Assert.True(File.Exists(error));
            File.Delete(error);
        }
        Assert.Equal("x", File.ReadAllText(Path.Combine(other, "notes.txt")));
    }

    public void Dispose() => Directory.Delete(scratch, true);
}
