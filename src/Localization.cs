/*
 * Picks UI text by language: English only when settings exist and Language is exactly "en", German
 * otherwise, including for null settings.
 */
namespace QuickStartGadget {
    internal static class Localization {
        public static bool English(GadgetSettings settings) {
            return settings != null && settings.Language == "en";
        }

        public static string Pick(GadgetSettings settings, string german, string english) {
            return English(settings) ? english : german;
        }
    }
}
