/*
 * Builds a Polish string table on top of the shared localization system in GameLauncherCore and
 * passes every other language straight to it. For any language code other than pl_PL, SetLanguage
 * only forwards to Localization.SetLanguage. For pl_PL it first loads en_US, reads the text of
 * every LocalizationID through Localization.Get, overlays the entries from the polish map, and
 * hands the merged table to Localization.SetStrings under the pl_PL code. Ids with no Polish entry
 * therefore show the en_US text. The polish map is static read-only state, and each Polish load
 * reads it without changing it.
 */
using GameLauncherCore;
using System;
using System.Collections.Generic;

namespace GameLauncher.Models.Patcher
{
    /// <summary>
    /// Launcher-side localization. The updater/login code inside GameLauncherCore calls
    /// Localization.Get() for its status messages, so we extend the shared localization
    /// system instead of replacing it:
    ///  - English falls back to GameLauncherCore's built-in English defaults;
    ///  - Polish overrides where these view models use catalogue strings, and falls back to
    ///    the built-in English defaults wherever no Polish entry exists.
    /// </summary>
    internal static class LauncherLocalization
    {
        /// <summary>
        /// Holds Polish text keyed by LocalizationID. Only these ids get translated; every id left
        /// out keeps the en_US text copied in SetLanguage. The initializer uses indexer assignment,
        /// so a repeated key would not throw but would keep the later value. Placeholders are
        /// positional, so each index must match the position of the argument the caller passes.
        /// UPStatusMessage333 puts {1} before {0}, which changes the word order without changing
        /// which argument each index refers to. Formatted with EU and 1.2.0 as arguments 0 and 1,
        /// UPWindowRegionVersion1 reads Region: EU | Wersja: 1.2.0.
        /// </summary>
        private static readonly Dictionary<LocalizationID, string> polish = new()
        {
            // Sidebar
            [LocalizationID.UPWindowStatusButtons1A] = "Graj",
            [LocalizationID.UPWindowStatusButtons1B] = "Ponów",
            [LocalizationID.UPWindowStatusButtons2A] = "Pobieranie aktualizacji...",
            [LocalizationID.UPWindowStatusButtons2B] = "Pobieranie",
            [LocalizationID.UPWindowStatusButtons3] = "Aktualizowanie...",
            [LocalizationID.UPWindowStatusButtons4] = "Sprawdzanie...",
            [LocalizationID.UPWindowStatusButtons5] = "Aktualizuj",
            [LocalizationID.UPWindowStatusButtons6] = "Zainstaluj",
            [LocalizationID.UPWindowStatusButtons7] = "Otwórz",
            [LocalizationID.UPWindowRegionVersion1] = "Region: {0} | Wersja: {1}",
            [LocalizationID.UPWindowRegionVersion2] = "Wersja: {0}",
            [LocalizationID.PanelTitleMyAccount] = "Moje konto",
            [LocalizationID.PanelTitleForum] = "Forum",
            // Game list
            [LocalizationID.SidebarButton1] = "WSZYSTKIE GRY",
            [LocalizationID.SidebarButton2] = "ULUBIONE",
            [LocalizationID.SidebarFilter1] = "Wszystkie gry",
            [LocalizationID.SidebarFilter2] = "Darmowe",
            [LocalizationID.SidebarFilter3] = "Wieloosobowe",
            [LocalizationID.SidebarFilter4] = "Mobilne",
            [LocalizationID.SidebarFilter5] = "MacOS",
            [LocalizationID.SidebarFilter6] = "Zainstalowane",
            [LocalizationID.SidebarFilter7] = "Ulubione",
            [LocalizationID.SidebarSearch] = "Szukaj...",
            [LocalizationID.DetailsButtonWebsite] = "🔗 Strona WWW",
            [LocalizationID.DetailsButtonChangelog] = "📝 Lista zmian",
            [LocalizationID.DetailsButtonEnv] = "ŚRODOWISKO",
            [LocalizationID.DetailsNoNews] = "Brak aktualności",
            // Settings - menu
            [LocalizationID.PanelTitleSettings] = "Ustawienia",
            [LocalizationID.SettingsTabLauncher] = "Launcher",
            [LocalizationID.SettingsTabPatching] = "Pobieranie",
            [LocalizationID.SettingsTabInformation] = "Informacje",
            // Settings - launcher tab
            [LocalizationID.SettingsPanelSettingsTitle] = "Ustawienia launchera",
            [LocalizationID.SettingsLanguageTitle] = "Język interfejsu",
            [LocalizationID.SettingsPanelGameAppTitle] = "Po uruchomieniu gry",
            [LocalizationID.SettingsRadioKeepOpen] = "Pozostaw launcher otwarty",
            [LocalizationID.SettingsRadioMinimize] = "Zminimalizuj launcher",
            [LocalizationID.SettingsRadioClose] = "Zamknij launcher",
            // Settings - patching tab
            [LocalizationID.SettingsPanelPatchingTitle] = "Ustawienia pobierania",
            [LocalizationID.SettingsPanelDefaultPathLabel] = "Domyślna lokalizacja instalacji",
            [LocalizationID.SettingsPanelDefaultPathTitleCUS] = "Własna lokalizacja instalacji",
            [LocalizationID.SettingsUseDefaultPath] = "Użyj domyślnej lokalizacji instalacji",
            [LocalizationID.SettingsChangeDefaultPath] = "Zmień lokalizację",
            // Settings - info tab
            [LocalizationID.SettingsPanelInfoTitle] = "O launcherze",
            [LocalizationID.SettingsDownload] = "Pobierz Game Launcher",
            [LocalizationID.SettingsLink1] = "REGULAMIN",
            [LocalizationID.SettingsLink2] = "POLITYKA PRYWATNOŚCI",
            // Settings - context menu
            [LocalizationID.SettingsContextMenu1] = "Napraw",
            [LocalizationID.SettingsContextMenu2] = "Pokaż w Eksploratorze",
            [LocalizationID.SettingsContextMenu3] = "Ustawienia gry",
            [LocalizationID.SettingsContextMenu4] = "Ustawienia launchera",
            [LocalizationID.SettingsContextMenu5] = "Odinstaluj",
            // Settings - panel settings
            [LocalizationID.SettingsPanelSettings1] = "Lokalizacja instalacji",
            [LocalizationID.SettingsPanelSettings2] = "Włącz automatyczne aktualizacje",
            [LocalizationID.SettingsPanelSettings3] = "Użyj dodatkowych parametrów uruchamiania",
            [LocalizationID.SettingsPanelSettings5] = "Zainstalowano",
            [LocalizationID.SettingsPanelSettings6] = "Czy na pewno chcesz odinstalować {0}? Wszystkie pliki gry zostaną usunięte.",
            [LocalizationID.SettingsPanelSettings7] = "Tak, odinstaluj",
            [LocalizationID.SettingsPanelSettings8] = "Nie",
            // Error reporter
            [LocalizationID.CMErrorReportTitle] = "Nie udało się pobrać aktualności",
            [LocalizationID.CMErrorReportButtons] = "Odśwież",
            // Manual updater messages, used via Localization.Get(msgID, arg) in the core
            [LocalizationID.UPStatusMessage1] = "Pobrano wszystkie pliki w {0} s",
            [LocalizationID.UPStatusMessage10] = "Utworzono wszystkie poprawki w {0} s...",
            [LocalizationID.UPStatusMessage15] = "{0}/{1} Aktualny plik: {2}",
            [LocalizationID.UPStatusMessage19] = "Stosowanie poprawki przyrostowej",
            [LocalizationID.UPStatusMessage20] = "Stosowanie poprawki instalacyjnej",
            [LocalizationID.UPStatusMessage21] = "Stosowanie poprawki naprawczej",
            [LocalizationID.UPStatusMessage22] = "Gra jest aktualna...",
            [LocalizationID.UPStatusMessage23] = "Obliczanie różnic dla {0}",
            [LocalizationID.UPStatusMessage24] = "Sprawdzanie plików do pobrania...",
            [LocalizationID.UPStatusMessage25] = "Sprawdzanie nowych i zmienionych plików...",
            [LocalizationID.UPStatusMessage26] = "Sprawdzanie nieaktualnych plików...",
            [LocalizationID.UPStatusMessage31] = "Operacja anulowana...",
            [LocalizationID.UPStatusMessage300] = "Sprawdzanie aktualizacji...",
            [LocalizationID.UPStatusMessage301] = "Sprawdzanie aktualności plików...",
            [LocalizationID.UPStatusMessage302] = "Kompresowanie plików do folderu docelowego...",
            [LocalizationID.UPStatusMessage303] = "Kompresowanie poprawki do jednego pliku...",
            [LocalizationID.UPStatusMessage304] = "Kompresowanie {0} do {1}",
            [LocalizationID.UPStatusMessage305] = "Kompresowanie zakończone w {0} s",
            [LocalizationID.UPStatusMessage306] = "Stopień kompresji: {0}%",
            [LocalizationID.UPStatusMessage307] = "Kopiowanie {0} do poprawki",
            [LocalizationID.UPStatusMessage308] = "Tworzenie poprawki przyrostowej...",
            [LocalizationID.UPStatusMessage309] = "Tworzenie poprawki przyrostowej: {0}",
            [LocalizationID.UPStatusMessage31x] = "Tworzenie poprawki instalacyjnej...",
            [LocalizationID.UPStatusMessage31a] = "Tworzenie poprawki naprawczej...",
            [LocalizationID.UPStatusMessage31y] = "{0}/{1} Tworzenie: {2}",
            [LocalizationID.UPStatusMessage312] = "Rozpakowywanie poprawki {0}...",
            [LocalizationID.UPStatusMessage313] = "Usuwanie {0}",
            [LocalizationID.UPStatusMessage314] = "Usuwanie {0} nieaktualnych plików...",
            [LocalizationID.UPStatusMessage315] = "Gotowe",
            [LocalizationID.UPStatusMessage316] = "Pobieranie poprawki: {0}...",
            [LocalizationID.UPStatusMessage317] = "Pobieranie {0} nowych lub zmienionych plików...",
            [LocalizationID.UPStatusMessage318] = "Pobieranie {0}: {1}/{2} MB ({3})",
            [LocalizationID.UPStatusMessage319] = "{0}/{1} Pobieranie: {2} ({3} MB)",
            [LocalizationID.UPStatusMessage320] = "BŁĄD: brak dostępu do {0}; uruchom aktualizator jako administrator",
            [LocalizationID.UPStatusMessage321] = "BŁĄD: działa już inna instancja {0}",
            [LocalizationID.UPStatusMessage322] = "BŁĄD: nie udało się pobrać informacji o poprawce dla {0}",
            [LocalizationID.UPStatusMessage323] = "BŁĄD: nie udało się odczytać linków pobierania z {0}",
            [LocalizationID.UPStatusMessage324] = "BŁĄD: nie znaleziono pliku poprawki dla {0}",
            [LocalizationID.UPStatusMessage325] = "BŁĄD: folder {0} jest pusty",
            [LocalizationID.UPStatusMessage326] = "BŁĄD: folder {0} nie jest pusty",
            [LocalizationID.UPStatusMessage327] = "BŁĄD: brak folderu {0}",
            [LocalizationID.UPStatusMessage328] = "BŁĄD: pobrany plik {0} jest uszkodzony",
            [LocalizationID.UPStatusMessage329] = "BŁĄD: link {0} ma nieprawidłowy format [Ścieżka URL]",
            [LocalizationID.UPStatusMessage32] = "BŁĄD: pliki nadal nie są aktualne po zastosowaniu poprawki",
            [LocalizationID.UPStatusMessage330] = "BŁĄD: plik {0} nie istnieje na serwerze",
            [LocalizationID.UPStatusMessage331] = "BŁĄD: plik {0} na serwerze jest nieprawidłowy",
            [LocalizationID.UPStatusMessage332] = "BŁĄD: brak pliku {0}",
            [LocalizationID.UPStatusMessage333] = "BŁĄD: za mało miejsca w {1}; potrzeba co najmniej {0}",
            [LocalizationID.UPStatusMessage334] = "BŁĄD: nieprawidłowe informacje o poprawce dla {0}",
            [LocalizationID.UPStatusMessage335] = "BŁĄD: nie znaleziono odpowiedniej metody aktualizacji",
            [LocalizationID.UPStatusMessage337] = "BŁĄD: nie udało się sprawdzić informacji o poprawce",
            [LocalizationID.UPStatusMessage338] = "BŁĄD: brak informacji o poprawce pod adresem {0}",
            [LocalizationID.UPStatusMessage339] = "BŁĄD: nie udało się pobrać poprawki {0}",
            [LocalizationID.UPStatusMessage340] = "BŁĄD: poprzednia wersja ({0}) nie jest starsza niż obecna ({1})",
            [LocalizationID.UPStatusMessage341] = "BŁĄD: nie udało się odczytać informacji o projekcie z {0}",
            [LocalizationID.UPStatusMessage342] = "BŁĄD: informacje o projekcie są nieaktualne. Utwórz projekt tymczasowy i porównaj plik Settings.xml, w tym atrybut Surum.",
            [LocalizationID.UPStatusMessage344] = "BŁĄD: brak programu aktualizacji launchera",
            [LocalizationID.UPStatusMessage345] = "BŁĄD: serwery są w trakcie konserwacji",
            [LocalizationID.UPStatusMessage347] = "BŁĄD: kod wersji '{0}' jest nieprawidłowy",
            [LocalizationID.UPStatusMessage348] = "BŁĄD: nie udało się odczytać informacji o wersji z {0}",
            [LocalizationID.UPStatusMessage349] = "BŁĄD: nie udało się pobrać informacji o wersji",
            [LocalizationID.UPStatusMessage350] = "BŁĄD: nie udało się zweryfikować informacji o wersji",
            [LocalizationID.UPStatusMessage351] = "BŁĄD: informacje o wersji są nieprawidłowe",
            [LocalizationID.UPStatusMessage352] = "BŁĄD: {0} nie może być puste",
            [LocalizationID.UPStatusMessage353] = "BŁĄD: {0} zawiera niedozwolone znaki",
            [LocalizationID.UPStatusMessage354] = "BŁĄD: nie udało się pobrać {0}",
            [LocalizationID.UPStatusMessage355] = "BŁĄD: {0} nie istnieje",
            [LocalizationID.UPStatusMessage36] = "Tworzenie listy plików kompilacji...",
            [LocalizationID.UPStatusMessage37] = "Pobrano informacje o wersji XML",
            [LocalizationID.UPStatusMessage38] = "Utworzono poprawkę przyrostową w {0} s...",
            [LocalizationID.UPStatusMessage39] = "Brak nieaktualnych plików...",
            [LocalizationID.UPStatusMessage40] = "Zastosowano poprawkę w {0} s...",
            [LocalizationID.UPStatusMessage41] = "Aktualizacja zakończona w {0} s...",
            [LocalizationID.UPStatusMessage42] = "Utworzono poprawkę w {0} s...",
            [LocalizationID.UPStatusMessage43] = "Preferowana metoda aktualizacji {0}: {1}",
            [LocalizationID.UPStatusMessage44] = "Oczekiwanie na aktualizację launchera...",
            [LocalizationID.UPStatusMessage45] = "Zmiana nazw {0} plików lub folderów...",
            [LocalizationID.UPStatusMessage46] = "Pobieranie informacji o wersji...",
            [LocalizationID.UPStatusMessage47] = "Niektóre pliki nadal są nieaktualne; szukanie rozwiązania...",
            [LocalizationID.UPStatusMessage48] = "Dostępna jest nowa wersja",
            [LocalizationID.UPStatusMessage49] = "Aktualizowanie {0}",
            [LocalizationID.UPStatusMessage50] = "Aktualizowanie {0} plików...",
            [LocalizationID.UPStatusMessage51] = "Aktualizowanie {0} plików w {1}...",
            [LocalizationID.UPStatusMessage52] = "{0}/{1} Aktualizowanie: {2}",
            [LocalizationID.UPStatusMessage53] = "Zapisywanie informacji o poprawce do XML...",
            [LocalizationID.UPStatusMessage54] = "Zapisywanie informacji o wersji do XML...",
            [LocalizationID.UPStatusMessage55] = "Pobrano {0} w {1} s",
            [LocalizationID.UPStatusMessage56] = "Zaktualizowano linki pobierania: {0}/{1}",
            [LocalizationID.UPStatusMessage57] = "Zaktualizowano pliki: {0}/{1}",
        };

        /// <summary>Loads the catalogue language as usual and lays Polish translations over the
        /// English defaults so the launcher view models see Polish for shared messages.</summary>
        internal static bool SetLanguage(string language)
        {
            // The match is exact and case-sensitive, so pl-PL or PL_pl fall through to the core
            // unchanged, along with every other code, null included.
            if (language != "pl_PL")
            {
                // Returns the core's result as is. The polish map plays no part here, so Polish
                // text reaches the UI only through the branch below.
                return Localization.SetLanguage(language);
            }

            // Loading en_US first is what makes the Get calls below return English. Without it,
            // switching to Polish from another language would copy that language's text into every
            // id the polish map lacks. Its bool result is not checked, so if en_US fails to load,
            // the loop copies whatever Get returns from the table the core still holds.
            Localization.SetLanguage("en_US"); // headers + fallback source

            // A fresh table is built on each call, so the merged result shares no entries with an
            // earlier Polish load. It ends up with one entry per enum value, which the overlay
            // then edits in place.
            var strings = new Dictionary<LocalizationID, string>();
            // Enum.GetValues walks every declared LocalizationID. Members that share a numeric
            // value map to the same key, and the indexer assignment overwrites it rather than
            // throwing as Add would.
            foreach (LocalizationID id in Enum.GetValues(typeof(LocalizationID)))
            {
                // Reads each id from the en_US table just loaded, so the copied text is exactly
                // what the core holds in English, placeholders included.
                strings[id] = Localization.Get(id); // English defaults via the core
            }

            // The overlay has to run after the full copy; reversing the two loops would let the
            // English text overwrite the Polish entries. For example, SidebarSearch is first
            // copied in English and then replaced with Szukaj..., while an id absent from the
            // polish map keeps its English value.
            foreach (var kvp in polish)
            {
                // Indexer assignment again, so each Polish key replaces the English value copied
                // for it.
                strings[kvp.Key] = kvp.Value;
            }

            // Installs the merged table under pl_PL and returns the core's success flag from that
            // call. This flag is the only result the caller sees for Polish; the unchecked en_US
            // load above does not affect it.
            return Localization.SetStrings(strings, "pl_PL");
        }
    }
}
