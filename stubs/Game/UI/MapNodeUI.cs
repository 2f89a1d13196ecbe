// Stand-in for the game's MapNodeUI: one node on the map, holding its data, location and activation state.
using UnityEngine;

public class MapNodeUI : MonoBehaviour, IGameUIComponent
{
    public class RefreshStateData
    {
        public SaveManager saveManager;
    }

    public MapNodeIcon icon;
    public bool canActivate;
    public bool visited;
    public bool shownAvailable;
    public bool shownVisited;
    public MapNodeData data;
    public RewardState.Location location;
    public Camera mapCamera;
    public SaveManager saveManager;

    public bool CanActivate => canActivate;

    public MapNodeData GetData() => data;

    public RewardState.Location GetLocation() => location;

    public void Set(MapNodeData data, RewardState.Location location, Camera mapCamera, SaveManager saveManager)
    {
        this.data = data;
        this.location = location;
        this.mapCamera = mapCamera;
        this.saveManager = saveManager;
        visited = false;
        gameObject.SetActive(data != null);
        if (icon != null)
        {
            icon.gameObject.SetActive(data != null);
        }
        RefreshState(new RefreshStateData { saveManager = saveManager });
    }

    public void RefreshState(RefreshStateData stateData)
    {
        SaveManager save = stateData?.saveManager;
        visited = visited || (data != null && data.HasBeenVisited(location, save));
        canActivate = data != null && !visited && data.CanBeTriggered(location, save);
        SetTemporaryState(canActivate, visited);
    }

    public void SetVisited()
    {
        visited = true;
        canActivate = false;
        SetTemporaryState(false, true);
    }

    public void SetTemporaryState(bool available, bool visited)
    {
        shownAvailable = available;
        shownVisited = visited;
    }
}
