// Stand-in for UnityEngine's UnityEngine.UI.VerticalLayoutGroup: a column layout group (no layout is computed).
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
