/*
 * Installs the product for the current user from payloads embedded in the setup assembly. Install
 * takes a per-session mutex, validates the target folder against any existing registration, then
 * InstallFiles makes sure WebView2 is present, stages the application, uninstaller, shortcuts and
 * marker file through a FileTransaction, and writes the uninstall registry entry. If any step
 * throws before Commit, disposing the transaction restores every file it replaced or removed and
 * deletes the ones it added. Register restores its own registry values on failure. The marker file
 * records the product and the desktop-shortcut choice, so a later run can recognise the folder and
 * undo that choice.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalderen.MultiAccounts.Setup;

// Installs the application for the current user: program files, shortcuts and
// the Windows uninstall entry, undoing the file changes if a later step fails.
internal sealed class InstallEngine
{
    internal const string Product = "ZALDEREN Multi Accounts";
    internal const string Website = "https://www.contoso.example/";
    internal const string AppFile = "RelayDesk.exe";
    private const string Uninstaller = "Uninstall ZALDEREN Multi Accounts.exe";
    internal const string Marker = "zalderen-install.ini";
    private const string Shortcut = Product + ".lnk";
    private const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZALDERENMultiAccounts";
    private const string WebViewClient = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private static readonly Version PackageVersion = typeof(InstallEngine).Assembly.GetName().Version!;
    /// <summary>
    /// Three components, matching the DisplayVersion written by Register and compared in
    /// ValidateDirectory.
    /// </summary>
    internal static string VersionLabel => PackageVersion.ToString(3);

    /// <summary>
    /// Null when no uninstall key exists or its InstallLocation value is not a string.
    /// </summary>
    internal static string? InstalledLocation
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Registration);
            return key is null ? null : ReadInstallLocation(key);
        }
    }

    internal static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "ZALDEREN Software", Product);

    /// <summary>
    /// Disposes the key it is given, so callers hand over ownership.
    /// </summary>
    private static string? ReadInstallLocation(RegistryKey key)
    {
        using (key) return key.GetValue("InstallLocation") as string;
    }

    internal void Install(string destination, bool desktopShortcut, IProgress<(int Percent, string Text)> progress)
    {
        // Stable per-user kernel namespace: a second setup instance anywhere in
        // the user's session observes a concurrent install before touching files.
        using var singleInstance = new Mutex(false, @"Local\ZALDEREN-Multi-Accounts-Setup");
        // WaitOne(0) does not block: a second instance fails at once. An AbandonedMutexException
        // still grants ownership when a previous holder exited without releasing.
        var acquired = false;
        try { acquired = singleInstance.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired)
            throw new InvalidOperationException("Another copy of ZALDEREN Multi Accounts Setup is already installing.");

        // ReleaseMutex is reached only after ownership was acquired; the throw above leaves before
        // this try.
        try { InstallFiles(ValidateDirectory(destination), desktopShortcut, progress); }
        finally { singleInstance.ReleaseMutex(); }
    }

    private static void InstallFiles(string destination, bool desktopShortcut, IProgress<(int, string)> progress)
    {
        progress.Report((0, "Checking this PC…"));
        EnsureWebView2(progress);
        var app = Path.Combine(destination, AppFile);
        // Runs after WebView2 setup but before any file is staged, so a running copy stops setup
        // with nothing changed.
        VerifyAppIsClosed(app);

        using var appPayload = Payload("App");
        using var removerPayload = Payload("Uninstaller");
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var startShortcut = Path.Combine(startMenu, Shortcut);
        var desktopLink = Path.Combine(desktop, Shortcut);

        using var transaction = new FileTransaction();
        Directory.CreateDirectory(destination);
        progress.Report((15, "Copying ZALDEREN Multi Accounts…"));
        // Maps the copy's 0–100 onto 15–84 overall; for example 50% gives 15 + 3450/100 = 49.
        transaction.Put(app, path => CopyPayload(appPayload, path,
            percent => progress.Report((15 + percent * 69 / 100, "Copying ZALDEREN Multi Accounts…"))));
        transaction.Put(Path.Combine(destination, Uninstaller), path => CopyPayload(removerPayload, path, null));

        progress.Report((87, "Creating Windows shortcuts…"));
        transaction.Put(startShortcut, path => CreateShortcut(path, app), ".lnk");
        // Read before the marker below is rewritten, so it reflects the previous install's choice.
        // The desktop link is only removed when that install created it.
        var hadDesktopShortcut = WasDesktopShortcutInstalled(destination);
        if (desktopShortcut) transaction.Put(desktopLink, path => CreateShortcut(path, app), ".lnk");
        else if (hadDesktopShortcut && File.Exists(desktopLink)) transaction.Remove(desktopLink);
        transaction.Put(Path.Combine(destination, Marker), path =>
            File.WriteAllText(path, $"[Setup]\r\nProduct=ZALDERENMultiAccounts\r\nVersion={VersionLabel}\r\nDesktopShortcut={(desktopShortcut ? 1 : 0)}\r\n", System.Text.Encoding.ASCII));

        progress.Report((95, "Registering with Windows…"));
        // Runs before Commit, so a registry failure still rolls back every staged file when the
        // transaction is disposed.
        Register(destination, appPayload.Length + removerPayload.Length);
        transaction.Commit();
        progress.Report((100, "Installation complete"));
    }

    /// <summary>
    /// Returns the full path without a trailing separator, or throws with a message meant for the
    /// user.
    /// </summary>
    private static string ValidateDirectory(string? input)
    {
        // Rejects empty, relative and UNC (\\) paths.
        if (string.IsNullOrWhiteSpace(input) || !Path.IsPathRooted(input) || input.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidOperationException("Choose an installation folder on this PC.");

        var full = Path.GetFullPath(input.Trim()).TrimEnd(Path.DirectorySeparatorChar);
        // A drive root such as C:\ trims to "C:" (length 2) and is rejected; C:\a (length 4) is
        // the shortest accepted. A colon after index 2 rejects alternate-stream style names.
        if (full.Length < 4 || full.Length > 195 || full.IndexOf(':', 2) >= 0)
            throw new InvalidOperationException("Choose a shorter installation folder below a drive root.");

        using var key = Registry.CurrentUser.OpenSubKey(Registration);
        var existing = key?.GetValue("InstallLocation") as string;
        // An update must go into the registered folder, but only while that folder still holds the
        // marker.
        if (existing is not null && File.Exists(Path.Combine(existing, Marker))
            && !full.Equals(existing, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose the existing ZALDEREN Multi Accounts folder to install this update.");
        // Blocks downgrades: a registered 1.4.0 is greater than a package 1.3.2. A missing or
        // unparsable DisplayVersion skips this check.
        if (Version.TryParse(key?.GetValue("DisplayVersion") as string, out var installed)
            && installed > Version.Parse(VersionLabel))
            throw new InvalidOperationException("A newer version of ZALDEREN Multi Accounts is installed.");
        // A non-empty folder is accepted only if its marker names this product.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any() && !IsProductFolder(full))
            throw new InvalidOperationException("Choose an empty folder or an existing ZALDEREN Multi Accounts installation.");
        return full;
    }

    private static bool IsProductFolder(string directory)
    {
        var marker = Path.Combine(directory, Marker);
        // Matches whole lines exactly, so a value with extra spaces is not recognised.
        return File.Exists(marker) && File.ReadLines(marker).Contains("Product=ZALDERENMultiAccounts", StringComparer.Ordinal);
    }

    internal static bool WasDesktopShortcutInstalled(string directory) =>
        IsProductFolder(directory) && File.ReadLines(Path.Combine(directory, Marker)).Contains("DesktopShortcut=1", StringComparer.Ordinal);

    private static void VerifyAppIsClosed(string appPath)
    {
        // Only processes whose executable path equals the target block setup. Processes with the
        // same name running from elsewhere are ignored.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppFile)))
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, appPath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Exit ZALDEREN Multi Accounts from its icon by the Windows clock, then retry setup.");
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
    }

    private static Stream Payload(string name) =>
        typeof(InstallEngine).Assembly.GetManifestResourceStream("SetupPayload." + name)
        ?? throw new InvalidOperationException("This setup package is incomplete.");

    private static void CopyPayload(Stream source, string destination, Action<int>? progress)
    {
        // CreateNew fails if the file exists; callers pass fresh GUID-based paths.
        using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[1 << 20];
        long copied = 0;
        var lastPercent = -1;
        int read;
        // Report only whole-percent changes to keep progress updates few during
        // a fast local copy.
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            target.Write(buffer, 0, read);
            copied += read;
            // Relies on the resource stream reporting Length. For example, 512 KiB of a 2 MiB
            // payload gives 25.
            var percent = (int)(copied * 100 / source.Length);
            if (percent != lastPercent)
            {
                progress?.Invoke(percent);
                lastPercent = percent;
            }
        }
        // A short read leaves copied below Length and is treated as failure.
        if (copied != source.Length) throw new IOException("Setup could not copy the complete application.");
        // Flush(true) also asks the OS to write the data to disk before the file is moved into
        // place.
        target.Flush(true);
    }

    private static bool HasWebView2()
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var client = baseKey.OpenSubKey(WebViewClient);
                if (Version.TryParse(client?.GetValue("pv") as string, out var version) && version.Major > 0)
                    return true;
            }
        return false;
    }

    private static void EnsureWebView2(IProgress<(int Percent, string Text)> progress)
    {
        if (HasWebView2()) return;
        progress.Report((5, "Installing Microsoft Edge WebView2…"));
        // A unique temporary name avoids clashes with earlier runs; the finally below deletes it
        // on success or failure.
        var path = Path.Combine(Path.GetTempPath(), "ZALDEREN-WebView2-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            using (var webView = Payload("WebView2"))
                CopyPayload(webView, path, null);
            using var process = Process.Start(new ProcessStartInfo(path, "/silent /install")
            {
                UseShellExecute = false, CreateNoWindow = true
            });
            // Waits up to 300,000 ms (five minutes), then confirms through the registry rather
            // than trusting the exit code.
            if (process is null || !process.WaitForExit(300_000) || !HasWebView2())
                throw new IOException("WebView2 could not be installed. Check your connection and try setup again.");
        }
        finally { FileTransaction.TryDelete(path); }
    }

    private static void CreateShortcut(string path, string target)
    {
        // Late-bound COM through dynamic avoids an interop assembly for the Windows Script Host
        // shell.
        var type = Type.GetTypeFromProgID("WScript.Shell", true)!;
        object? shell = Activator.CreateInstance(type), link = null;
        try
        {
            dynamic shellObject = shell!;
            link = shellObject.CreateShortcut(path);
            dynamic shortcut = link!;
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target)!;
            // ",0" selects the first icon in the executable.
            shortcut.IconLocation = target + ",0";
            shortcut.Description = Product;
            shortcut.Save();
        }
        finally
        {
            // Releases both runtime callable wrappers even when Save throws.
            if (link is not null) Marshal.ReleaseComObject(link);
            Marshal.ReleaseComObject(shell!);
        }
    }

    private static void Register(string directory, long bytes)
    {
        using var existing = Registry.CurrentUser.OpenSubKey(Registration);
        // Snapshots every existing value with its kind so a failed write can restore the key
        // exactly; null means the key did not exist.
        var before = existing?.GetValueNames().ToDictionary(name => name,
            name => (existing.GetValue(name), existing.GetValueKind(name)));
        using var key = Registry.CurrentUser.CreateSubKey(Registration)!;
        try
        {
            var app = Path.Combine(directory, AppFile);
            var uninstall = "\"" + Path.Combine(directory, Uninstaller) + "\"";
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", VersionLabel);
            key.SetValue("Publisher", "Contoso Ltd");
            key.SetValue("InstallLocation", directory);
            key.SetValue("DisplayIcon", app + ",0");
            key.SetValue("URLInfoAbout", Website);
            key.SetValue("UninstallString", uninstall);
            key.SetValue("QuietUninstallString", uninstall + " /S");
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            // Rounds up to whole KiB; 1025 bytes gives (1025 + 1023) / 1024 = 2.
            key.SetValue("EstimatedSize", (int)((bytes + 1023) / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch
        {
            if (before is null)
            {
                // The handle is closed before the key it points to is deleted.
                key.Close();
                Registry.CurrentUser.DeleteSubKey(Registration, throwOnMissingSubKey: false);
            }
            else
            {
                // Deletes values this run added, then writes back the earlier values with their
                // original kinds.
                foreach (var name in key.GetValueNames())
                    if (!before.ContainsKey(name)) key.DeleteValue(name);
                foreach (var pair in before)
                    if (pair.Value.Item1 is not null) key.SetValue(pair.Key, pair.Value.Item1, pair.Value.Item2);
            }
            throw;
        }
    }

    // Reversible staged writes. Each file is written to a staging path first;
    // every recorded action can be rolled back in reverse order if a later
    // stage fails.
    private sealed class FileTransaction : IDisposable
    {
        /// <summary>
        /// Each entry is a final path with its backup: a null backup means the file was newly
        /// created, otherwise the backup holds the replaced or removed original.
        /// </summary>
        private readonly List<(string Path, string? AsideBackup)> _written = [];
        private bool _committed;

        /// <summary>
        /// Staging sits in the target's own directory so Move and Replace stay on one volume.
        /// Shortcuts pass ".lnk" because the shell only creates shortcuts with that extension.
        /// </summary>
        public void Put(string path, Action<string> write, string extension = ".tmp")
        {
            var staging = StagingPath(path, extension);
            // Decided before writing: an existing file is swapped out with File.Replace and kept
            // as the backup.
            var aside = File.Exists(path) ? StagingPath(path, ".bak") : null;
            try
            {
                write(staging);
                if (aside is null)
                    File.Move(staging, path);
                else
                    File.Replace(staging, path, aside);
                // Recorded only after the file is in place, so a failed write leaves nothing to
                // roll back.
                _written.Add((path, aside));
            }
            finally { TryDelete(staging); }
        }

        // The displaced file is parked beside the original so the move can be
        // reversed on rollback.
        public void Remove(string path)
        {
            var aside = StagingPath(path, ".bak");
            File.Move(path, aside);
            _written.Add((path, aside));
        }

        private static string StagingPath(string path, string extension) =>
            Path.Combine(Path.GetDirectoryName(path)!, ".zalderen-" + Guid.NewGuid().ToString("N") + extension);

        public void Commit() => _committed = true;

        /// <summary>
        /// Undoes in reverse order. Once committed it only deletes backups. Otherwise it deletes
        /// new files, puts replaced originals back, and moves removed files back from their
        /// backups.
        /// </summary>
        public void Dispose()
        {
            for (var index = _written.Count - 1; index >= 0; index--)
            {
                var (path, aside) = _written[index];
                if (_committed) { TryDelete(aside); continue; }
                if (aside is null) TryDelete(path);
                else if (File.Exists(path)) File.Replace(aside, path, null);
                else File.Move(aside, path);
            }
        }

        /// <summary>
        /// Ignores null and swallows IO and access errors, so cleanup never hides the original
        /// exception.
        /// </summary>
        public static void TryDelete(string? path)
        {
            if (path is null) return;
            try { File.Delete(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
