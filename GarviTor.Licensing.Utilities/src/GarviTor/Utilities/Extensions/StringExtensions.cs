/*
 * Extension method that tests whether a string has at least one character.
 */
namespace GarviTor.Utilities.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// A null receiver gives false, and whitespace-only text gives true.
        /// </summary>
        public static bool NotNullOrEmpty(this string text) => !string.IsNullOrEmpty(text);
    }
}
