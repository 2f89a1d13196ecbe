// Stand-in for the game's MainMenuScreen: the main menu with its run buttons and start-run options dialog.
using System.Collections.Generic;
using UnityEngine;

public class MainMenuScreen : MonoBehaviour, IScreen
{
    public SaveManager saveManager;
    public GameStateManager gameStateManager;
    public ScreenManager screenManager;
    public MainMenuButton startRunButton;
    public MainMenuButton soulSaviorButton;
    public List<MainMenuButton> menuButtons = new List<MainMenuButton>();
    public GameModeOptionsDialog startRunOptionsDialog;

    public void Initialize(SaveManager saveManager, GameStateManager gameStateManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.gameStateManager = gameStateManager;
        this.screenManager = screenManager;
        CollectMenuButtons();
    }

    public void CollectMenuButtons()
    {
        menuButtons.Clear();
        foreach (MainMenuButton button in GetComponentsInChildren<MainMenuButton>(true))
        {
            menuButtons.Add(button);
        }
        if (startRunButton != null && !menuButtons.Contains(startRunButton))
        {
            menuButtons.Insert(0, startRunButton);
        }
        if (soulSaviorButton != null && !menuButtons.Contains(soulSaviorButton))
        {
            menuButtons.Add(soulSaviorButton);
        }
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (startRunOptionsDialog != null && startRunOptionsDialog.IsOpen)
        {
            if (InputHelper.IsCloseInput(triggeredMappingID))
            {
                startRunOptionsDialog.Close();
                return true;
            }
            return false;
        }
        if (startRunButton != null && startRunButton.Button != null && startRunButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            OpenStartRunDialog();
            return true;
        }
        if (soulSaviorButton != null && soulSaviorButton.Button != null && soulSaviorButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleTheRiftStationSelected();
            return true;
        }
        foreach (MainMenuButton button in menuButtons)
        {
            if (button == null || button == startRunButton || button == soulSaviorButton)
            {
                continue;
            }
            if (button.Button != null && button.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                return true;
            }
        }
        return false;
    }

    public void OpenStartRunDialog()
    {
        if (startRunOptionsDialog != null)
        {
            startRunOptionsDialog.Open();
        }
    }

    public void HandleTheRiftStationSelected()
    {
        if (screenManager != null)
        {
            screenManager.SetScreenActive(ScreenName.MainMenu, false);
            screenManager.SetScreenActive(ScreenName.RiftStation, true);
        }
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
