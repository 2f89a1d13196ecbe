// Stand-in for UnityEngine's UnityEngine.UI.Graphic: a UI element's colour, material and raycast flag (nothing is drawn).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;
        private Material m_Material;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public virtual Material material
        {
            get => m_Material;
            set => m_Material = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// The body is empty here, while Unity's marks the material to be rebuilt.
        /// </summary>
        public virtual void SetMaterialDirty()
        {
        }
    }
}
