// Stand-in for the game's RegionSelectionScreen: chooses the next region of a region run, with a final boss button.
using System.Collections;
using UnityEngine;

public class RegionSelectionScreen : MonoBehaviour, IScreen
{
    public class RegionButton : MonoBehaviour
    {
        public GameObject selectedIndicator;
        public GameObject lockedIndicator;

        public GameUISelectableButton Button => GetComponentInChildren<GameUISelectableButton>(true);

        public void SetSelectedIndicator(bool selected)
        {
            if (selectedIndicator != null)
            {
                selectedIndicator.SetActive(selected);
            }
        }

        public void SetLockedIndicator(bool locked)
        {
            if (lockedIndicator != null)
            {
                lockedIndicator.SetActive(locked);
            }
        }
    }

    public SaveManager saveManager;
    public ScreenManager screenManager;
    public GameStateManager gameStateManager;
    public GameUISelectableButton continueButton;
    public RegionButton finalBossButton;
    public GameUISelectableWithNavigation finalBossTooltipSelectable;
    public TooltipProviderComponent finalBossTooltipProvider;
    public int selectedRegionIndex = -1;
    public bool introShown;

    public RegionButton FinalBossButton => finalBossButton;

    public void Initialize(SaveManager saveManager, GameStateManager gameStateManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.gameStateManager = gameStateManager;
        this.screenManager = screenManager;
        if (finalBossButton != null)
        {
            finalBossButton.SetLockedIndicator(false);
        }
    }

    public IEnumerator TrySoulsMenuIntroCoroutine()
    {
        introShown = true;
        yield return null;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (finalBossButton != null && finalBossButton.Button != null && finalBossButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            selectedRegionIndex = -1;
            finalBossButton.SetSelectedIndicator(true);
            return true;
        }
        if (continueButton != null && continueButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            gameStateManager.MoveRegionRunToRegion(selectedRegionIndex);
            return true;
        }
        return false;
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
