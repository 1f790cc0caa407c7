/*
 * Reads a manifest, brings the game directory to the manifest's version on a background task, and
 * reports every step to an optional listener. Run starts Work. Work reads the installed version
 * from the version file. It then either applies a chain of zip patches (FindChain, ApplyPatches)
 * or downloads each file whose size or MD5 differs (Repair). Last, it deletes unlisted files and
 * writes the new version. Download, Matches and LocalPath serve both paths; Stage, Log and Report
 * forward to the listener only as far as it asked. Every exception, cancellation included, ends in
 * Result, FailReason and FailDetails instead of escaping the background task.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GameLauncherCore
{
    public enum PatchResult { Failed, Succeed, SucceedInterrupted }

    public enum PatchStage { CheckingUpdates, CheckingFiles, DownloadingFiles, DownloadingPatch, ExtractingPatch, DeletingObsoleteFiles }

    public enum PatchMethod { Incremental, Repair }

    /// <summary>How far a file, a patch or the whole run is, and the file or patch it is at.</summary>
    public interface IOperationProgress
    {
        int Percentage { get; }
        string ProgressInfo { get; }
    }

    /// <summary>
    /// Brings a directory to the version of a manifest: through the chain of incremental patches
    /// from the installed version, or by downloading each missing or changed file (repair). Files
    /// the manifest does not list are then removed, except its ignored paths and the version file.
    /// </summary>
    public sealed class GameLauncherPatcher
    {
        public interface IListener
        {
            bool ReceiveLogs { get; }
            bool ReceiveProgress { get; }
            void Started();
            void Finished();
            void LogReceived(string log);
            void ProgressChanged(IOperationProgress progress);
            void OverallProgressChanged(IOperationProgress progress);
            void PatchStageChanged(PatchStage stage);
            void PatchMethodChanged(PatchMethod method);
            void VersionInfoFetched(VersionInfo versionInfo);
            void VersionFetched(string currentVersion, string newVersion);
        }

        /// <summary>
        /// A new immutable record is built for each report, so a listener may keep the one it
        /// receives.
        /// </summary>
        private sealed record OperationProgress(int Percentage, string ProgressInfo) : IOperationProgress;

        /// <summary>
        /// Reason is a short code such as "PatchDownloadFailed", kept apart from the localized
        /// message; Work copies both out, while any other exception gets its type name as the
        /// reason.
        /// </summary>
        private sealed class PatchFailure(string reason, string details) : Exception(details)
        {
            public string Reason { get; } = reason;
        }

        /// <summary>
        /// Static, so every patcher instance and every run reuses the same client.
        /// </summary>
        private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };
        private readonly string directory;
        private readonly string manifestUrl;
        /// <summary>
        /// With both false, Work fails with NoSuitablePatchMethod; with both true, a found chain is
        /// preferred and repair is the fallback.
        /// </summary>
        private bool repair, incremental;
        private IListener? listener;
        /// <summary>
        /// Replaced at each Run, so a cancel sent during an earlier run does not stop the next one;
        /// Cancel always signals the newest source.
        /// </summary>
        private CancellationTokenSource cancel = new();
        /// <summary>
        /// Volatile because the background task clears it while Run and IsRunning read it from
        /// other threads.
        /// </summary>
        private volatile bool running;

        public GameLauncherPatcher(string directory, string manifestUrl)
        {
            this.directory = directory;
            this.manifestUrl = manifestUrl;
        }

        public bool IsRunning => running;
        public PatchResult Result { get; private set; }
        public string FailReason { get; private set; } = "";
        public string FailDetails { get; private set; } = "";

        public GameLauncherPatcher UseRepairPatch(bool value) { repair = value; return this; }
        public GameLauncherPatcher UseIncrementalPatch(bool value) { incremental = value; return this; }
        /// <summary>Installer patches are not supported; the call only keeps its form.</summary>
        public GameLauncherPatcher UseInstallerPatch(bool value) => this;
        public GameLauncherPatcher SetListener(IListener value) { listener = value; return this; }
        public void Cancel() => cancel.Cancel();

        /// <summary>Starts the run on a background thread; false when one is already running.
        /// Self-patching is not supported; the argument only keeps the call's form.</summary>
        public bool Run(bool selfPatching)
        {
            if (running) return false;
            running = true;
            cancel = new CancellationTokenSource();
            // The token is captured now, before a later Run could replace the source; Work catches
            // everything, so the outcome is read from Result and the listener rather than from
            // this task.
            Task.Run(() => Work(cancel.Token));
            return true;
        }

        private async Task Work(CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                listener?.Started();
                // A fresh install needs the folder to exist before files, patches or the version
                // file are written into it.
                Directory.CreateDirectory(directory);
                Stage(PatchStage.CheckingUpdates);
                Log(Localization.Get(LocalizationID.UPStatusMessage46));
                var info = await FetchVersionInfo(token);
                listener?.VersionInfoFetched(info);
                string current;
                // A missing or unreadable version file counts as no installed version, so current
                // becomes "".
                try { current = PatchUtils.GetVersion(directory, info.Name).ToString(); } catch { current = ""; }
                listener?.VersionFetched(current, info.Version.ToString());
                // Incremental runs only when enabled and a full chain from the current version
                // exists; otherwise repair runs, or the run fails when repair is off too.
                var chain = incremental ? FindChain(info, current) : null;
                if (chain == null && !repair) throw new PatchFailure("NoSuitablePatchMethod", Localization.Get(LocalizationID.UPStatusMessage335));
                listener?.PatchMethodChanged(chain != null ? PatchMethod.Incremental : PatchMethod.Repair);
                if (chain != null) await ApplyPatches(chain, token);
                else await Repair(info, token);
                // Obsolete files go only after the new files are in place, and the version is
                // written last, so a failed or cancelled run leaves the old version recorded and
                // the next run starts from it; a failed delete still records the version but
                // yields SucceedInterrupted.
                bool complete = DeleteObsoleteFiles(info, token);
                PatchUtils.SetVersion(directory, info.Name, info.Version);
                Result = complete ? PatchResult.Succeed : PatchResult.SucceedInterrupted;
                Log(Localization.Get(LocalizationID.UPStatusMessage41, watch.Elapsed.TotalSeconds.ToString("0.0")));
            }
            catch (Exception ex)
            {
                // Cancellation is tested first, so any exception thrown after the token was
                // cancelled, such as an I/O error from an aborted read, is reported as
                // "Cancelled".
                Result = PatchResult.Failed;
                (FailReason, FailDetails) = token.IsCancellationRequested ? ("Cancelled", Localization.Get(LocalizationID.UPStatusMessage31))
                    : ex is PatchFailure failure ? (failure.Reason, failure.Message) : (ex.GetType().Name, ex.Message);
                Log(FailDetails);
            }
            finally
            {
                // Finished is called before running is cleared, so IsRunning still reads true
                // inside the callback.
                listener?.Finished();
                running = false;
            }
        }

        private async Task<VersionInfo> FetchVersionInfo(CancellationToken token)
        {
            string xml;
            try
            {
                var uri = new Uri(manifestUrl);
                xml = uri.IsFile ? await File.ReadAllTextAsync(uri.LocalPath, token) : await http.GetStringAsync(uri, token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                throw new PatchFailure("VersionInfoUnavailable", Localization.Get(LocalizationID.UPStatusMessage349) + ": " + ex.Message);
            }
            return PatchUtils.DeserializeXMLToVersionInfo(xml) ?? throw new PatchFailure("InvalidVersionInfo", Localization.Get(LocalizationID.UPStatusMessage351));
        }

        /// <summary>The patches leading from the installed version to the manifest's, or null.</summary>
        private static List<PatchInfo>? FindChain(VersionInfo info, string version)
        {
            var chain = new List<PatchInfo>();
            // Takes the first patch whose From equals the version reached so far; e.g. installed
            // 1.0.0, manifest 1.2.0, patches 1.0.0→1.1.0 and 1.1.0→1.2.0 give a two-patch chain,
            // and an install already at 1.2.0 gives an empty chain, so ApplyPatches applies
            // nothing.
            while (version != info.Version.ToString())
            {
                var next = info.Patches.FirstOrDefault(p => p.From.ToString() == version);
                // A real chain never needs more patches than the manifest lists, so reaching that
                // count means the links loop (1.0→1.1, 1.1→1.0) and the search stops instead of
                // spinning.
                if (next == null || chain.Count == info.Patches.Count) return null;
                chain.Add(next);
                version = next.To.ToString();
            }
            return chain;
        }

        private async Task ApplyPatches(List<PatchInfo> chain, CancellationToken token)
        {
            Log(Localization.Get(LocalizationID.UPStatusMessage19));
            for (int i = 0; i < chain.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                // GetTempFileName creates an empty file that Download overwrites; the finally
                // block removes it whether the download or the extraction succeeded or not.
                string name = chain[i].From + " → " + chain[i].To, temp = Path.GetTempFileName();
                try
                {
                    Stage(PatchStage.DownloadingPatch);
                    Log(Localization.Get(LocalizationID.UPStatusMessage316, name));
                    try { await Download(new Uri(chain[i].Url), temp, name, token); }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        throw new PatchFailure("PatchDownloadFailed", Localization.Get(LocalizationID.UPStatusMessage339, name) + ": " + ex.Message);
                    }
                    Stage(PatchStage.ExtractingPatch);
                    Log(Localization.Get(LocalizationID.UPStatusMessage312, name));
                    // Overwriting lets changed files replace installed ones; patches are extracted
                    // in chain order, so a later patch's copy of a file wins. Removals are left to
                    // DeleteObsoleteFiles.
                    ZipFile.ExtractToDirectory(temp, directory, true);
                }
                finally
                {
                    File.Delete(temp);
                }
                // Overall progress counts finished patches, e.g. 2 of 3 gives 66%.
                Report(i + 1, chain.Count, name, true);
            }
        }

        private async Task Repair(VersionInfo info, CancellationToken token)
        {
            Log(Localization.Get(LocalizationID.UPStatusMessage21));
            Stage(PatchStage.CheckingFiles);
            Log(Localization.Get(LocalizationID.UPStatusMessage25));
            // ToList forces the whole check here, testing the token per file since hashing a large
            // tree takes time; a missing file, a different size or a different MD5 each mark a
            // file as changed.
            var changed = info.Files.Where(file => { token.ThrowIfCancellationRequested(); return !Matches(LocalPath(file.Path), file); }).ToList();
            Stage(PatchStage.DownloadingFiles);
            Log(Localization.Get(LocalizationID.UPStatusMessage317, changed.Count));
            for (int i = 0; i < changed.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var file = changed[i];
                string path = LocalPath(file.Path);
                Log(Localization.Get(LocalizationID.UPStatusMessage319, i + 1, changed.Count, file.Path, (file.FileSize / 1048576.0).ToString("0.00")));
                // Files can sit in folders that do not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The URL is FilesUrl followed directly by the path with '/' separators, e.g.
                // "files/" and "Data\a.txt" give "files/Data/a.txt".
                try { await Download(new Uri(info.FilesUrl + file.Path.Replace('\\', '/')), path, file.Path, token); }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    throw new PatchFailure("FileDownloadFailed", Localization.Get(LocalizationID.UPStatusMessage354, file.Path) + ": " + ex.Message);
                }
                // The fresh copy is checked again; a size or hash mismatch fails the whole run.
                if (!Matches(path, file)) throw new PatchFailure("CorruptDownload", Localization.Get(LocalizationID.UPStatusMessage328, file.Path));
                Report(i + 1, changed.Count, file.Path, true);
            }
        }

        /// <summary>Deletes every file the manifest does not list, except ignored paths and the
        /// version file. False when a file could not be deleted.</summary>
        private bool DeleteObsoleteFiles(VersionInfo info, CancellationToken token)
        {
            Stage(PatchStage.DeletingObsoleteFiles);
            Log(Localization.Get(LocalizationID.UPStatusMessage26));
            // Keys compare ignoring case and by whole relative path, so an ignored entry protects
            // only a file with exactly that path; the version file, e.g. "App_version.data", is
            // always kept.
            var keep = new HashSet<string>(info.Files.Select(f => f.Path).Concat(info.IgnoredPaths), StringComparer.OrdinalIgnoreCase) { info.Name + PatchUtils.VersionFileSuffix };
            // Relative paths are turned to '\' separators so that paths found on any platform
            // match the manifest's form.
            var obsolete = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(directory, path).Replace('/', '\\')).Where(path => !keep.Contains(path)).ToList();
            if (obsolete.Count == 0)
            {
                Log(Localization.Get(LocalizationID.UPStatusMessage39));
                return true;
            }
            Log(Localization.Get(LocalizationID.UPStatusMessage314, obsolete.Count));
            bool complete = true;
            foreach (string path in obsolete)
            {
                token.ThrowIfCancellationRequested();
                Log(Localization.Get(LocalizationID.UPStatusMessage313, path));
                // A failed delete is logged and flagged and the rest go on; cancellation still
                // throws and ends the run as Cancelled before the version is written.
                try { File.Delete(LocalPath(path)); }
                catch (Exception ex)
                {
                    Log(Localization.Get(LocalizationID.UPStatusMessage356, path, ex.Message));
                    complete = false;
                }
            }
            return complete;
        }

        private async Task Download(Uri url, string path, string name, CancellationToken token)
        {
            // ResponseHeadersRead returns once headers arrive, so the body streams to disk in 80
            // KB chunks instead of being held in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A response without Content-Length gives no per-file progress, which also keeps
            // Report from dividing by zero.
            long length = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync(token);
            // File.Create truncates an existing file, so a failed download leaves only a partial
            // file behind.
            await using var output = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                done += read;
                if (length > 0) Report(done, length, name, false);
            }
        }

        /// <summary>
        /// Manifest paths use '\'; they are switched to the platform's separator before joining.
        /// </summary>
        private string LocalPath(string relative) => Path.Combine(directory, relative.Replace('\\', Path.DirectorySeparatorChar));

        private static bool Matches(string path, VersionItem file)
        {
            // The size test comes first so a file of the wrong length is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != file.FileSize) return false;
            using var stream = File.OpenRead(path);
            // ToHexString gives uppercase hex; comparing ignoring case lets lowercase manifest
            // hashes match.
            return string.Equals(Convert.ToHexString(MD5.HashData(stream)), file.Md5Hash, StringComparison.OrdinalIgnoreCase);
        }

        private void Stage(PatchStage stage) => listener?.PatchStageChanged(stage);

        private void Log(string text)
        {
            // The == true test also covers a null listener; the text is still built by the caller
            // even when logs are off.
            if (listener?.ReceiveLogs == true) listener.LogReceived(text);
        }

        private void Report(long done, long total, string name, bool overall)
        {
            if (listener?.ReceiveProgress != true) return;
            // Multiplying before dividing in long keeps precision, e.g. 3 of 8 bytes gives 300/8 =
            // 37.
            var progress = new OperationProgress((int)(100 * done / total), name);
            if (overall) listener.OverallProgressChanged(progress);
            else listener.ProgressChanged(progress);
        }
    }
}
