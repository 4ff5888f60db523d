using System.IO;
using System.Text.RegularExpressions;
using Mafi.Collections;
using Mafi.Localization;

namespace FactoryManager
{
    /// <summary>
    /// UI strings in the game's current language, from Translations/&lt;language id&gt;.json under the
    /// mod's root: a flat JSON object from English text to translated text. Text with no
    /// translation stays English.
    /// </summary>
    internal static class ModTranslation
    {
        private static readonly Regex s_entry = new Regex(@"""((?:[^""\\]|\\.)*)""\s*:\s*""((?:[^""\\]|\\.)*)""");
        private static readonly Dict<string, string> s_texts = new Dict<string, string>();

        public static void Initialize(string rootDirectoryPath)
        {
            s_texts.Clear();
            var path = Path.Combine(rootDirectoryPath, "Translations", LocalizationManager.CurrentLanguageId + ".json");
            if (!File.Exists(path)) return;

            foreach (Match m in s_entry.Matches(File.ReadAllText(path)))
                s_texts[Regex.Unescape(m.Groups[1].Value)] = Regex.Unescape(m.Groups[2].Value);
        }

        public static string Get(string text) => s_texts.TryGetValue(text, out var translated) ? translated : text;

        public static string GetFmt(string template, string arg) => string.Format(Get(template), arg);
    }
}
