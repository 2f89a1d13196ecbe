// Stand-in for UnityEngine's UnityEngine.QualitySettings: quality values held as plain settings.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;

        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }
}
