// Stand-in for UnityEngine's UnityEngine.UI.Selectable: interactable flag, target graphic, transition colours and navigation.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3,
        }

        private bool m_Interactable = true;

        public bool interactable
        {
            get => m_Interactable;
            // This only stores the flag; Unity also refreshes the transition state when it
            // changes.
            set => m_Interactable = value;
        }

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }
}
