namespace LantaDor.Games.DawnOfWarSoulstorm
{
    internal class LocalePatch
    {
        public readonly string Key;
        private readonly string _originalText;
        private readonly string _patchedText;

        public LocalePatch(string key, string originalText, string patchedText)
        {
            Key = key;
            _originalText = originalText;
            _patchedText = patchedText;
        }

        /// <summary>
        /// Both forms are a key and text joined by a tab, e.g. key "k", text "T" gives "k\tT".
        /// </summary>
        public string OriginalText => Key + "\t" + _originalText;
        public string PatchedText => Key + "\t" + _patchedText;
    }
}
