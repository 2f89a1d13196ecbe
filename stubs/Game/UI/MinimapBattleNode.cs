// Stand-in for the game's MinimapBattleNode: the battle marker of a minimap section.
using UnityEngine;
using UnityEngine.UI;

public class MinimapBattleNode : MonoBehaviour
{
    public Image battleIcon;
    public Image bossIcon;
    public TooltipProviderComponent tooltipProvider;
    public ScenarioData scenario;

    public void Set(ScenarioData scenario)
    {
        this.scenario = scenario;
        gameObject.SetActive(scenario != null);
        if (battleIcon != null)
        {
            battleIcon.gameObject.SetActive(scenario != null);
        }
    }

    public void Clear()
    {
        scenario = null;
        gameObject.SetActive(false);
    }
}
