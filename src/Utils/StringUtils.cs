/*
 * Replaces only the first match, so ReplaceFirst("a/b/c", "/", "-") gives "a-b/c"; with no match
 * the text comes back unchanged.
 */
namespace GameLoader.Utils
{
    public static class StringUtils
    {
        public static string ReplaceFirst(string text, string oldValue, string newValue)
        {
            int index = text.IndexOf(oldValue);
            if (index < 0)
                return text;
            return text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
        }
    }
}
