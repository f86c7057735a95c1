using System.Globalization;
using System.Resources;

namespace LantaDor
{
    /// <summary>
    /// Localized text from Resources/Strings*.resx in the chosen language.
    /// </summary>
    public static class ResourceService
    {
        private static readonly ResourceManager s_strings = new ResourceManager("LantaDor.Resources.Strings", typeof(ResourceService).Assembly);

        public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

        /// <summary>Null for a null key; the key itself when no text has it.</summary>
        public static string GetString(string key) => key == null ? null : s_strings.GetString(key, Culture) ?? key;

        /// <summary>Takes a language name of Options.Lang: "Russian", "Spanish", anything else is English.</summary>
        public static void SetLanguage(string lang)
        {
            Culture = lang switch
            {
                "Russian" => new CultureInfo("ru"),
                "Spanish" => new CultureInfo("es"),
                _ => CultureInfo.InvariantCulture,
            };
        }
    }
}
