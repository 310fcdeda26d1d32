/*
 * Installs and uninstalls a per-user Windows application from a hash-verified build folder. It
 * records ownership in a JSON manifest so that later runs only touch files they can prove they
 * wrote. InstallPaths fixes the target, profile and shortcut locations, either under the user's
 * profile or under a temporary test fixture, and passes each one through LocalPath. Install
 * validates the release manifest and any existing installation before its first write, then copies
 * files, creates the shortcut, writes the install manifest and, outside fixtures, registry
 * entries; on any failure it undoes what it wrote. Uninstall deletes nothing when a recorded file
 * or the shortcut has changed, and the two worker methods let the installed uninstaller relaunch
 * from a temporary copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Elvaria.PrivateWindows
{
    /// <summary>
    /// One payload entry: a file name relative to the installation directory and its hex SHA-256.
    /// The lowercase property names are the JSON keys that Json reads and writes.
    /// </summary>
    internal sealed class PayloadFile { public string path { get; set; } public string sha256 { get; set; } }
    internal sealed class ReleaseManifest { public string version { get; set; } public PayloadFile[] files { get; set; } }
    internal sealed class InstalledShortcut { public string path { get; set; } public string sha256 { get; set; } }
    /// <summary>
    /// Ownership record written to Install-Manifest.json. ReadInstalled accepts it only with schema
    /// 1, this ApplicationId, the current Kind and paths equal to the fixed InstallPaths.
    /// </summary>
    internal sealed class InstallManifest
    {
        /// <summary>
        /// Null after a first install. When a different version is installed over another, this
        /// holds the replaced version; a same-version reinstall carries the older value forward.
        /// </summary>
        public string previousVersion { get; set; }
        public int schema { get; set; } public string applicationId { get; set; } public string version { get; set; }
        public string installationDirectory { get; set; } public string installationKind { get; set; }
        public string profileDirectory { get; set; } public string installedAtUtc { get; set; }
        public PayloadFile[] files { get; set; } public InstalledShortcut shortcut { get; set; }
    }
    /// <summary>
    /// Install fills status, version, application, shortcut and profilePreserved, and Uninstall
    /// fills status, version and profilePreserved. Nothing in this class sets error or
    /// temporaryCleanupHelper.
    /// </summary>
    internal sealed class PackagingResult
    {
        public string status { get; set; } public string version { get; set; } public string application { get; set; }
        public string profilePreserved { get; set; } public string shortcut { get; set; }
        public string error { get; set; } public string temporaryCleanupHelper { get; set; }
    }

    internal sealed class InstallPaths
    {
        /// <summary>
        /// When built through Create, each of these holds a LocalPath result, so it is canonical,
        /// on C: and free of reparse points that existed at creation time.
        /// </summary>
        public string Target, Profile, Shortcut;
        public bool Fixture;
        /// <summary>
        /// Stored as installationKind and compared in ReadInstalled, so a fixture manifest is
        /// rejected for a per-user install and a per-user manifest is rejected for a fixture.
        /// </summary>
        public string Kind { get { return Fixture ? "fixture" : "per-user"; } }
        public string Manifest { get { return Path.Combine(Target, "Install-Manifest.json"); } }
        public static InstallPaths ForUser()
        {
            return Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Elvaria"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvariaWindows", "WebView2"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Elvaria Windows.lnk"), false);
        }
        /// <summary>
        /// The fixture root must be a direct child of the temp directory named Elvaria-Packaging-
        /// plus 32 lowercase hex digits, which is the length of a Guid in "N" format. LocalPath
        /// also requires that directory to be on C:.
        /// </summary>
        public static InstallPaths ForFixture(string root)
        {
            var canonical = Packaging.LocalPath(root);
            if (!Packaging.SamePath(Path.GetDirectoryName(canonical), Path.GetTempPath()) || !Regex.IsMatch(Path.GetFileName(canonical), @"^Elvaria-Packaging-[a-f0-9]{32}$"))
                throw new InvalidOperationException("A test fixture must be an immediate temporary-directory child named Elvaria-Packaging-<32 hex digits>.");
            return Create(Path.Combine(canonical, "Programs", "Elvaria"), Path.Combine(canonical, "ElvariaWindows", "WebView2"), Path.Combine(canonical, "StartMenu", "Elvaria Windows.lnk"), true);
        }
        static InstallPaths Create(string target, string profile, string shortcut, bool fixture) { return new InstallPaths { Target = Packaging.LocalPath(target), Profile = Packaging.LocalPath(profile), Shortcut = Packaging.LocalPath(shortcut), Fixture = fixture }; }
    }

    internal static class Packaging
    {
        internal const string ApplicationId = "com.elvaria.windows.private";
        /// <summary>
        /// The release manifest must list exactly these eight names. Uninstall.exe is the file that
        /// ScheduleUninstallWorker copies and the worker validates by hash.
        /// </summary>
        internal static readonly string[] PayloadNames = { "Elvaria.exe", "Elvaria.exe.config", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "Elvaria.ico", "THIRD-PARTY-NOTICES.txt", "Uninstall.exe" };
        /// <summary>
        /// Nine names: the payload plus the release manifest itself, which Install hashes and
        /// records, so ReadInstalled expects exactly nine entries.
        /// </summary>
        internal static readonly string[] InstalledNames = PayloadNames.Concat(new[] { "release-manifest.json" }).ToArray();
        internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
        const string RegistryName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElvariaWindows";

        /// <summary>
        /// Trailing separators are trimmed, so "C:\App\" and "c:\app" compare equal in SamePath,
        /// which ignores case.
        /// </summary>
        internal static string Canonical(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        internal static bool SamePath(string left, string right) { return string.Equals(Canonical(left), Canonical(right), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns the canonical path or throws. It rejects anything not under C:\, any segment
        /// starting with OneDrive or equal to one of the listed sync folder names, and any existing
        /// ancestor that is a junction or symbolic link. For example, C:\Users\x\OneDrive -
        /// Work\Elvaria fails on its third segment.
        /// </summary>
        internal static string LocalPath(string path)
        {
            var full = Canonical(path);
            var segments = full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            bool cloud = segments.Any(segment => segment.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)
                || new[] { "Dropbox", "Google Drive", "iCloudDrive", "Box Sync" }.Contains(segment, StringComparer.OrdinalIgnoreCase));
            if (!full.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase) || cloud) throw new InvalidOperationException("Application files must stay on local C: storage outside cloud-sync folders: " + full);
            // The loop walks from the full path up to the root by GetDirectoryName until it
            // returns null. Parts that do not exist yet are skipped, so paths can be checked
            // before they are created.
            for (var part = full; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
                if ((File.Exists(part) || Directory.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("A junction or symbolic link is not an application path: " + part);
            return full;
        }
        /// <summary>
        /// Produces 64 lowercase hex characters. ValidHash accepts either case, so the comparisons
        /// below lowercase the recorded hashes first.
        /// </summary>
        internal static string Hash(string path) { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        static bool ValidHash(string hash) { return hash != null && Regex.IsMatch(hash, @"^[a-fA-F0-9]{64}$"); }
        /// <summary>
        /// Blocks when any process named Elvaria runs the installed Elvaria.exe. If its main module
        /// cannot be read (Win32Exception), the process is treated as the installed copy and the
        /// change is refused as well.
        /// </summary>
        static void CheckRunning(InstallPaths paths)
        {
            foreach (var process in Process.GetProcessesByName("Elvaria")) using (process) try { if (SamePath(process.MainModule.FileName, Path.Combine(paths.Target, "Elvaria.exe"))) throw new InvalidOperationException("Close Elvaria Windows before changing its installation."); }
                catch (Win32Exception) { throw new InvalidOperationException("Close Elvaria Windows before changing its installation."); }
        }
        /// <summary>
        /// Checks the manifest path with LocalPath before reading it, then throws on any mismatch.
        /// Exactly nine entries, each a distinct name from InstalledNames, means every installed
        /// name appears exactly once, so the Single calls elsewhere cannot fail on a manifest this
        /// method accepted.
        /// </summary>
        static InstallManifest ReadInstalled(InstallPaths paths)
        {
            LocalPath(paths.Manifest);
            var manifest = Json.Deserialize<InstallManifest>(File.ReadAllText(paths.Manifest));
            Require(manifest != null && manifest.schema == 1 && manifest.applicationId == ApplicationId && manifest.installationKind == paths.Kind, "The installation ownership marker is invalid. No application files were changed.");
            Require(SamePath(manifest.installationDirectory, paths.Target) && SamePath(manifest.profileDirectory, paths.Profile) && manifest.shortcut != null && SamePath(manifest.shortcut.path, paths.Shortcut) && ValidHash(manifest.shortcut.sha256), "The installation manifest does not match the fixed private application paths.");
            Require(manifest.files != null && manifest.files.Length == InstalledNames.Length, "The installed-file list is invalid.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var file in manifest.files)
            {
                Require(file != null && InstalledNames.Contains(file.path, StringComparer.Ordinal) && seen.Add(file.path) && ValidHash(file.sha256), "The installed-file list contains an unknown or duplicate path.");
                LocalPath(Path.Combine(paths.Target, file.path));
            }
            return manifest;
        }

        /// <summary>
        /// Every check comes before the try block, so a refusal leaves the disk and registry
        /// untouched. Writes happen inside the try block, and the catch undoes only what this run
        /// created or replaced.
        /// </summary>
        internal static PackagingResult Install(string sourceDirectory, InstallPaths paths)
        {
            var source = LocalPath(sourceDirectory);
            // A shared directory would make each copy overwrite its own source, and rollback could
            // delete build files.
            Require(!SamePath(source, paths.Target), "Build source and installation directory must be different.");
            var releasePath = LocalPath(Path.Combine(source, "release-manifest.json"));
            Require(File.Exists(releasePath), "The private build release manifest is missing.");
            var release = Json.Deserialize<ReleaseManifest>(File.ReadAllText(releasePath));
            // Accepts three numeric parts with an optional suffix: "1.2.3" and "1.2.3-rc.1" pass,
            // but "1.2" does not.
            Require(release != null && release.version != null && Regex.IsMatch(release.version, @"^\d+\.\d+\.\d+([-.][a-zA-Z0-9.-]+)?$"), "The release manifest has no valid version.");
            Require(release.files != null && release.files.Length == PayloadNames.Length, "The release manifest must list exactly the eight private application files.");
            var releaseNames = new HashSet<string>(StringComparer.Ordinal); var payload = new List<PayloadFile>();
            foreach (var item in release.files)
            {
                Require(item != null && PayloadNames.Contains(item.path, StringComparer.Ordinal) && releaseNames.Add(item.path) && ValidHash(item.sha256), "The release manifest contains an invalid or duplicate entry.");
                // Each listed file must exist in the build folder with the recorded hash. The
                // manifest hash is lowercased to match Hash.
                var sourceFile = LocalPath(Path.Combine(source, item.path)); Require(File.Exists(sourceFile) && Hash(sourceFile) == item.sha256.ToLowerInvariant(), "Build hash verification failed: " + item.path);
                payload.Add(new PayloadFile { path = item.path, sha256 = item.sha256.ToLowerInvariant() });
            }
            // The release manifest is recorded with its own computed hash, since no expected hash
            // exists for it.
            payload.Add(new PayloadFile { path = "release-manifest.json", sha256 = Hash(releasePath) });
            CheckRunning(paths);
            // A manifest that is present but invalid makes ReadInstalled throw. When the release's
            // numeric prefix is not newer than the installed one, every payload entry must equal
            // an installed entry. For example, installed 1.2.3 and release 1.2.3-rc both compare
            // as 1.2.3, so any changed file is refused.
            var installed = File.Exists(paths.Manifest) ? ReadInstalled(paths) : null;
            // Unknown live content is refused before the first write. Replacements are retained only
            // for a same-directory rollback until ownership has been recorded and verified.
            if (installed == null) Require(!Directory.Exists(paths.Target) || Directory.GetFileSystemEntries(paths.Target).Length == 0, "The target contains untracked files and will not be replaced.");
            else if (new Version(Regex.Match(release.version, @"^\d+(\.\d+){2,3}").Value) <= new Version(Regex.Match(installed.version, @"^\d+(\.\d+){2,3}").Value)) foreach (var file in payload) Require(installed.files.Any(old => old.path == file.path && old.sha256 == file.sha256), "This build differs from the installed build. Uninstall the prior app first; its browser profile will be preserved.");
            // With a manifest, each file already in the target must still have its recorded hash.
            // With none, the emptiness check above has already ruled out any existing file.
            foreach (var file in payload) { string current = LocalPath(Path.Combine(paths.Target, file.path)); Require(!File.Exists(current) || (installed != null && Hash(current) == installed.files.Single(old => old.path == file.path).sha256), "An installed file is changed or untracked: " + file.path); }
            // An existing shortcut is accepted only when its hash matches the one recorded by a
            // valid installation.
            Require(!File.Exists(paths.Shortcut) || (installed != null && Hash(paths.Shortcut) == installed.shortcut.sha256), "The Elvaria Windows shortcut belongs to another installation and will be preserved.");
            // The uninstall key must be absent, or carry this ApplicationId and this
            // InstallLocation while a valid install manifest exists.
            if (!paths.Fixture) using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryName)) Require(existing == null || (installed != null && (string)existing.GetValue("ElvariaApplicationId") == ApplicationId && SamePath((string)existing.GetValue("InstallLocation"), paths.Target)), "An unrelated uninstall registration already uses this application name.");
            var written = new List<string>();
            var replaced = new Dictionary<string, string>();
            // Both checks run before the try block, so a refusal from either one throws before any
            // file is written.
            if (!paths.Fixture) ProtocolRegistration.AssertAvailable(Microsoft.Win32.Registry.CurrentUser, @"Software\Classes\elvaria-windows", paths.Target);
            if (!paths.Fixture) ProtocolRegistration.AssertAvailable(Microsoft.Win32.Registry.ClassesRoot, "elvaria-windows", paths.Target);
            // These flags limit rollback to what this run created. A pre-existing directory,
            // shortcut or registry key is never removed.
            bool createdTarget = !Directory.Exists(paths.Target), createdShortcut = false, registration = false, createdRegistration = false;
            // The temporary manifest sits in the target directory, so the later Replace or Move
            // stays on the same volume.
            string temp = Path.Combine(paths.Target, ".Install-Manifest-" + Guid.NewGuid().ToString("N") + ".tmp");
            // On failure, the catch restores replaced files from their backups, removes the
            // protocol registration and uninstall key only if this run made them, deletes a new
            // shortcut, the temporary manifest and newly written files, and then removes the
            // target directory only if this run created it and it is empty. It then rethrows.
            try
            {
                Directory.CreateDirectory(paths.Target);
                foreach (var file in payload)
                {
                    string target = Path.Combine(paths.Target, file.path);
                    // New files are copied with overwrite disabled and listed in written so
                    // rollback can delete them. Files whose hash already matches are left
                    // untouched.
                    if (!File.Exists(target)) { File.Copy(Path.Combine(source, file.path), target, false); written.Add(target); }
                    else if (Hash(target) != file.sha256)
                    {
                        // A changed file is staged under a unique name and swapped in with
                        // File.Replace, which keeps the old content as a .bak backup that rollback
                        // restores. The finally block removes the staging copy if Replace did not
                        // consume it.
                        string copy = target + "." + Guid.NewGuid().ToString("N") + ".tmp", backup = copy + ".bak";
                        try { File.Copy(Path.Combine(source, file.path), copy); File.Replace(copy, target, backup); replaced.Add(target, backup); }
                        finally { File.Delete(copy); }
                    }
                    // Rehashing after the copy catches a file that changed between the source
                    // check and the write.
                    Require(Hash(target) == file.sha256, "Installed hash verification failed: " + file.path);
                }
                // An existing shortcut was already proven to belong to this installation, so it is
                // kept as it is.
                if (!File.Exists(paths.Shortcut)) { CreateShortcut(paths); createdShortcut = true; }
                // installedAtUtc keeps the first install time across upgrades. The shortcut is
                // hashed now so that Uninstall can detect later edits to it.
                var manifest = new InstallManifest { schema = 1, applicationId = ApplicationId, version = release.version, installationDirectory = paths.Target, installationKind = paths.Kind, profileDirectory = paths.Profile, previousVersion = installed == null ? null : (installed.version == release.version ? installed.previousVersion : installed.version), installedAtUtc = installed == null ? DateTime.UtcNow.ToString("o") : installed.installedAtUtc, files = payload.ToArray(), shortcut = new InstalledShortcut { path = paths.Shortcut, sha256 = Hash(paths.Shortcut) } };
                // Ownership is recorded only after every payload hash and shortcut ownership are known.
                File.WriteAllText(temp, Json.Serialize(manifest), new UTF8Encoding(false));
                // Replacing an existing manifest keeps a backup so rollback restores the previous
                // ownership record. A brand-new manifest is listed in written instead.
                if (File.Exists(paths.Manifest)) { string backup = temp + ".bak"; File.Replace(temp, paths.Manifest, backup); replaced.Add(paths.Manifest, backup); } else { File.Move(temp, paths.Manifest); written.Add(paths.Manifest); }
                if (!paths.Fixture)
                {
                    registration = ProtocolRegistration.Install(Microsoft.Win32.Registry.CurrentUser, @"Software\Classes\elvaria-windows", paths.Target, null);
                    // Captured before CreateSubKey, so rollback deletes the uninstall key only if
                    // this run created it.
                    using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryName)) createdRegistration = existing == null;
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryName))
                    {
                        key.SetValue("ElvariaApplicationId", ApplicationId); key.SetValue("DisplayName", "Elvaria Windows"); key.SetValue("DisplayVersion", release.version); key.SetValue("Publisher", "Elvaria");
                        key.SetValue("InstallLocation", paths.Target); key.SetValue("DisplayIcon", Path.Combine(paths.Target, "Elvaria.ico")); key.SetValue("UninstallString", Quote(Path.Combine(paths.Target, "Uninstall.exe")));
                        key.SetValue("QuietUninstallString", Quote(Path.Combine(paths.Target, "Uninstall.exe")) + " --uninstall --quiet"); key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
                // Backups are discarded only after everything succeeded. A failed delete is
                // ignored because the installation itself is complete.
                foreach (var keep in replaced.Values) { try { File.Delete(keep); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                return new PackagingResult { status = "Installed", version = release.version, application = Path.Combine(paths.Target, "Elvaria.exe"), shortcut = paths.Shortcut, profilePreserved = paths.Profile };
            }
            catch { foreach (var old in replaced) File.Replace(old.Value, old.Key, null); if (registration) ProtocolRegistration.RemoveOwned(Microsoft.Win32.Registry.CurrentUser, @"Software\Classes\elvaria-windows", paths.Target); if (createdRegistration) Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(RegistryName, false); if (createdShortcut && File.Exists(paths.Shortcut)) File.Delete(paths.Shortcut); if (File.Exists(temp)) File.Delete(temp); foreach (var file in written) if (File.Exists(file)) File.Delete(file); if (createdTarget && Directory.Exists(paths.Target) && Directory.GetFileSystemEntries(paths.Target).Length == 0) Directory.Delete(paths.Target, false); throw; }
        }

        /// <summary>
        /// All checks run before any deletion. Missing files do not count as modified, so an
        /// interrupted uninstall can be run again.
        /// </summary>
        internal static PackagingResult Uninstall(InstallPaths paths)
        {
            Require(File.Exists(paths.Manifest), "The exact installed-file manifest is missing. No application files were removed.");
            var manifest = ReadInstalled(paths);
            CheckRunning(paths);
            // All changed files are collected, not just the first, so the error message lists
            // every file the user must restore.
            var modified = manifest.files.Where(file => File.Exists(Path.Combine(paths.Target, file.path)) && Hash(Path.Combine(paths.Target, file.path)) != file.sha256.ToLowerInvariant()).Select(file => file.path).ToList();
            if (File.Exists(paths.Shortcut) && Hash(paths.Shortcut) != manifest.shortcut.sha256.ToLowerInvariant()) modified.Add("Elvaria Windows.lnk");
            Require(modified.Count == 0, "Changed application files were preserved. No files were removed. Restore these files before uninstalling: " + string.Join(", ", modified));
            // Each path is checked again with LocalPath immediately before it is deleted.
            foreach (var file in manifest.files) { string target = LocalPath(Path.Combine(paths.Target, file.path)); if (File.Exists(target)) File.Delete(target); }
            if (File.Exists(paths.Shortcut)) File.Delete(paths.Shortcut);
            if (!paths.Fixture) ProtocolRegistration.RemoveOwned(Microsoft.Win32.Registry.CurrentUser, @"Software\Classes\elvaria-windows", paths.Target);
            // The key is deleted only while it still names this application and this target.
            if (!paths.Fixture) using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryName)) if (key != null && (string)key.GetValue("ElvariaApplicationId") == ApplicationId && SamePath((string)key.GetValue("InstallLocation"), paths.Target))
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(RegistryName, false);
            // The manifest is deleted after the files it lists, so a failure partway through
            // leaves the ownership record for a retry. The profile directory is never touched.
            File.Delete(paths.Manifest);
            if (Directory.Exists(paths.Target) && Directory.GetFileSystemEntries(paths.Target).Length == 0) Directory.Delete(paths.Target, false);
            return new PackagingResult { status = "Uninstalled", version = manifest.version, profilePreserved = paths.Profile };
        }

        /// <summary>
        /// Uses the WScript.Shell COM object late-bound through reflection. Save writes the .lnk
        /// file, and the finally block releases both COM objects even when a property call fails.
        /// </summary>
        static void CreateShortcut(InstallPaths paths)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(paths.Shortcut));
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            object link = null;
            try { link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { paths.Shortcut });
                SetComProperty(link, "TargetPath", Path.Combine(paths.Target, "Elvaria.exe")); SetComProperty(link, "WorkingDirectory", paths.Target);
                SetComProperty(link, "IconLocation", Path.Combine(paths.Target, "Elvaria.ico") + ",0"); SetComProperty(link, "Description", "ELVARIA for Windows");
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, new object[0]); }
            finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
        }
        static void SetComProperty(object value, string name, string property) { value.GetType().InvokeMember(name, BindingFlags.SetProperty, null, value, new object[] { property }); }
        /// <summary>
        /// The value is wrapped in quotes without escaping, so an embedded quote is rejected. For
        /// example, C:\a b\Uninstall.exe becomes "C:\a b\Uninstall.exe".
        /// </summary>
        internal static string Quote(string value) { Require(value.IndexOf('"') < 0, "A command argument contains an invalid quotation mark."); return "\"" + value + "\""; }

        /// <summary>
        /// Runs only from the installed Uninstall.exe when that file matches its recorded hash. It
        /// copies itself to a randomly named temp file and starts that copy with worker arguments
        /// carrying the current process id. It returns the helper's path.
        /// </summary>
        internal static string ScheduleUninstallWorker(InstallPaths paths, bool quiet, string report)
        {
            Require(!paths.Fixture, "Fixture uninstalls run synchronously without a helper.");
            var manifest = ReadInstalled(paths);
            var installedCopy = Path.Combine(paths.Target, "Uninstall.exe");
            Require(SamePath(Assembly.GetEntryAssembly().Location, installedCopy) && Hash(installedCopy) == manifest.files.Single(file => file.path == "Uninstall.exe").sha256, "The installed uninstaller does not match its recorded hash.");
            string helper = LocalPath(Path.Combine(Path.GetTempPath(), "Elvaria-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe"));
            // A copy remains after the target is deleted.
            File.Copy(installedCopy, helper, false);
            // For example: --uninstall-worker --wait-pid 4242 --quiet --report "C:\...". Quote
            // rejects a report path that contains a quote.
            string args = "--uninstall-worker --wait-pid " + Process.GetCurrentProcess().Id + (quiet ? " --quiet" : "") + (report == null ? "" : " --report " + Quote(report));
            Process.Start(new ProcessStartInfo(helper, args) { UseShellExecute = false, CreateNoWindow = true });
            return helper;
        }

        /// <summary>
        /// The worker-side counterpart. The running executable must be a temp file named like
        /// ScheduleUninstallWorker's helper, with the recorded Uninstall.exe hash. It then waits up
        /// to 15 seconds for the launching process to exit.
        /// </summary>
        internal static void ValidateWorkerAndWait(InstallPaths paths, int processId)
        {
            var self = LocalPath(Assembly.GetEntryAssembly().Location);
            Require(SamePath(Path.GetDirectoryName(self), Path.GetTempPath()) && Regex.IsMatch(Path.GetFileName(self), @"^Elvaria-Uninstall-[a-f0-9]{32}\.exe$"), "Only the exact temporary native cleanup helper can run this operation.");
            var manifest = ReadInstalled(paths);
            Require(Hash(self) == manifest.files.Single(file => file.path == "Uninstall.exe").sha256, "The cleanup helper does not match the installed uninstaller.");
            // GetProcessById throws ArgumentException when the process id is not running, which is
            // taken to mean the launching process has already exited.
            try { using (var process = Process.GetProcessById(processId)) Require(process.WaitForExit(15000), "The original uninstaller is still running. No files were removed."); }
            catch (ArgumentException) { }
        }
    }
}
