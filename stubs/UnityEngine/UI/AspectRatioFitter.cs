// Stand-in for UnityEngine's UnityEngine.UI.AspectRatioFitter: aspect settings held as values (no layout is computed).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4,
        }

        public AspectMode aspectMode { get; set; }

        public float aspectRatio { get; set; } = 1f;
    }
}
