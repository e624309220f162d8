namespace MultiLanguageHelper
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using LMANHelper;

    public static class MLangHelper
    {
        private static Dictionary<string, string> texts;

        /// <summary>
        /// The text for the key from Lang.&lt;language&gt;.txt beside the exe, for the current UI
        /// culture, or from Lang.en.txt where there is no such file. Each line is key=value.
        /// </summary>
        public static string GetTranslate(string key)
        {
            if (texts == null)
            {
                string file = Configurations.AppMainPath + "Lang." + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".txt";
                texts = File.ReadAllLines(File.Exists(file) ? file : Configurations.AppMainPath + "Lang.en.txt")
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2)
                    .ToDictionary(pair => pair[0], pair => pair[1]);
            }
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
