// Stand-in for UnityEngine's UnityEngine.UI.LayoutGroup: base of the layout groups, with padding (no layout is computed).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }
}
