// Stand-in for UnityEngine's UnityEngine.UI.LayoutElement: size preferences for a layout group (-1 means unset).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;
    }
}
