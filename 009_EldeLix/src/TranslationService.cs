namespace EldeLix
{
    internal class TranslationService
    {
        /// <summary>
        /// The key is HashCode.Combine(english, locale), whose value changes between process runs.
        /// Different pairs can collide and overwrite one another.
        /// </summary>
        Dictionary<int, string> _translations = new Dictionary<int, string>(500);

        /// <summary>
        /// Create an object of this type and load the default translations database. (translations.csv)
        /// </summary>
        public TranslationService()
        {
            LoadTranslationsFromFile("translations.csv");
            AddSomeUnitTestValues();
        }


        /// <summary>
        /// Return translation for an english string. 
        /// </summary>
        /// <param name="eng">English string to find a translation for.</param>
        /// <param name="locale">
        /// Optional locale to lookout for. Examples for locale are "en", "en-ca","en-gb", "en-ie", "en-au", or "en-us"
        /// </param>
        internal string? Translate(string eng, string locale)
        {
            // The English text is not trimmed here, although the loader trims it, so input with
            // surrounding spaces never matches.
            var key = HashCode.Combine(eng, locale);
            return Translate(key);
        }


        /// <summary>
        /// Return the translation of an  english string. Or null if not found.
        /// </summary>
        /// <param name="hash">Combined hash of the english string and the locale.</param>
        internal string? Translate(int hash)
        {
            if (_translations.TryGetValue(hash, out var translatedStr))
                return translatedStr;

            return null;
        }


        private void LoadTranslationsFromFile(string fileName)
        {
            var lines = File.ReadAllLines(fileName);
            // Row 0 is the header of locale names, and column 0 is English. Header names are not
            // trimmed and become the exact locale keys.
            var languages = lines[0].Split([';'], StringSplitOptions.RemoveEmptyEntries);
            for (int l = 1; l < lines.Length; l++)
            {
                if (!string.IsNullOrWhiteSpace(lines[l]))
                {
                    // Rows keep empty fields so that column positions line up with the header. A
                    // row with fewer fields than the header skips the missing locales.
                    var tr = lines[l].Split([';'], StringSplitOptions.None);
                    for (int i = 1; i < languages.Length && i < tr.Length; i++) // assume english is in value zero.
                    {
                        if (string.IsNullOrWhiteSpace(tr[i]))
                            continue;
                        var hash = HashCode.Combine(tr[0].Trim(), languages[i]);
                        if (this._translations.ContainsKey(hash))
                        {
                            // The last duplicate wins. l is the zero-based index, so the line in
                            // the file is l + 1.
                            Console.WriteLine($"Duplicate entry: '{tr[0]}' in line {l}");
                        }
                        this._translations[hash] = tr[i].Trim();
                    }
                }
            }
        }


        /// <summary>
        /// Add some test entries. Needed for unit testing.
        /// </summary>
        private void AddSomeUnitTestValues()
        {
            // These entries are added after the file is loaded, so they override any file row with
            // the same key.
            _translations[HashCode.Combine("one", "test")] = "oneResult";
            _translations[HashCode.Combine("two", "test")] = "twoResult";
            _translations[HashCode.Combine("#<%{|?:@", "test")] = "#<%{|?:@Result";
        }
    }

}
