/*
 * Runs the built launcher as a user would. Each test copies it into a fresh temp folder and starts
 * it as a child process with LAUNCHER_HOST_URL pointing at a local UpdateServer. It then checks
 * the files the launcher leaves. One test installs the game; the other serves a shell script as
 * the new launcher and checks the swap, the restart and the later cleanup.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

/// <summary>The built launcher, run as a user runs it, from a folder of its own.</summary>
public sealed class LauncherTests : IDisposable
{
    private readonly UpdateServer server = new();

    public void Dispose() => server.Dispose();

    /// <summary>Copies the built launcher to a new folder, its apphost renamed GameLauncher.exe.</summary>
    private static string CopyLauncher()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "GameLauncher*"))
        {
            string name = Path.GetFileName(file);
            // Test assemblies are skipped; an apphost without an extension is renamed so Start
            // finds GameLauncher.exe on every platform.
            if (!name.StartsWith("GameLauncher.Tests")) File.Copy(file, Path.Combine(folder, name == "GameLauncher" ? "GameLauncher.exe" : name));
        }
        return folder;
    }

    private static Process Start(string folder, string hostUrl, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(folder, "GameLauncher.exe")) { RedirectStandardOutput = true, Environment = { ["LAUNCHER_HOST_URL"] = hostUrl } };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Reading stdout to its end before waiting keeps the child from blocking on a full pipe;
        // the wait is capped at 60 s.
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return process;
    }

    [Fact]
    public void Update_installs_the_game_beside_the_launcher()
    {
        server.Publish(upTo110: true);
        string folder = CopyLauncher();
        using var process = Start(folder, server.Url, "update");
        Assert.Equal(0, process.ExitCode);
        Assert.Equal("game 1.1.0", File.ReadAllText(Path.Combine(folder, "App", "BrideVan.exe")));
    }

    [Fact]
    public async Task Self_update_swaps_and_restarts_the_launcher_then_cleans_up()
    {
        // The served "launcher" is a script that writes its arguments to ran.txt beside itself.
        string folder = CopyLauncher(), script = "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/ran.txt\"\n";
        UpdateServer.Write(Path.Combine(server.Root, "Launcher", "Update", "new.sh"), script);
        string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(script)));
        // size uses script.Length, which equals the byte count only because the script is ASCII.
        UpdateServer.Write(Path.Combine(server.Root, "Launcher", "Update", "launcher.json"),
            $"{{\"version\":\"99.0.0\",\"file\":\"new.sh\",\"size\":{script.Length},\"sha256\":\"{sha}\"}}");
        using var process = Start(folder, server.Url);
        Assert.Equal(0, process.ExitCode);
        Assert.Equal(script, File.ReadAllText(Path.Combine(folder, "GameLauncher.exe")));
        string ran = Path.Combine(folder, "ran.txt");
        // The restarted launcher runs on its own, so the test polls up to 100 × 100 ms = 10 s for
        // its output.
        for (int i = 0; i < 100 && !File.Exists(ran); i++) await Task.Delay(100);
        Assert.Equal("--after-update " + process.Id, File.ReadAllText(ran).Trim());

        string next = CopyLauncher();
        File.WriteAllText(Path.Combine(next, "GameLauncher.exe.old"), "left by an update");
        // The host path has nothing published under it; the leftover .old file must be gone after
        // this start.
        using var restarted = Start(next, server.Url + "nothing/", "--after-update", process.Id.ToString());
        Assert.False(File.Exists(Path.Combine(next, "GameLauncher.exe.old")));
    }
}
