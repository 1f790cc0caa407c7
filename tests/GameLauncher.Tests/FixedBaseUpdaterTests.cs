/*
 * Tests FixedBaseUpdater against a local UpdateServer, with a fresh server and an empty temp game
 * folder for each test. Run points both manifests at the server's Live paths and records phase
 * messages. It can also call back on each progress report, which the cancellation test uses to
 * stop mid-run. Parallel runs are off because Localization keeps one process-wide language table
 * that the Polish test switches.
 */
using GameLauncher.Models.Patcher;
using GameLauncherCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class FixedBaseUpdaterTests : IDisposable
{
    private readonly UpdateServer server = new();
    /// <summary>
    /// The folder is named App; the assertions expect App_version.data and reject a manifest named
    /// Game with an App message.
    /// </summary>
    private readonly string game = Path.Combine(Directory.CreateTempSubdirectory().FullName, "App");
    private readonly List<string> phases = new();

    public void Dispose() => server.Dispose();

    /// <summary>
    /// The third argument true takes the place that Program fills with VerifyFilesAtLauncherStart.
    /// </summary>
    private Task<FixedBaseUpdater.Result> Run(bool checkOnly = false, bool forceRepair = false, CancellationToken token = default, Action? onProgress = null)
        => new FixedBaseUpdater(game, LauncherConfig.CURRENT_MAINAPP_EXECUTABLE,
                server.Url + string.Format(LauncherConfig.FixedBaseManifestPath, "Live"),
                server.Url + string.Format(LauncherConfig.ChainManifestPath, "Live"),
                onPhase: phases.Add, onProgress: (_, _) => onProgress?.Invoke())
            .RunAsync(checkOnly, forceRepair, true, token);

    private string Read(string path) => File.ReadAllText(Path.Combine(game, path));

    [Fact]
    public async Task Install_into_an_empty_folder_repairs_the_base_then_applies_the_chain()
    {
        // An empty folder has no version file; the test expects 1.1.0 files in the end, with
        // old.txt gone.
        server.Publish(upTo110: true);
        var result = await Run();
        Assert.Equal((FixedBaseUpdater.Outcome.Ready, "1.1.0"), (result.Status, result.Version));
        Assert.Equal("game 1.1.0", Read("BrideVan.exe"));
        Assert.Equal("added in 1.1.0", Read("Data/new.txt"));
        Assert.False(File.Exists(Path.Combine(game, "Data/old.txt")));
        Assert.Equal("1.1.0", Read("App_version.data"));
    }

    [Fact]
    public async Task Check_and_incremental_update_of_an_older_install()
    {
        server.Publish(upTo110: false);
        Assert.Equal(FixedBaseUpdater.Outcome.Ready, (await Run()).Status);
        // The manifests do not list this file; the last assertions require the update to leave it
        // alone.
        UpdateServer.Write(Path.Combine(game, "Screenshots", "mine.png"), "the user's own file");
        server.Publish(upTo110: true);
        Assert.Equal(FixedBaseUpdater.Outcome.UpdateAvailable, (await Run(checkOnly: true)).Status);

        Assert.Equal(FixedBaseUpdater.Outcome.Ready, (await Run()).Status);
        Assert.Contains("Downloading update 1.0.0 → 1.1.0...", phases);
        Assert.Equal("game 1.1.0", Read("BrideVan.exe"));
        Assert.False(File.Exists(Path.Combine(game, "Data/old.txt")));
        Assert.Equal("the user's own file", Read("Screenshots/mine.png"));
        // Once updated, a check must find nothing newer.
        Assert.Equal(FixedBaseUpdater.Outcome.Ready, (await Run(checkOnly: true)).Status);
    }

    [Fact]
    public async Task Forced_repair_restores_a_damaged_file()
    {
        server.Publish(upTo110: true);
        await Run();
        File.WriteAllText(Path.Combine(game, "BrideVan.exe"), "damaged");
        Assert.Equal(FixedBaseUpdater.Outcome.Ready, (await Run(forceRepair: true)).Status);
        Assert.Equal("game 1.1.0", Read("BrideVan.exe"));
    }

    [Fact]
    public async Task A_cancelled_update_is_completed_by_the_next_run()
    {
        server.Publish(upTo110: true);
        using var cancel = new CancellationTokenSource();
        // The token is cancelled at the first progress report; the next run, in the same folder,
        // must still reach 1.1.0.
        Assert.Equal(FixedBaseUpdater.Outcome.Cancelled, (await Run(token: cancel.Token, onProgress: cancel.Cancel)).Status);
        Assert.Equal(FixedBaseUpdater.Outcome.Ready, (await Run()).Status);
        Assert.Equal("game 1.1.0", Read("BrideVan.exe"));
    }

    [Fact]
    public async Task Broken_chains_and_foreign_manifests_fail_with_their_message()
    {
        server.Publish(upTo110: true);
        // The three cases run in order on one server: a missing patch file, a chain manifest
        // without patches, and a manifest named Game.
        File.Delete(server.PatchPath);
        var result = await Run();
        Assert.Equal(FixedBaseUpdater.Outcome.Failed, result.Status);
        Assert.Contains(Localization.Get(LocalizationID.UPStatusMessage339, "1.0.0 → 1.1.0"), result.Message);

        var chain = PatchUtils.GetVersionInfoFromPath(server.ChainManifestPath)!;
        // Rewriting the chain manifest with no patches must fail with the no-suitable-method text.
        chain.Patches.Clear();
        PatchUtils.SerializeVersionInfoToXML(chain, server.ChainManifestPath);
        result = await Run();
        Assert.Equal(FixedBaseUpdater.Outcome.Failed, result.Status);
        Assert.Contains(Localization.Get(LocalizationID.UPStatusMessage335), result.Message);

        server.Publish(upTo110: true, name: "Game");
        result = await Run();
        Assert.Equal((FixedBaseUpdater.Outcome.Failed, "The manifest does not contain App game files."), (result.Status, result.Message));
    }

    [Fact]
    public void Polish_lies_over_the_core_English()
    {
        // The Polish table leaves UPStatusMessage356 untranslated, yet the expected text is
        // English, not the id's name.
        Assert.True(LauncherLocalization.SetLanguage("pl_PL"));
        Assert.Equal("Pobieranie informacji o wersji...", Localization.Get(LocalizationID.UPStatusMessage46));
        Assert.Equal("Could not delete obsolete file a: b", Localization.Get(LocalizationID.UPStatusMessage356, "a", "b"));
        // An unknown code fails and leaves Polish in place.
        Assert.False(LauncherLocalization.SetLanguage("xx_XX"));
        Assert.Equal("Pobieranie informacji o wersji...", Localization.Get(LocalizationID.UPStatusMessage46));
        // Resetting to English matters because the language is shared by the later tests.
        Assert.True(LauncherLocalization.SetLanguage("en_US"));
        Assert.Equal("Fetching version info...", Localization.Get(LocalizationID.UPStatusMessage46));
    }
}
