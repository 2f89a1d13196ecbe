// Stand-in for the game's MinimapScreen: the scrollable minimap of the run's sections with the player marker.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MinimapScreen : MonoBehaviour, IScreen
{
    public MapDisplayData mapDisplayData;
    public List<MinimapSection> sections = new List<MinimapSection>();
    public ScrollRect scrollRect;
    public int focusedSectionIndex;
    public SaveManager saveManager;
    public Transform playerMarker;

    public void PreloadingInitialize(SaveManager saveManager)
    {
        this.saveManager = saveManager;
        if (sections.Count == 0)
        {
            sections.AddRange(GetComponentsInChildren<MinimapSection>(true));
        }
        ReverseSectionsOrder();
    }

    public void ReverseSectionsOrder()
    {
        for (int i = 0; i < sections.Count; i++)
        {
            sections[i].transform.SetSiblingIndex(sections.Count - 1 - i);
        }
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
        if (!active)
        {
            return;
        }
        int count = mapDisplayData == null ? 0 : Math.Min(sections.Count, mapDisplayData.DisplayData.Count);
        for (int i = 0; i < count; i++)
        {
            sections[i].Set(mapDisplayData.DisplayData[i], saveManager, i);
        }
        UpdateMapPosition();
    }

    public void UpdateMapPosition()
    {
        if (sections.Count == 0)
        {
            return;
        }
        int current = Mathf.Clamp(focusedSectionIndex, 0, sections.Count - 1);
        sections[current].AddPlayerMarker(playerMarker, Math.Max(0, sections[current].chosenBranch), false);
        ScrollToSection(current, null);
    }

    public void ScrollToSection(int section, Action callback)
    {
        if (sections.Count > 0)
        {
            focusedSectionIndex = Mathf.Clamp(section, 0, sections.Count - 1);
            if (scrollRect != null)
            {
                scrollRect.verticalNormalizedPosition = sections.Count <= 1 ? 0f : focusedSectionIndex / (float)(sections.Count - 1);
            }
        }
        callback?.Invoke();
    }

    public void HandleManualScroll()
    {
        if (scrollRect == null || sections.Count == 0)
        {
            return;
        }
        focusedSectionIndex = Mathf.RoundToInt(scrollRect.verticalNormalizedPosition * (sections.Count - 1));
    }
}
