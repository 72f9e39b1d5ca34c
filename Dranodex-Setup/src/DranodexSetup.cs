/*
 * Installs the application by extracting an embedded package into a unique temp folder, checking
 * its SHA-256 against InstallerBuild.PayloadHash and running it with the chosen destination.
 * Before extraction, the destination is validated, and installation is refused while a matching
 * process runs from it or from the Rentaro.Voice folder. Afterwards, current\sq.version must name
 * this Version and Dranodex.exe. Any exception becomes exit code 1, shows a message box unless
 * --silent is given, and writes an error file to the temp folder; temp cleanup is attempted in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

internal static partial class InstallerBuild {
    /// <summary>
    /// Must equal the version element of the installed sq.version for Main to return 0.
    /// </summary>
    internal const string Version = "0.70.5";
}

internal static class DranodexSetup {
    [STAThread]
    public static int Main(string[] args) {
        // --silent is skipped by the loop below, but it also suppresses the message box and is
        // forwarded to the package.
        bool silent = args.Contains("--silent");
        string temp = null;
        try {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string destination = Path.Combine(local, "Dranodex");
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--silent") continue;
                // --installto consumes the next argument; a trailing --installto with nothing
                // after it, or any other argument, throws and so exits with 1.
                if (args[i] == "--installto" && i + 1 < args.Length) destination = Path.GetFullPath(args[++i]);
                else throw new ArgumentException("Неизвестный параметр установщика.");
            }
            ValidateDestination(destination);
            // The Rentaro.Voice folder is always checked under the local application data folder,
            // whatever destination was chosen.
            if (IsRunning(destination) || IsRunning(Path.Combine(local, "Rentaro.Voice")))
                throw new InvalidOperationException("Закройте Dranodex через меню значка в трее и повторите установку. Активные разговоры не будут прерваны установщиком.");
            temp = Path.Combine(Path.GetTempPath(), "Dranodex-Setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string package = Path.Combine(temp, "Dranodex-Package.exe");
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dranodex.SetupPayload"))
            using (var output = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
            // BitConverter yields uppercase hex separated by dashes; with the dashes removed it is
            // compared case-sensitively, so the stored hash must be uppercase hex.
            using (SHA256 sha = SHA256.Create())
            using (var file = File.OpenRead(package))
                if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != InstallerBuild.PayloadHash) throw new InvalidDataException("Установочный файл повреждён. Скачайте его заново с downloads.example.");
            // Trailing backslashes are doubled so that they do not escape the closing quote.
            var psi = new ProcessStartInfo(package, "--installto \"" + destination + new string('\\', destination.Length - destination.TrimEnd('\\').Length) + "\"" + (silent ? " --silent" : "")) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi)) {
                p.WaitForExit();
                // A failing package's exit code is returned unchanged, skipping the manifest check
                // below; finally still removes the temp files.
                if (p.ExitCode != 0) return p.ExitCode;
            }
            string version = Path.Combine(destination, "current", "sq.version");
            if (!File.Exists(version) || ManifestValue(version, "version") != InstallerBuild.Version || ManifestValue(version, "mainExe") != "Dranodex.exe" || !File.Exists(Path.Combine(destination, "current", "Dranodex.exe")))
                throw new InvalidOperationException("Установка не завершена. Предыдущая установка и настройки сохранены.");
            return 0;
        }
        catch (Exception e) {
            if (!silent) {
                MessageBox.Show(e.Message, "Установка Dranodex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "Dranodex-Setup-last-error.txt"), e.ToString()); } catch { }
            return 1;
        }
        finally {
            if (temp != null) {
                // Directory.Delete is non-recursive, so any leftover file keeps the folder in
                // place; such failures are ignored.
                try { File.Delete(Path.Combine(temp, "Dranodex-Package.exe")); Directory.Delete(temp, false); } catch { }
            }
        }
    }
    /// <summary>
    /// Returns the text of the first element anywhere in the document whose local name matches,
    /// ignoring namespaces, or null if there is none; a DTD makes loading throw, and a missing file
    /// throws too, so callers check File.Exists first.
    /// </summary>
    internal static string ManifestValue(string filename, string name) {
        XDocument document;
        using (var reader = XmlReader.Create(filename, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            document = XDocument.Load(reader);
        var element = document.Descendants().FirstOrDefault(x => x.Name.LocalName == name);
        return element == null ? null : element.Value;
    }
    internal static void ValidateDestination(string destination) {
        // Rejects relative paths and a bare root: for C:\ the root equals the path itself, so it
        // is refused.
        if (!Path.IsPathRooted(destination) || string.Equals(Path.GetPathRoot(destination), destination, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Выберите отдельную папку для Dranodex.");
        if (File.Exists(destination)) throw new IOException("Путь установки занят файлом.");
        if (!Directory.Exists(destination)) return;
        // Only reached for an existing folder; a junction or symbolic link is refused.
        if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка установки не должна быть ссылкой на другой каталог.");
        // An empty existing folder is accepted. A non-empty one is accepted only if its manifest
        // id is Rentaro.Voice.
        if (!Directory.EnumerateFileSystemEntries(destination).Any()) return;
        string version = Path.Combine(destination, "current", "sq.version");
        if (!File.Exists(version) || ManifestValue(version, "id") != "Rentaro.Voice") throw new IOException("Выбранная папка содержит другие файлы. Установка их не изменяла.");
    }
    private static bool IsRunning(string directory) {
        // The trailing separator keeps a sibling folder from matching. For example, root
        // "...\Dranodex\" does not match "...\DranodexOld\Dranodex.exe".
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string name in new [] {"Rentaro", "Dranodex"})
            foreach (Process p in Process.GetProcessesByName(name))
                using (p) try { if (p.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true; } catch (System.ComponentModel.Win32Exception) { return true; } catch (InvalidOperationException) { }
        return false;
    }
}
