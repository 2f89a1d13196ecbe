// Stand-in for UnityEngine's UnityEngine.UI.HorizontalOrVerticalLayoutGroup: base of the row and column layout groups.
namespace UnityEngine.UI
{
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
    }
}
