// Stand-in for the game's CompendiumSectionEnemies: the logbook's enemy section with its page of buttons, the selected enemy's details and the covenant filter.
using System.Collections.Generic;
using UnityEngine;

public class CompendiumSectionEnemies : MonoBehaviour
{
    public EnemyLogbookSortData sortData;
    public AllGameManagers allGameManagers;
    public List<CharacterButtonUI> baseGameCharacterButtons = new List<CharacterButtonUI>();
    public CompendiumEnemyDetailsUI characterDataUI;
    public DropdownFilterUI covenantRankFilterUI;
    public HashSet<CharacterData> discoveredCharacters = new HashSet<CharacterData>();
    private int covenantRankIndex;
    public int selectedIndex;

    public void Initialize(EnemyLogbookSortData sortData, AllGameManagers allGameManagers)
    {
        this.sortData = sortData;
        this.allGameManagers = allGameManagers;
        InitializeImpl();
    }

    public void InitializeImpl()
    {
        RefreshPage();
    }

    public void SelectEntry(int index)
    {
        selectedIndex = index;
        ShowSelected();
    }

    public void RefreshPage()
    {
        IReadOnlyList<EnemyLogbookSortData.LogbookEnemyEntry> entries = sortData != null ? sortData.EnemyCharacterDatas : new List<EnemyLogbookSortData.LogbookEnemyEntry>();
        for (int i = 0; i < baseGameCharacterButtons.Count; i++)
        {
            CharacterButtonUI button = baseGameCharacterButtons[i];
            if (button == null)
            {
                continue;
            }
            if (i < entries.Count)
            {
                button.Set(entries[i], entries[i].CharacterData != null && discoveredCharacters.Contains(entries[i].CharacterData));
            }
            else
            {
                button.Set(null, false);
            }
        }
    }

    private void ShowSelected()
    {
        if (characterDataUI == null)
        {
            return;
        }
        CharacterButtonUI button = selectedIndex >= 0 && selectedIndex < baseGameCharacterButtons.Count ? baseGameCharacterButtons[selectedIndex] : null;
        EnemyLogbookSortData.LogbookEnemyEntry entry = button?.CharacterEntry;
        if (entry == null)
        {
            characterDataUI.Clear();
            return;
        }
        characterDataUI.Set(entry, entry.CharacterData, button.isDiscovered, null, 0, 0, allGameManagers);
    }

    private void HandleCovenantFilterChanged()
    {
        if (covenantRankFilterUI != null)
        {
            covenantRankIndex = covenantRankFilterUI.selectedIndex;
        }
        ShowSelected();
    }
}
