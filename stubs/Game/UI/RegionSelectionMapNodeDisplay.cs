// Stand-in for the game's RegionSelectionMapNodeDisplay: one map node icon previewed on the region selection screen.
using UnityEngine;
using UnityEngine.UI;

public class RegionSelectionMapNodeDisplay : MonoBehaviour
{
    public Image icon;
    public MapNodeData mapNodeData;

    public void Setup(MapNodeData mapNodeData)
    {
        this.mapNodeData = mapNodeData;
        if (icon != null)
        {
            icon.sprite = mapNodeData?.GetMapIcon();
            icon.enabled = mapNodeData != null;
        }
    }
}
