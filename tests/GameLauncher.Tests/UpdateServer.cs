/*
 * Test HTTP fixture that picks a free loopback port and serves a temporary directory over HTTP. It
 * also writes base and chain version manifests and a patch zip into that directory for a launcher
 * under test to download. The constructor starts a background request loop. Publish fills the
 * directory before clients fetch anything, and Dispose closes the listener, which ends the loop.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using GameLauncher.Models.Patcher;
using GameLauncherCore;

/// <summary>
/// The launcher's web host for the tests: serves the files under Root on 127.0.0.1 at a free port,
/// and publishes a base version 1.0.0 and a chain up to 1.1.0 at LauncherConfig's manifest paths.
/// </summary>
sealed class UpdateServer : IDisposable
{
    /// <summary>
    /// BrideVan.exe differs between the two sets, and each set has one file the other lacks, so
    /// moving from 1.0.0 to 1.1.0 changes, adds and drops files.
    /// </summary>
    public static readonly Dictionary<string, string> V100 = new() { ["BrideVan.exe"] = "game 1.0.0", [@"Data\old.txt"] = "only in 1.0.0" };
    public static readonly Dictionary<string, string> V110 = new() { ["BrideVan.exe"] = "game 1.1.0", [@"Data\new.txt"] = "added in 1.1.0" };
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    public readonly string Url;
    private readonly HttpListener listener = new();

    public UpdateServer()
    {
        // Port 0 makes the OS assign a free port; the probe is stopped right away so HttpListener
        // can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // The task is discarded, so the loop runs in the background until the listener closes.
        _ = Serve();
    }

    public string BaseManifestPath => Path.Combine(Root, string.Format(LauncherConfig.FixedBaseManifestPath, "Live"));
    public string ChainManifestPath => Path.Combine(Root, string.Format(LauncherConfig.ChainManifestPath, "Live"));
    public string PatchPath => Path.Combine(Root, "patches", "1.0.0-1.1.0.zip");

    /// <summary>Publishes the base 1.0.0 and a chain whose head is 1.1.0 (with its patch) or 1.0.0.</summary>
    public void Publish(bool upTo110, string name = "App")
    {
        // Backslashes in the keys become forward slashes, so each file lands in a subfolder and
        // its relative path matches the URL the launcher builds from FilesUrl.
        foreach (var file in V100) Write(Path.Combine(Root, "files", file.Key.Replace('\\', '/')), file.Value);
        Save(Manifest(name, "1.0.0", V100, basis => basis.FilesUrl = Url + "files/"), BaseManifestPath);
        if (!upTo110)
        {
            // Without 1.1.0, the chain head is a copy of the base with no patches, so the chain
            // reports no update.
            Save(Manifest(name, "1.0.0", V100, _ => { }), ChainManifestPath);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(PatchPath)!);
        // The zip holds the full 1.1.0 contents; Data/old.txt is absent, so only the manifest diff
        // can tell a client to remove it.
        using (var zip = ZipFile.Open(PatchPath, ZipArchiveMode.Create))
            foreach (var file in V110)
                using (var writer = new StreamWriter(zip.CreateEntry(file.Key.Replace('\\', '/')).Open())) writer.Write(file.Value);
        Save(Manifest(name, "1.1.0", V110, chain => chain.Patches.Add(new PatchInfo { From = new("1.0.0"), To = new("1.1.0"), Url = Url + "patches/1.0.0-1.1.0.zip" })), ChainManifestPath);
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static VersionInfo Manifest(string name, string version, Dictionary<string, string> files, Action<VersionInfo> fill)
    {
        var info = new VersionInfo { Name = name, Version = new VersionCode(version) };
        foreach (var file in files)
            info.Files.Add(new VersionItem { Path = file.Key, FileSize = file.Value.Length, Md5Hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(file.Value))) });
        fill(info);
        return info;
    }

    private static void Save(VersionInfo info, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        PatchUtils.SerializeVersionInfoToXML(info, path);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and returning here is how
            // the loop stops.
            try { context = await listener.GetContextAsync(); } catch { return; }
            // For example, /patches/1.0.0-1.1.0.zip maps to Root/patches/1.0.0-1.1.0.zip.
            string path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
