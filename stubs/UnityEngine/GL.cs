// Stand-in for UnityEngine's UnityEngine.GL: the sRGB write switch, held as a value.
namespace UnityEngine
{
    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }
}
