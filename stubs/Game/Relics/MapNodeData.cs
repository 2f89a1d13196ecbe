// Stand-in for the game's MapNodeData: a map node's data; subclasses decide what triggering does.
using System;
using UnityEngine;

public class MapNodeData : GameData
{
    public Sprite mapIcon;
    public MapNodeIcon mapIconPrefab;
    public Sprite minimapIcon;

    public Sprite GetMapIcon() => mapIcon;
    public MapNodeIcon GetMapIconPrefab() => mapIconPrefab;
    public Sprite GetMinimapIcon() => minimapIcon;

    public virtual string GetTooltipTitle() => null;
    public virtual string GetTooltipBody() => null;
    public virtual bool CanBeTriggered(RewardState.Location location, SaveManager saveManager) => true;
    public virtual bool HasBeenVisited(RewardState.Location location, SaveManager saveManager) => false;
    public virtual void TriggerNode(RewardState.Location location, SaveManager saveManager, ScreenManager screenManager, Action callback = null)
    {
        callback?.Invoke();
    }
}
