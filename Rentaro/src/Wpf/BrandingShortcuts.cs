/*
 * Runs only when the process is `Dranodex.exe` in an installed (not portable) layout whose
 * `sq.version` package id is `Rentaro.Voice`, and `Dranodex.ico` is present. In that case it
 * re-points Dranodex or Rentaro desktop and Start-menu shortcuts to this executable and icon, but
 * only shortcuts that target Rentaro.exe or Dranodex.exe in the current or legacy folder. It also
 * moves a matching `--background` autostart entry in the user's Run key to the `Dranodex` value.
 * Any exception is recorded and not rethrown.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Rentaro.Desktop;
using Microsoft.Win32;
using Velopack.Windows;

namespace Rentaro.Wpf;

/// <summary>Repairs Dranodex binding after an older updater rewrote inherited Rentaro shortcuts.</summary>
internal static class BrandingShortcuts
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(uint eventId, uint flags, string? item1, nint item2);

    internal static void Repair()
    {
        try
        {
            string? executable = Environment.ProcessPath;
            if (executable == null ||
                !Path.GetFileName(executable).Equals("Dranodex.exe", StringComparison.OrdinalIgnoreCase)) return;
            string? active = Path.GetDirectoryName(executable);
            // The install root is the parent of the running app's folder, and `Update.exe` must be
            // found there.
            string? root = Directory.GetParent(active!)?.FullName;
            if (root == null || File.Exists(Path.Combine(root, ".portable")) ||
                !File.Exists(Path.Combine(root, "Update.exe"))) return;
            string setup = Path.Combine(active!, "sq.version");
            if (!File.Exists(setup)) return;
            // Only installs whose package id is Rentaro.Voice are repaired.
            if (!XDocument.Load(setup).Descendants().Any(x =>
                x.Name.LocalName == "id" && x.Value == "Rentaro.Voice")) return;
            string icon = Path.Combine(active!, "Dranodex.ico");
            if (!File.Exists(icon)) return;
            // Legacy folder: `Rentaro.Voice\current` under the user's local application data.
            string legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Rentaro.Voice", "current");
            foreach (string folder in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            foreach (string name in new[] { "Dranodex", "Rentaro" })
            {
                string file = Path.Combine(folder, name + ".lnk");
                if (File.Exists(file)) RepairLink(file, executable, icon, legacy);
            }
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (run == null) return;
            foreach (string name in new[] { "Rentaro", "Dranodex" })
            {
                object? raw = run.GetValue(name);
                // Only values equal, ignoring case, to a quoted current or legacy Rentaro/Dranodex
                // path followed by ` --background` are rewritten.
                if (raw is not string value || !new[] {
                        Path.Combine(active!, "Rentaro.exe"), Path.Combine(legacy, "Rentaro.exe"),
                        Path.Combine(legacy, "Dranodex.exe"), executable
                    }.Any(path => value.Equals("\"" + path + "\" --background",
                        StringComparison.OrdinalIgnoreCase))) continue;
                run.SetValue("Dranodex", "\"" + executable + "\" --background");
                // The Dranodex value is written before the Rentaro value is removed. Passing false
                // means a missing value does not throw.
                if (name == "Rentaro") run.DeleteValue(name, false);
            }
        }
        catch (Exception exception)
        {
            AppDiagnostics.Record(exception);
        }
    }

    internal static bool IsOwnedTarget(string target, string current, string legacy)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        // True when the target is Rentaro.exe or Dranodex.exe in either folder, for four allowed
        // paths in all.
        return new[] { current, legacy }.Any(folder => new[] { "Rentaro.exe", "Dranodex.exe" }.Any(name =>
            target.Equals(Path.Combine(folder, name), StringComparison.OrdinalIgnoreCase)));
    }

    internal static bool RepairLink(string file, string executable, string icon, string legacy)
    {
        if (!File.Exists(file)) return false;
        string? folder = Path.GetDirectoryName(executable);
        using ShellLink link = new(file);
        // Links pointing anywhere other than Rentaro.exe or Dranodex.exe in these two folders are not
        // touched.
        if (!IsOwnedTarget(link.Target, folder!, legacy)) return false;
        // Returns false without saving when the link already uses this executable and icon.
        if (link.Target.Equals(executable, StringComparison.OrdinalIgnoreCase) &&
            link.IconPath.Equals(icon, StringComparison.OrdinalIgnoreCase)) return false;
        link.Target = executable; link.WorkingDirectory = folder;
        link.IconPath = icon; link.IconIndex = 0; link.Description = "Dranodex"; link.Save();
        // Tells the shell the link file changed so it redraws the new icon.
        SHChangeNotify(0x00002000 /* SHCNE_UPDATEITEM */, 0x0005 /* SHCNF_PATHW */, file, 0);
        return true;
    }
}
