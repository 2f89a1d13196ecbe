// Stand-in for TextMesh Pro's TMPro.TMP_TextUtilities: the name hash TMP uses for its lookups.
namespace TMPro
{
    public static class TMP_TextUtilities
    {
        public static int GetSimpleHashCode(string s)
        {
            int hashCode = 0;
            foreach (char c in s) hashCode = ((hashCode << 5) + hashCode) ^ c;
            return hashCode;
        }
    }
}
