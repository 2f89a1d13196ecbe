// Stand-in for the game's CharacterButtonUI: one enemy button of the logbook.
using UnityEngine;

public class CharacterButtonUI : MonoBehaviour, IGameUIComponent
{
    public EnemyLogbookSortData.LogbookEnemyEntry characterEntry;
    public bool isDiscovered;

    public EnemyLogbookSortData.LogbookEnemyEntry CharacterEntry => characterEntry;

    public void Set(EnemyLogbookSortData.LogbookEnemyEntry entry, bool discovered)
    {
        characterEntry = entry;
        SetIsDiscovered(discovered);
    }

    public void SetIsDiscovered(bool discovered)
    {
        isDiscovered = discovered;
    }
}
