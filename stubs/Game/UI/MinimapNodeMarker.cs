// Stand-in for the game's MinimapNodeMarker: one node marker on a minimap section.
using UnityEngine;
using UnityEngine.UI;

public class MinimapNodeMarker : MonoBehaviour, GameObjectUtil.IViewListItem<MapNodeData>
{
    public Image icon;
    public MapNodeData data;
    public int index;

    public void Set(MapNodeData data, int index)
    {
        this.data = data;
        this.index = index;
        gameObject.SetActive(data != null);
        if (icon != null)
        {
            icon.sprite = data?.GetMinimapIcon();
            icon.enabled = data != null;
        }
    }

    public void Clear()
    {
        data = null;
        index = 0;
        gameObject.SetActive(false);
    }
}
