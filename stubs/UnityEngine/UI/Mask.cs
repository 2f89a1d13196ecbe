// Stand-in for UnityEngine's UnityEngine.UI.Mask: clips children to its graphic (nothing is drawn).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
