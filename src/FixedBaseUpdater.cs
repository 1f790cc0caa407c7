/*
 * Keeps a game folder in line with a published manifest chain that starts from a fixed base
 * version. RunAsync fetches and validates the base and latest manifests, checks the installed
 * version and file hashes, and then takes one of two paths. A full repair rebuilds the base in a
 * staging folder, patches it to the latest version, and commits it. An incremental update patches
 * the install in place. Both paths share a hidden working folder next to the install. That folder
 * holds a lock file, a pending marker, manifest snapshots and a receipt of the last installed
 * manifest. SafePath and the reparse-point checks keep every write inside the install and away
 * from links.
 */
using System.Security.Cryptography;
using System.Text;
using GameLauncherCore;

namespace GameLauncher.Models.Patcher
{
    public sealed class FixedBaseUpdater
    {
        private readonly string install;
        private readonly string executable;
        private readonly string baseUrl;
        private readonly string latestUrl;
        private readonly string state;
        private readonly Action<string>? phase; private readonly Action<GameLauncherPatcher?>? activeChanged; private readonly Action<IOperationProgress, bool>? progress; private readonly Action<string>? log;
        private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(45) };
        public enum Outcome { Ready, UpdateAvailable, Cancelled, Failed }
        public sealed class Result { public Outcome Status; public string Version = ""; public string Message = ""; }

        public FixedBaseUpdater(
            string installDirectory,
            string executableName,
            string baseManifestUrl,
            string latestManifestUrl,
            Action<string>? onPhase = null,
            Action<GameLauncherPatcher?>? onActiveChanged = null,
            Action<IOperationProgress, bool>? onProgress = null,
            Action<string>? onLog = null)
        {
            // The trailing separator is trimmed so that the comparison with the drive root and the
            // hashed state name do not depend on how the caller typed the path.
            install = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // Rejects a drive root such as "C:\". It trims to "C:", which equals its own trimmed
            // root.
            if (install == Path.GetPathRoot(install)!.TrimEnd(Path.DirectorySeparatorChar)) throw new ArgumentException("Choose a dedicated game installation folder.");
            executable = executableName;
            baseUrl = baseManifestUrl;
            latestUrl = latestManifestUrl;
            // The working folder is a sibling of the install, named from the first 16 hex
            // characters of the SHA-256 of the upper-cased path. Paths that differ only in case
            // therefore share one working folder.
            state = Path.Combine(Path.GetDirectoryName(install)!, ".sv-chain-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(install.ToUpperInvariant()))).Substring(0, 16));
            if (Directory.Exists(install) && (File.GetAttributes(install) & FileAttributes.ReparsePoint) != 0) throw new IOException("The game folder cannot be a symbolic link or junction.");
            if (Directory.Exists(state) && (File.GetAttributes(state) & FileAttributes.ReparsePoint) != 0) throw new IOException("The working folder cannot be a symbolic link or junction.");
            phase = onPhase; activeChanged = onActiveChanged; progress = onProgress; log = onLog;
        }

        public async Task<Result> RunAsync(bool checkOnly, bool forceRepair, bool verifyOnCheck, CancellationToken token)
        {
            try
            {
                Directory.CreateDirectory(state);
                // Holding this file with FileShare.None for the whole run makes a second
                // concurrent run fail to open it, which ends as Outcome.Failed.
                using var operation = new FileStream(Path.Combine(state, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                EnsureNoLinks(install); EnsureNoLinks(state);
                phase?.Invoke("Checking game version...");
                var basis = await Fetch(baseUrl, token).ConfigureAwait(false); var latest = await Fetch(latestUrl, token).ConfigureAwait(false); Validate(basis); Validate(latest);
                string baseVersion = basis.Version.ToString();
                // The chain must run forward: the latest version may equal the base but never be
                // lower, and both manifests must name the same app.
                if (basis.Name != latest.Name || Version.Parse(latest.Version.ToString()) < Version.Parse(baseVersion)) throw new InvalidDataException("The base manifest does not match the published chain.");
                string target = latest.Version.ToString();
                string pending = Path.Combine(state, "pending");
                string installed = ReadVersion(install, latest.Name);
                bool resume = File.Exists(pending);
                // With checkOnly set and verifyOnCheck clear, hashing is skipped and only the
                // version and executable are checked. Otherwise every file is hashed.
                bool ready = installed == target && File.Exists(SafePath(install, executable)) && (!verifyOnCheck && checkOnly || Verify(install, latest, token));
                // A leftover pending marker reports an update even when the files look ready,
                // because the last run did not finish.
                if (checkOnly) return new() { Status = ready && !resume ? Outcome.Ready : Outcome.UpdateAvailable, Version = target };
                if (ready && !forceRepair && !resume) return new() { Status = Outcome.Ready, Version = target };
                Version? have = null;
                // Repair is chosen when it is forced, when resuming, when the installed version is
                // unreadable (ReadVersion returns ""), or when it is older than the base. It is
                // also chosen at the target version, which reaching this point means the files
                // failed verification. Example: base 1.0.0, target 1.3.0; installed 1.1.0 updates
                // incrementally, installed 0.9.0 repairs.
                bool repair = forceRepair || resume || !Version.TryParse(installed, out have) || have < Version.Parse(baseVersion) || installed == target;
                if (!repair && have > Version.Parse(target)) throw new InvalidDataException("The installed game is newer than the published version. Automatic downgrades are disabled.");
                // The marker is written before any file changes and deleted only after success, so
                // an interrupted or failed run resumes as a repair next time.
                AtomicWrite(pending, target);
                string latestSnapshot = Path.Combine(state, "latest.info");
                if (repair)
                {
                    string staging = Path.Combine(state, "Game"); Directory.CreateDirectory(staging);
                    phase?.Invoke("Installing / repairing base version " + baseVersion + "...");
                    // Version 0.0.0 makes the engine treat the staging folder as holding no
                    // version before it applies the base manifest.
                    PatchUtils.SetVersion(staging, basis.Name, new VersionCode("0.0.0"));
                    string basePath = Path.Combine(state, "base.info"); PatchUtils.SerializeVersionInfoToXML(basis, basePath);
                    await RunEngine(staging, basePath, true, token).ConfigureAwait(false);
                    // Each stage is verified before the next, so the latest patches are applied
                    // only on top of a base that matches its manifest.
                    if (!Verify(staging, basis, token)) throw new InvalidDataException("Base verification failed.");
                    phase?.Invoke("Updating base to " + target + "...");
                    PatchUtils.SerializeVersionInfoToXML(latest, latestSnapshot);
                    await RunEngine(staging, latestSnapshot, false, token).ConfigureAwait(false);
                    if (!Verify(staging, latest, token)) throw new InvalidDataException("The updated files do not match the manifest.");
                    phase?.Invoke("Saving verified game files...");
                    // The install is touched only here, after staging fully matches the latest
                    // manifest.
                    Commit(staging, latest, basis, token); TryDeleteDirectory(staging);
                }
                else
                {
                    phase?.Invoke("Downloading update " + installed + " → " + target + "...");
                    // Protected paths are every file named by the base, the latest and the
                    // previous receipt. Any other file found in the install is added to
                    // IgnoredPaths so the engine leaves it alone, except the version data file.
                    var protect = ManagedPaths(basis, latest); var previous = ReadReceipt(); if (previous != null) protect.UnionWith(previous.Files.Select(f => f.Path));
                    if (Directory.Exists(install)) foreach (string p in Directory.EnumerateFiles(install, "*", SearchOption.AllDirectories))
                    { string r = Path.GetRelativePath(install, p).Replace('/', '\\'); if (!protect.Contains(r) && r != latest.Name + "_version.data") latest.IgnoredPaths.Add(r); }
                    PatchUtils.SerializeVersionInfoToXML(latest, latestSnapshot);
                    await RunEngine(install, latestSnapshot, false, token).ConfigureAwait(false);
                    if (!Verify(install, latest, token)) throw new InvalidDataException("Update verification failed. Use Repair to restore the base files and patches.");
                }
                // Checked again so a cancellation after the last patch does not write the receipt
                // or clear the marker.
                token.ThrowIfCancellationRequested();
                // The receipt lets later runs know which files were managed so that files dropped
                // from a newer manifest can be deleted.
                PatchUtils.SerializeVersionInfoToXML(latest, Path.Combine(state, "installed.info")); File.Delete(pending);
                return new() { Status = Outcome.Ready, Version = target };
            }
            catch (OperationCanceledException) { return new() { Status = Outcome.Cancelled, Message = "Operation cancelled. Retry to complete the installation or repair." }; }
            catch (Exception ex) { log?.Invoke(ex.ToString()); return new() { Status = Outcome.Failed, Message = ex.Message }; }
        }
        private async Task<VersionInfo> Fetch(string url, CancellationToken token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url); request.Headers.CacheControl = new() { NoCache = true };
            using var response = await http.SendAsync(request, token).ConfigureAwait(false); response.EnsureSuccessStatusCode();
            var version = PatchUtils.DeserializeXMLToVersionInfo(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            return version ?? throw new InvalidDataException("Invalid manifest: " + url);
        }
        private async Task RunEngine(string directory, string manifest, bool repair, CancellationToken token)
        {
            // The repair flag selects between repair patching and incremental patching. Installer
            // patching is always off.
            var patcher = new GameLauncherPatcher(directory, new Uri(manifest).AbsoluteUri)
                .UseRepairPatch(repair).UseInstallerPatch(false).UseIncrementalPatch(!repair)
                .SetListener(new Listener(progress, log));
            activeChanged?.Invoke(patcher); token.ThrowIfCancellationRequested();
            if (!patcher.Run(false)) throw new IOException("Unable to start the patcher operation.");
            bool cancelled = false;
            // Polls every 100 ms. Cancel is requested only once, and the loop still waits for the
            // patcher to stop before throwing.
            while (patcher.IsRunning) { if (token.IsCancellationRequested && !cancelled) { cancelled = true; patcher.Cancel(); } await Task.Delay(100).ConfigureAwait(false); }
            token.ThrowIfCancellationRequested();
            // SucceedInterrupted counts as success. Any other result is turned into an IOException
            // carrying the patcher's reason.
            if (patcher.Result != PatchResult.Succeed && patcher.Result != PatchResult.SucceedInterrupted) throw new IOException("Patcher: " + patcher.FailReason + ". " + patcher.FailDetails + (repair ? "" : " Check that the patch chain on the server is complete, or use Repair."));
        }
        private void Commit(string staging, VersionInfo latest, VersionInfo basis, CancellationToken token)
        {
            Directory.CreateDirectory(install);
            // The keep set is case-insensitive so a path differing only in case from a latest
            // entry is not deleted.
            var keep = new HashSet<string>(latest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var managed = ManagedPaths(basis, latest);
            var previous = ReadReceipt(); if (previous != null) managed.UnionWith(previous.Files.Select(f => f.Path));
            foreach (var file in latest.Files)
            {
                token.ThrowIfCancellationRequested(); string target = SafePath(install, file.Path);
                // Only missing or mismatched files are copied from staging. Files that already
                // match are left in place.
                if (!Matches(target, file, token)) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(SafePath(staging, file.Path), target, true); }
            }
            // Deletes files managed by the base, the latest or the previous receipt that the
            // latest manifest no longer lists. Unmanaged user files are never touched.
            foreach (string path in managed.Where(p => !keep.Contains(p)))
            {
                token.ThrowIfCancellationRequested(); string target = SafePath(install, path);
                if (File.Exists(target)) File.Delete(target);
            }
            if (!Verify(install, latest, token)) throw new IOException("Unable to verify the saved game files.");
            // The version is written last, so it is never set on files that failed verification.
            PatchUtils.SetVersion(install, latest.Name, latest.Version);
        }
        private VersionInfo? ReadReceipt()
        {
            string path = Path.Combine(state, "installed.info"); if (!File.Exists(path)) return null;
            // An unreadable or invalid receipt is treated as absent, so it only narrows what gets
            // deleted.
            try { var info = PatchUtils.GetVersionInfoFromPath(path); Validate(info); return info; } catch { return null; }
        }
        private static HashSet<string> ManagedPaths(VersionInfo a, VersionInfo b)
            => new(a.Files.Concat(b.Files).Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        private static string ReadVersion(string directory, string name) { try { return PatchUtils.GetVersion(directory, name).ToString(); } catch { return ""; } }
        /// <summary>
        /// All stops at the first mismatch, so one bad file ends the scan.
        /// </summary>
        private static bool Verify(string directory, VersionInfo info, CancellationToken token) => info.Files.All(f => Matches(SafePath(directory, f.Path), f, token));
        private static bool Matches(string path, VersionItem item, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The size check runs first so files of the wrong length are rejected without hashing.
            if (!File.Exists(path) || new FileInfo(path).Length != item.FileSize) return false;
            using var stream = File.OpenRead(path); using var md5 = MD5.Create(); var buffer = new byte[1024 * 1024]; int read;
            while ((read = stream.Read(buffer)) > 0) { token.ThrowIfCancellationRequested(); md5.TransformBlock(buffer, 0, read, buffer, 0); }
            // Compares the hex MD5 with the manifest ignoring case.
            md5.TransformFinalBlock([], 0, 0); return string.Equals(Convert.ToHexString(md5.Hash!), item.Md5Hash, StringComparison.OrdinalIgnoreCase);
        }
        private static void Validate(VersionInfo? info)
        {
            // Only manifests named "App" with a non-empty file list are accepted.
            if (info == null || info.Name != "App" || info.Files == null || info.Files.Count == 0) throw new InvalidDataException("The manifest does not contain App game files.");
            _ = Version.Parse(info.Version.ToString()); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // SafePath runs against the temp folder only to reject rooted or escaping paths. A
            // hash must be 32 characters, and duplicate paths are rejected ignoring case.
            foreach (var file in info.Files) { SafePath(Path.GetTempPath(), file.Path); if (file.FileSize < 0 || file.Md5Hash == null || file.Md5Hash.Length != 32 || !seen.Add(file.Path)) throw new InvalidDataException("Invalid file list in the manifest."); }
        }
        private static string SafePath(string root, string relative)
        {
            // A colon is refused to block drive-relative paths and names with a colon.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':')) throw new InvalidDataException("Invalid path in the manifest.");
            // The trailing separator stops a sibling such as "Game2" from passing a prefix check
            // against "Game".
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('\\', Path.DirectorySeparatorChar))); if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The path points outside the game folder.");
            // Walks from the file's parent up to the root, refusing any existing directory that is
            // a link or junction.
            for (string? item = Path.GetDirectoryName(full); item != null && item.Length >= fullRoot.Length; item = Path.GetDirectoryName(item))
                if (Directory.Exists(item) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("The installation folder contains a symbolic link or junction: " + item);
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("The installation file is a symbolic link: " + full);
            return full;
        }
        private void TryDeleteDirectory(string directory) { try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch (Exception ex) { log?.Invoke("Could not remove the staging folder: " + ex.Message); } }
        /// <summary>
        /// Writing a temp file and then moving it over the target means readers see either the old
        /// text or the new text, never a partial write.
        /// </summary>
        private static void AtomicWrite(string path, string text) { File.WriteAllText(path + ".tmp", text); File.Move(path + ".tmp", path, true); }
        private static void EnsureNoLinks(string root)
        {
            if (!Directory.Exists(root)) return; var pending = new Stack<string>(); pending.Push(root);
            // Depth-first walk with an explicit stack. The root itself and every subfolder and
            // file are checked for reparse points.
            while (pending.Count > 0) { string item = pending.Pop(); if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("The game or working folder contains a symbolic link or junction: " + item); foreach (var directory in Directory.EnumerateDirectories(item)) pending.Push(directory); foreach (var file in Directory.EnumerateFiles(item)) if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("The game folder contains a symbolic link: " + file); }
        }

        /// <summary>
        /// Forwards engine logs and progress to the updater's callbacks. The bool is true for
        /// overall progress and false for the current step.
        /// </summary>
        private sealed class Listener : GameLauncherPatcher.IListener
        {
            private readonly Action<IOperationProgress, bool>? progress; private readonly Action<string>? log;
            public Listener(Action<IOperationProgress, bool>? progress, Action<string>? log) { this.progress = progress; this.log = log; }
            public bool ReceiveLogs => true; public bool ReceiveProgress => true;
            public void Started() { } public void Finished() { } public void LogReceived(string text) => log?.Invoke(text);
            public void ProgressChanged(IOperationProgress value) => progress?.Invoke(value, false);
            public void OverallProgressChanged(IOperationProgress value) => progress?.Invoke(value, true);
            public void PatchStageChanged(PatchStage value) { } public void PatchMethodChanged(PatchMethod value) { }
            public void VersionInfoFetched(VersionInfo value) { } public void VersionFetched(string current, string next) { }
        }
    }
}
