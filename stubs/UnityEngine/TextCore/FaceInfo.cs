// Stand-in for UnityEngine's UnityEngine.TextCore.FaceInfo: a font face's size and line metrics.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }

        public float scale { get; set; }

        public float ascentLine { get; set; }

        public float capLine { get; set; }

        public float descentLine { get; set; }
    }
}
