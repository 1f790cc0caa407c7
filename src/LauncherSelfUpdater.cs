/*
 * Replaces the running launcher executable with a newer build described by a JSON manifest, then
 * starts the replacement. TryUpdateAsync fetches the manifest and compares its version with the
 * entry assembly's file version. It then streams the download into a .new file beside the
 * executable, checking size and SHA-256. Finally it renames the running file to .old, moves .new
 * into its place and starts it with --after-update and the current process id. In the started
 * process, WaitForPreviousProcess reads that id and waits for the old process to exit, and
 * CleanupPreviousUpdate then deletes the .old and .new leftovers; calling them in that order lets
 * the old file's lock go first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Models.Patcher
{
    /// <summary>
    /// Self-updates the launcher EXE. Loaded maps stay readable after a rename, so the running
    /// launcher is moved aside, replaced atomically, and restarted.
    /// </summary>
    public static class LauncherSelfUpdater
    {
        /// <summary>
        /// Passed to the restarted process followed by the old process id; WaitForPreviousProcess
        /// looks for this exact token.
        /// </summary>
        public const string AfterUpdateArgument = "--after-update";

        /// <summary>
        /// Every .old and .new path is built by appending a suffix to this path, so both leftovers
        /// sit in the executable's folder.
        /// </summary>
        public static string ExecutablePath => Environment.ProcessPath;

        public static Version CurrentVersion
        {
            get
            {
                var version = Assembly.GetEntryAssembly()
                    ?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                // A missing attribute or unparseable text yields 0.0.0, so any valid manifest
                // version above that counts as newer.
                return Version.TryParse(version, out var v) ? Normalize(v) : new Version(0, 0, 0);
            }
        }

        private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

        /// <summary>
        /// Removes old leftovers after an update. Retries briefly until the previous
        /// process has fully exited and its locks are released.
        /// </summary>
        public static void CleanupPreviousUpdate()
        {
            foreach (var suffix in new[] { ".old", ".new" })
            {
                var path = ExecutablePath + suffix;
                // Makes at most 20 attempts per suffix, sleeping 250 ms after each failed delete,
                // about five seconds in all. The loop stops as soon as the file is gone, and a
                // file still locked after that is left in place without an error.
                for (var i = 0; i < 20 && File.Exists(path); i++)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                        Thread.Sleep(250);
                    }
                }
            }
        }

        /// <summary>Waits for the launcher process that started this update to exit.</summary>
        public static void WaitForPreviousProcess(string[] args)
        {
            var index = Array.IndexOf(args, AfterUpdateArgument);
            // Needs the marker followed by an integer id. A missing marker, a marker in last
            // position or a non-numeric id means no wait.
            if (index < 0 || index + 1 >= args.Length || !int.TryParse(args[index + 1], out var pid))
            {
                return;
            }

            try
            {
                using var previous = Process.GetProcessById(pid);
                // Waits up to 15 seconds and ignores whether the process actually exited in that
                // time.
                previous.WaitForExit(15000);
            }
            catch
            {
                // Already exited or no access; continue.
            }
        }

        /// <summary>
        /// Shared by both requests; the manifest request adds its own 20-second limit on top of
        /// this timeout.
        /// </summary>
        private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };

        /// <summary>
        /// Property names are lowercase to match the JSON keys under System.Text.Json's default
        /// case-sensitive matching. A missing key leaves null or 0, which the validation below
        /// rejects.
        /// </summary>
        private sealed class Manifest
        {
            public string version { get; set; }
            public string file { get; set; }
            public long size { get; set; }
            public string sha256 { get; set; }
        }

        /// <summary>
        /// Checks the manifest and, when newer, downloads, verifies and swaps the EXE, then
        /// restarts into it. Returns false when up to date or the launcher is not a EXE.
        /// </summary>
        public static async Task<bool> TryUpdateAsync(
            string manifestUrl,
            Action<string> status,
            Action<int> progress,
            Action<string> log,
            CancellationToken token)
        {
            var exe = ExecutablePath;
            // Only an executable path ending in .exe is updated; anything else returns false
            // before any network call.
            if (string.IsNullOrEmpty(exe) ||
                !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Manifest manifest;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
                // Asks for an uncached response so a cached older manifest does not hide a newer
                // version.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(TimeSpan.FromSeconds(20));
                using var response = await http.SendAsync(request, cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    log?.Invoke("Launcher update manifest: HTTP " + (int)response.StatusCode);
                    return false;
                }

                var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                manifest = JsonSerializer.Deserialize<Manifest>(json);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                // Reached only when the caller's token is not cancelled. The 20-second timeout,
                // network errors and malformed JSON are logged and return false, while caller
                // cancellation propagates.
                log?.Invoke("Launcher update check failed: " + exception.Message);
                return false;
            }

            // sha256 must be 64 characters, the hex length of a 32-byte digest. Deserialize
            // returns null for a JSON null body, which is rejected here too.
            if (manifest == null ||
                !Version.TryParse(manifest.version, out var remote) ||
                string.IsNullOrWhiteSpace(manifest.file) ||
                manifest.size <= 0 ||
                manifest.sha256 == null ||
                manifest.sha256.Length != 64)
            {
                log?.Invoke("Launcher update manifest is invalid.");
                return false;
            }

            // Only a strictly newer normalized version proceeds; an equal or older one returns
            // false.
            if (Normalize(remote) <= CurrentVersion)
            {
                return false;
            }

            // A relative file name resolves against the manifest URL, so a manifest.json with file
            // Launcher.exe points to Launcher.exe in the same folder. An absolute URL in file
            // replaces the base entirely.
            var fileUri = new Uri(new Uri(manifestUrl), manifest.file);
            // Plain HTTP is accepted only for loopback hosts.
            if (fileUri.Scheme != Uri.UriSchemeHttps && !fileUri.IsLoopback)
            {
                log?.Invoke("Launcher update must use HTTPS.");
                return false;
            }

            var newPath = exe + ".new";
            var oldPath = exe + ".old";
            status?.Invoke("Updating launcher to " + manifest.version + "...");

            try
            {
                using var response = await http.GetAsync(
                        fileUri, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                using (var output = new FileStream(
                           newPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[1048576];
                    long total = 0;
                    int lastPercent = -1, read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)
                                   .ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // The size check runs before hashing and writing, so a body longer than
                        // the manifest size aborts at the chunk that exceeds it.
                        if (total > manifest.size)
                        {
                            throw new InvalidDataException("The downloaded launcher is larger than expected.");
                        }

                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Integer percent of the manifest size, reported only when it changes. For
                        // example, with size 2,000,000, 1,048,576 bytes gives 52.
                        var percent = (int)(100L * total / manifest.size);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress?.Invoke(percent);
                        }
                    }

                    // The total must match exactly, so a shorter body fails here, before the hash
                    // is compared.
                    if (total != manifest.size)
                    {
                        throw new InvalidDataException("The downloaded launcher is incomplete.");
                    }

                    // Convert.ToHexString yields uppercase, so the ignore-case comparison also
                    // accepts a lowercase manifest hash.
                    if (!string.Equals(
                            Convert.ToHexString(sha.GetHashAndReset()),
                            manifest.sha256,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The downloaded launcher failed verification.");
                    }
                }

                // The download stream and hash have been disposed by this point, so the .new file
                // is closed before it is moved.
                status?.Invoke("Restarting launcher...");
                // Copies the current file's Unix permission bits, execute included, onto the
                // download.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(newPath, File.GetUnixFileMode(exe));
                // Overwrites any .old left from an earlier run.
                File.Move(exe, oldPath, true); // loaded maps keep the old file readable
                try
                {
                    File.Move(newPath, exe);
                }
                catch
                {
                    // If the new file cannot take the original name, the old executable is moved
                    // back. The error then goes to the outer handler, which deletes .new.
                    File.Move(oldPath, exe, true);
                    throw;
                }

                // Starts the replaced file directly, passing the marker and this process id so the
                // new instance can wait for this one.
                var startInfo = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    ArgumentList = { AfterUpdateArgument, Environment.ProcessId.ToString() },
                };
                Process.Start(startInfo);
                // true means a new instance was started; this method does not end the current
                // process.
                return true;
            }
            catch (Exception exception)
            {
                try
                {
                    // Best-effort removal of a partial or rejected download; a failed delete is
                    // ignored.
                    if (File.Exists(newPath))
                    {
                        File.Delete(newPath);
                    }
                }
                catch
                {
                }

                // When the caller's token is cancelled, the exception is rethrown rather than
                // reported, whatever its type.
                if (token.IsCancellationRequested)
                {
                    throw;
                }

                // Any other failure is logged and reported, and false lets the caller carry on
                // with the current executable.
                log?.Invoke("Launcher update failed: " + exception.Message);
                status?.Invoke("Launcher update failed, continuing with the current version.");
                return false;
            }
        }
    }
}
