// Stand-in for the game's SoulSaviorRunSetupScreen: the region run setup screen with its soul items; Start starts a region run.
using System.Collections;
using UnityEngine;

public class SoulSaviorRunSetupScreen : MonoBehaviour, IScreen
{
    public SaveManager saveManager;
    public GameStateManager gameStateManager;
    public ScreenManager screenManager;
    public GameUISelectableButton editSoulsButton;
    public GameUISelectableButton backButton;
    public GameUISelectableButton startButton;
    public GameObject soulItem1Root;
    public GameObject soulItem2Root;
    public GameObject soulItem3Root;
    public StartingConditions startingConditions;
    public StartingConditions savedState;
    public bool introShown;

    public void Initialize(SaveManager saveManager, GameStateManager gameStateManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.gameStateManager = gameStateManager;
        this.screenManager = screenManager;
        if (editSoulsButton != null)
        {
            editSoulsButton.gameObject.SetActive(true);
        }
        foreach (GameObject root in new[] { soulItem1Root, soulItem2Root, soulItem3Root })
        {
            if (root != null)
            {
                root.SetActive(true);
            }
        }
    }

    public StartingConditions CreateStartingConditions()
    {
        return startingConditions ?? new StartingConditions();
    }

    public IEnumerator TrySoulSaviorIntroCoroutine()
    {
        introShown = true;
        yield return null;
    }

    public void SaveState()
    {
        savedState = CreateStartingConditions();
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (backButton != null && backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            SaveState();
            SetScreenActive(false);
            if (screenManager != null)
            {
                screenManager.SetScreenActive(ScreenName.RiftStation, true);
            }
            return true;
        }
        if (startButton != null && startButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            SaveState();
            gameStateManager.StartRun(RunType.RunRegion, "", CreateStartingConditions(), false);
            return true;
        }
        return false;
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
