// Stand-in for UnityEngine's UnityEngine.UI.ScrollRect: content, viewport and scroll settings held as values.
namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>
        /// This value is only stored; in Unity, setting it moves the content.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }
}
