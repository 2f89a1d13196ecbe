// Stand-in for UnityEngine's UnityEngine.UI.HorizontalLayoutGroup: a row layout group (no layout is computed).
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
