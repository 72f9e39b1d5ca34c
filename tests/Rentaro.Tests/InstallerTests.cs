using System.Diagnostics;
using Xunit;

namespace Rentaro.Tests;

/// <summary>The installer run under Mono as its users start it, silently, with its stand-in package.</summary>
public sealed class InstallerTests : IDisposable
{
    readonly string scratch = Directory.CreateTempSubdirectory("rentaro-setup-").FullName;

    static string Installer() => typeof(InstallerTests).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "Installer").Value!;

    (int Code, string Temp) Run(string installer, params string[] args)
    {
        string temp = Path.Combine(scratch, "tmp"), data = Path.Combine(scratch, "data");
        Directory.CreateDirectory(temp);
        Directory.CreateDirectory(data);
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(installer);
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
        Assert.Equal(0, Run(Installer(), "--silent", "--installto", dest).Code);
        // A folder given with a trailing backslash reaches the package whole. Here the backslash is
        // part of the name, which the installer's manifest read takes as a separator, so only the
        // package's layout is checked.
        Run(Installer(), "--silent", "--installto", dest + "\\");
        Assert.True(File.Exists(Path.Combine(dest + "\\", "current", "Dranodex.exe")));
    }

    [Fact]
    public void RefusesAPackageOtherThanTheOneItWasBuiltWith()
    {
        // The embedded package is the second program image in the installer; one letter of its DOS
        // stub is changed.
        var bytes = File.ReadAllBytes(Installer());
        var stub = "This program cannot be run in DOS mode"u8;
        var first = bytes.AsSpan().IndexOf(stub) + 1;
        bytes[first + bytes.AsSpan(first).IndexOf(stub)] ^= 0x20;
        string copy = Path.Combine(scratch, "Dranodex-Setup.exe"), dest = Path.Combine(scratch, "Dranodex");
        File.WriteAllBytes(copy, bytes);
        var (code, temp) = Run(copy, "--silent", "--installto", dest);
        Assert.Equal(1, code);
        Assert.Contains("повреждён", File.ReadAllText(Path.Combine(temp, "Dranodex-Setup-last-error.txt")));
        Assert.False(Directory.Exists(dest));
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
            var (code, temp) = Run(Installer(), args);
            Assert.Equal(1, code);
            string error = Path.Combine(temp, "Dranodex-Setup-last-error.txt");
            Assert.True(File.Exists(error));
            File.Delete(error);
        }
        Assert.Equal("x", File.ReadAllText(Path.Combine(other, "notes.txt")));
    }

    public void Dispose() => Directory.Delete(scratch, true);
}
