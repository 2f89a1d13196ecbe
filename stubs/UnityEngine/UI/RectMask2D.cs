// Stand-in for UnityEngine's UnityEngine.UI.RectMask2D: clips children to its rect (nothing is drawn).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour
    {
    }
}
