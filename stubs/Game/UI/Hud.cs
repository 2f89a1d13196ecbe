// Stand-in for the game's Hud: the run HUD with deck and gold counters, minimap button and run info background.
using System.Collections.Generic;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public SaveManager saveManager;
    public DeckCountUI deckButton;
    public GoldUI goldUI;
    public GameObject minimapButtonRoot;
    public TransformResizer runInfoBgResizer;
    public List<GameObject> bossTargetUIs = new List<GameObject>();
    public bool showBossTargets;

    public void Initialize(SaveManager saveManager)
    {
        this.saveManager = saveManager;
        RefreshBossTargetUIs();
    }

    public void RefreshBossTargetUIs()
    {
        foreach (GameObject target in bossTargetUIs)
        {
            if (target != null)
            {
                target.SetActive(showBossTargets);
            }
        }
    }
}
