// Stand-in for the program's package (the installer's payload "Dranodex.SetupPayload"), which
// is not in the repository. Like the package it takes `--installto DIR [--silent]`, lays out
// DIR/current/ with sq.version and the Dranodex.exe it carries, and exits nonzero on failure.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

internal static class DranodexPackage {
    public static int Main(string[] args) {
        string destination = null;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--silent") continue;
            if (args[i] == "--installto" && i + 1 < args.Length) destination = args[++i];
            else return 2;
        }
        if (destination == null) return 2;
        try {
            string current = Path.Combine(destination, "current");
            Directory.CreateDirectory(current);
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dranodex.exe"))
            using (var output = File.Create(Path.Combine(current, "Dranodex.exe")))
                input.CopyTo(output);
            new XDocument(new XElement("package",
                new XElement("id", "Rentaro.Voice"),
                new XElement("version", "0.70.5"),
                new XElement("mainExe", "Dranodex.exe"))).Save(Path.Combine(current, "sq.version"));
            return 0;
        }
        catch (Exception e) {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
