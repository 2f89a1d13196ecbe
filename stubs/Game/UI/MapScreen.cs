// Stand-in for the game's MapScreen: the run map; input on a node triggers that node.
using System.Collections.Generic;
using UnityEngine;

public class MapScreen : MonoBehaviour, IScreen
{
    public enum BranchSelection
    {
        Shared = -1,
        Left = 0,
        Right = 1
    }

    public SaveManager saveManager;
    public ScreenManager screenManager;
    public List<MapSection> sections = new List<MapSection>();

    public void Initialize(SaveManager saveManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.screenManager = screenManager;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (triggeredUI is MapNodeUI node && (triggeredMappingID == InputManager.Controls.Submit || triggeredMappingID == InputManager.Controls.Clicked))
        {
            return ActivateNode(node);
        }
        return false;
    }

    public bool ActivateNode(MapNodeUI node)
    {
        if (node == null || !node.CanActivate || node.GetData() == null)
        {
            return false;
        }
        node.SetVisited();
        node.GetData().TriggerNode(node.GetLocation(), saveManager, screenManager, null);
        return true;
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
