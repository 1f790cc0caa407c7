/*
 * Maps each text id to a string of the current language and formats it on request. English is
 * built in, and catalogue holds the tables SetLanguage can switch to. current is one process-wide
 * table that Get reads, so a change by either setter shows in every later Get on any thread. When
 * current lacks an id, Get falls back to the id's enum name, never to English.
 */
namespace GameLauncherCore
{
    /// <summary>The ids of every text the launcher or the patch engine shows.</summary>
    public enum LocalizationID
    {
        /// <summary>
        /// Members take implicit numbers from their position, so inserting one in the middle
        /// renumbers every id after it; lookups here go by member, so only stored numeric values
        /// would notice.
        /// </summary>
        UPWindowStatusButtons1A, UPWindowStatusButtons1B, UPWindowStatusButtons2A, UPWindowStatusButtons2B,
        UPWindowStatusButtons3, UPWindowStatusButtons4, UPWindowStatusButtons5, UPWindowStatusButtons6,
        UPWindowStatusButtons7, UPWindowRegionVersion1, UPWindowRegionVersion2, PanelTitleMyAccount,
        PanelTitleForum, SidebarButton1, SidebarButton2, SidebarFilter1, SidebarFilter2, SidebarFilter3,
        SidebarFilter4, SidebarFilter5, SidebarFilter6, SidebarFilter7, SidebarSearch, DetailsButtonWebsite,
        DetailsButtonChangelog, DetailsButtonEnv, DetailsNoNews, PanelTitleSettings, SettingsTabLauncher,
        SettingsTabPatching, SettingsTabInformation, SettingsPanelSettingsTitle, SettingsLanguageTitle,
        SettingsPanelGameAppTitle, SettingsRadioKeepOpen, SettingsRadioMinimize, SettingsRadioClose,
        SettingsPanelPatchingTitle, SettingsPanelDefaultPathLabel, SettingsPanelDefaultPathTitleCUS,
        SettingsUseDefaultPath, SettingsChangeDefaultPath, SettingsPanelInfoTitle, SettingsDownload,
        SettingsLink1, SettingsLink2, SettingsContextMenu1, SettingsContextMenu2, SettingsContextMenu3,
        SettingsContextMenu4, SettingsContextMenu5, SettingsPanelSettings1, SettingsPanelSettings2,
        SettingsPanelSettings3, SettingsPanelSettings5, SettingsPanelSettings6, SettingsPanelSettings7,
        SettingsPanelSettings8, CMErrorReportTitle, CMErrorReportButtons, UPStatusMessage1, UPStatusMessage10,
        UPStatusMessage15, UPStatusMessage19, UPStatusMessage20, UPStatusMessage21, UPStatusMessage22,
        UPStatusMessage23, UPStatusMessage24, UPStatusMessage25, UPStatusMessage26, UPStatusMessage31,
        UPStatusMessage300, UPStatusMessage301, UPStatusMessage302, UPStatusMessage303, UPStatusMessage304,
        UPStatusMessage305, UPStatusMessage306, UPStatusMessage307, UPStatusMessage308, UPStatusMessage309,
        UPStatusMessage31x, UPStatusMessage31a, UPStatusMessage31y, UPStatusMessage312, UPStatusMessage313,
        UPStatusMessage314, UPStatusMessage315, UPStatusMessage316, UPStatusMessage317, UPStatusMessage318,
        UPStatusMessage319, UPStatusMessage320, UPStatusMessage321, UPStatusMessage322, UPStatusMessage323,
        UPStatusMessage324, UPStatusMessage325, UPStatusMessage326, UPStatusMessage327, UPStatusMessage328,
        UPStatusMessage329, UPStatusMessage32, UPStatusMessage330, UPStatusMessage331, UPStatusMessage332,
        UPStatusMessage333, UPStatusMessage334, UPStatusMessage335, UPStatusMessage337, UPStatusMessage338,
        UPStatusMessage339, UPStatusMessage340, UPStatusMessage341, UPStatusMessage342, UPStatusMessage344,
        UPStatusMessage345, UPStatusMessage347, UPStatusMessage348, UPStatusMessage349, UPStatusMessage350,
        UPStatusMessage351, UPStatusMessage352, UPStatusMessage353, UPStatusMessage354, UPStatusMessage355,
        UPStatusMessage36, UPStatusMessage37, UPStatusMessage38, UPStatusMessage39, UPStatusMessage40,
        UPStatusMessage41, UPStatusMessage42, UPStatusMessage43, UPStatusMessage44, UPStatusMessage45,
        UPStatusMessage46, UPStatusMessage47, UPStatusMessage48, UPStatusMessage49, UPStatusMessage50,
        UPStatusMessage51, UPStatusMessage52, UPStatusMessage53, UPStatusMessage54, UPStatusMessage55,
        UPStatusMessage56, UPStatusMessage57,
        UPStatusMessage356,
    }

    /// <summary>
    /// The current language's texts. English is built in; a text with no entry shows its id's name.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Holds only the ids the patch engine uses; while English is current any other id shows
        /// its name, e.g. Get(UPStatusMessage1) returns "UPStatusMessage1".
        /// </summary>
        private static readonly Dictionary<LocalizationID, string> english = new()
        {
            [LocalizationID.UPStatusMessage19] = "Applying incremental patch",
            [LocalizationID.UPStatusMessage21] = "Applying repair patch",
            [LocalizationID.UPStatusMessage25] = "Checking new and changed files...",
            [LocalizationID.UPStatusMessage26] = "Checking obsolete files...",
            [LocalizationID.UPStatusMessage31] = "Operation cancelled...",
            [LocalizationID.UPStatusMessage39] = "No obsolete files...",
            [LocalizationID.UPStatusMessage41] = "Update finished in {0} s...",
            [LocalizationID.UPStatusMessage46] = "Fetching version info...",
            [LocalizationID.UPStatusMessage312] = "Extracting patch {0}...",
            [LocalizationID.UPStatusMessage313] = "Deleting {0}",
            [LocalizationID.UPStatusMessage314] = "Deleting {0} obsolete files...",
            [LocalizationID.UPStatusMessage316] = "Downloading patch: {0}...",
            [LocalizationID.UPStatusMessage317] = "Downloading {0} new or changed files...",
            [LocalizationID.UPStatusMessage319] = "{0}/{1} Downloading: {2} ({3} MB)",
            [LocalizationID.UPStatusMessage328] = "ERROR: downloaded file {0} is corrupt",
            [LocalizationID.UPStatusMessage335] = "ERROR: no suitable patch method found",
            [LocalizationID.UPStatusMessage339] = "ERROR: couldn't download patch {0}",
            [LocalizationID.UPStatusMessage349] = "ERROR: couldn't download version info",
            [LocalizationID.UPStatusMessage351] = "ERROR: version info is invalid",
            [LocalizationID.UPStatusMessage354] = "ERROR: couldn't download {0}",
            [LocalizationID.UPStatusMessage356] = "Could not delete obsolete file {0}: {1}",
        };

        /// <summary>
        /// Keyed by codes with an underscore, such as "en_US"; only English is registered here.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<LocalizationID, string>> catalogue = new() { ["en_US"] = english };
        /// <summary>
        /// Starts as English, so Get works before either setter is called.
        /// </summary>
        private static Dictionary<LocalizationID, string> current = english;

        /// <summary>Loads a catalogue language; an unknown code returns false and changes nothing.</summary>
        public static bool SetLanguage(string language)
        {
            // The default string comparer is exact and case-sensitive, so "en-US" or "EN_US" is
            // not found.
            if (!catalogue.TryGetValue(language, out var strings)) return false;
            current = strings;
            return true;
        }

        /// <summary>Makes the given table the current language.</summary>
        public static bool SetStrings(Dictionary<LocalizationID, string> strings, string language)
        {
            // The table replaces the current one wholesale, so an id it lacks shows its name
            // rather than English; the dictionary is stored, not copied, so later edits to it show
            // in Get.
            current = strings;
            return true;
        }

        /// <summary>The current text of an id, formatted only when arguments are given.</summary>
        public static string Get(LocalizationID id, params object[] args)
        {
            string text = current.TryGetValue(id, out var value) ? value : id.ToString();
            // Without arguments a text with braces comes back as stored; with them, e.g.
            // Get(UPStatusMessage41, "12.5"), it gives "Update finished in 12.5 s...", and a text
            // with a malformed placeholder throws FormatException.
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
