using System;

namespace RALSAVEL.Licensing
{
    // The word the add-ons show for themselves: "RALSAVEL", unless the installed key's payload
    // names another brand. Used for window titles, the menu caption and the page's brand.
    internal static class RalsavelBrand
    {
        public const string Default = "RALSAVEL";

        private static string _word = Default;

        /// <summary>The word in use.</summary>
        public static string Word
        {
            get { return _word; }
        }

        // From a key's payload. Null, empty or blank keeps the default.
        public static void Set(string brand)
        {
            _word = string.IsNullOrWhiteSpace(brand) ? Default : brand.Trim();
        }

        // The text with "RALSAVEL" replaced by the word in use.
        public static string Apply(string text)
        {
            return text == null ? null : text.Replace(Default, _word);
        }
    }
}
