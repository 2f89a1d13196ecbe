// Stand-in for UnityEngine's UnityEngine.Font: a font placeholder; an OS font is named after the first name asked for.
namespace UnityEngine
{
    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            fontnames == null || fontnames.Length == 0 ? null : new Font { name = fontnames[0] };
    }
}
