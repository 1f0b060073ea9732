/*
 * Helpers for a TranslatedProperty, which holds language keys mapped to text. One trims every text
 * in place. The other picks one display text, preferring the given language.
 */
using System.Linq;
using Administration.Data.Models.Structure;

namespace Administration.Data.Utility
{
    public static class TranslatedPropertyUtils
    {
        public static TranslatedProperty TrimValues(TranslatedProperty translatedProperty)
        {
            if (translatedProperty == null)
            {
                return null;
            }

            // The keys are copied first, so the loop does not walk the collection it is writing
            // to.
            foreach (var key in translatedProperty.Keys.ToList())
            {
                // Null texts stay null. The same instance is changed and returned, not a copy.
                translatedProperty[key] = translatedProperty[key]?.Trim();
            }
            return translatedProperty;
        }

        public static string GetTranslationValue(this TranslatedProperty translatedProperty, string defaultLanguageCode)
        {
            if (translatedProperty == null)
            {
                return string.Empty;
            }

            // Example: {"en":"", "fr":"Bonjour"} with default "en" finds no usable default text,
            // so the next lookup returns "Bonjour".
            var defaultValue = translatedProperty.FirstOrDefault(t => t.Key == defaultLanguageCode && !string.IsNullOrEmpty(t.Value));
            if (!string.IsNullOrEmpty(defaultValue.Value))
            {
                return defaultValue.Value;
            }

            var anyValue = translatedProperty.FirstOrDefault(t => !string.IsNullOrEmpty(t.Value));
            // FirstOrDefault over the pairs gives a pair with a null Value when every text is
            // empty, so an empty string comes back.
            return anyValue.Value ?? string.Empty;
        }
    }
}
