// Stand-in for the game's RelicDraftScreen: offers relics, reports the chosen one, and grants it or skips.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RelicDraftScreen : MonoBehaviour, IScreen
{
    public ScreenManager screenManager;
    public RelicManager relicManager;
    public List<CollectableRelicData> relics = new List<CollectableRelicData>();
    public string title;
    public bool canSkip;
    public Action<CollectableRelicData> relicChosenCallback;
    public CollectableRelicData selectedRelic;
    public List<CollectableRelicData> grantedRelics = new List<CollectableRelicData>();

    public void Setup(List<CollectableRelicData> relics, string title, bool canSkip, Action<CollectableRelicData> relicChosenCallback)
    {
        this.relics = relics ?? new List<CollectableRelicData>();
        this.title = title;
        this.canSkip = canSkip;
        this.relicChosenCallback = relicChosenCallback;
        selectedRelic = null;
    }

    public void ChooseRelic(int index)
    {
        if (index < 0 || index >= relics.Count)
        {
            return;
        }
        selectedRelic = relics[index];
        relicChosenCallback?.Invoke(selectedRelic);
    }

    public void GrantRelicAndClose()
    {
        if (selectedRelic != null)
        {
            grantedRelics.Add(selectedRelic);
            relicManager?.relicStates.Add(new RelicState(selectedRelic));
        }
        Close();
    }

    public void SkipDraft()
    {
        selectedRelic = null;
        Close();
    }

    public void Close() => ScreenManager.Hide(screenManager, this);

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
