/*
 * Holds static, writable launcher settings: server URLs, manifest paths, the game executable and
 * feature and verification switches.
 */
namespace GameLauncher.Models.Patcher
{
    public static class LauncherConfig
    {
        /// <summary>
        /// Base address of the launcher host. The relative manifest paths below are presumably
        /// resolved against it.
        /// </summary>
        public static string HOST_URL = "https://launcher.example/Launcher/";
        public static string WORDPRESS_NEWS_URL = "https://launcher.example/wp-json/wp/v2/posts?per_page=20&_embed=1&orderby=date&order=desc";
        public static string WORDPRESS_ANNOUNCEMENT_URL = "https://launcher.example/wp-json/sv/v1/launcher-announcement";

        public static bool EnableFixedBaseUpdates = true;
        public static bool EnableLauncherSelfUpdate = true;
        public static string LauncherUpdateManifestPath = "Launcher/Update/launcher.json";
        /// <summary>
        /// {0} is a format placeholder. The base manifest and the chain manifest share the same
        /// folder pattern and differ only in file name.
        /// </summary>
        public static string FixedBaseManifestPath = "App/{0}/Game/BaseVersionInfo.info";
        public static string ChainManifestPath = "App/{0}/Game/VersionInfo.info";
        public static string MAINAPP_SUBDIRECTORY = "App";
        public static string CURRENT_MAINAPP_EXECUTABLE = "BrideVan.exe";
        public static string GlobalCustomLaunchArguments = "";
        public static bool EnableBetaEnvironment = false;
        public static bool ShowServerStatus = true;
        /// <summary>
        /// Verification can run when the launcher starts and, separately, when the app starts.
        /// </summary>
        public static bool VerifyFilesAtLauncherStart = true;
        public static bool VerifyFilesAtAppStart = false;
        public static bool AllowMultiplesInstances = false;
        public static int CheckForUpdatesInterval = 60;
        public static bool PlaySlideShowOnStart = true;
        public static int SlideShowInterval = 12;
    }
}
