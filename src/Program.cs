/*
 * Console entry of the launcher: it settles any pending self-update, then parses the command. It
 * then tries to replace the launcher itself; when that does not happen, it runs the fixed-base
 * game updater and maps its result to the exit code.
 */
using System.Globalization;
using GameLauncher.Models.Patcher;

// GameLauncher [check|update|repair]. The self-updater restarts the launcher with only
// "--after-update PID", which is a plain start.
LauncherSelfUpdater.WaitForPreviousProcess(args);
LauncherSelfUpdater.CleanupPreviousUpdate();
// No arguments and a restart after self-update both mean "check".
string command = args.Length == 0 || args[0] == LauncherSelfUpdater.AfterUpdateArgument ? "check" : args[0];
if (command is not ("check" or "update" or "repair"))
{
    Console.WriteLine("Usage: GameLauncher [check|update|repair]");
    return 1;
}

// Lets a caller, such as the launcher tests, point the run at another server.
LauncherConfig.HOST_URL = Environment.GetEnvironmentVariable("LAUNCHER_HOST_URL") ?? LauncherConfig.HOST_URL;
// A culture name like "pl-PL" becomes "pl_PL".
LauncherLocalization.SetLanguage(CultureInfo.CurrentCulture.Name.Replace('-', '_'));
using var cancel = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive, so Ctrl+C only cancels the token and the run ends
// through its normal result.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };

try
{
    // True means a new launcher was started, so this process exits without updating the game.
    if (LauncherConfig.EnableLauncherSelfUpdate && await LauncherSelfUpdater.TryUpdateAsync(
            LauncherConfig.HOST_URL + LauncherConfig.LauncherUpdateManifestPath,
            Console.WriteLine, percent => Console.WriteLine("Launcher download: " + percent + "%"), Console.WriteLine, cancel.Token))
    {
        return 0;
    }
}
catch (OperationCanceledException)
{
    Console.WriteLine("Cancelled");
    return 1;
}

if (!LauncherConfig.EnableFixedBaseUpdates) return 0;
string environment = LauncherConfig.EnableBetaEnvironment ? "Beta" : "Live";
var updater = new FixedBaseUpdater(
    Path.Combine(AppContext.BaseDirectory, LauncherConfig.MAINAPP_SUBDIRECTORY),
    LauncherConfig.CURRENT_MAINAPP_EXECUTABLE,
    LauncherConfig.HOST_URL + string.Format(LauncherConfig.FixedBaseManifestPath, environment),
    LauncherConfig.HOST_URL + string.Format(LauncherConfig.ChainManifestPath, environment),
    onPhase: Console.WriteLine,
    onProgress: (progress, overall) => { if (overall) Console.WriteLine(progress.Percentage + "% " + progress.ProgressInfo); },
    onLog: Console.WriteLine);
var result = await updater.RunAsync(command == "check", command == "repair", LauncherConfig.VerifyFilesAtLauncherStart, cancel.Token);
Console.WriteLine(result.Status + " " + result.Version + " " + result.Message);
// A check that finds an update still exits with 0.
return result.Status is FixedBaseUpdater.Outcome.Ready or FixedBaseUpdater.Outcome.UpdateAvailable ? 0 : 1;
