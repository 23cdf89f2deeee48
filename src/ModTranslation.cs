namespace CheatPP
{
    /// <summary>
    /// The mod's text for the game's language. The keys are the English text and no other
    /// language ships, so every key is its own text.
    /// </summary>
    internal static class ModTranslation
    {
        /// <summary>Returns the text for the key (the key itself; null stays null).</summary>
        public static string Get(string key)
        {
            return key;
        }
    }
}
