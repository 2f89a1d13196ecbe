// Stand-in for the game's CompendiumEnemyDetailsUI: the logbook's detail panel for one enemy, with covenant-adjusted stats, its starting statuses and its sin.
using System;
using TMPro;
using UnityEngine;

public class CompendiumEnemyDetailsUI : MonoBehaviour
{
    public GameObject statsContainer;
    public TextMeshProUGUI nameLabel;
    public EnemyLogbookSortData.LogbookEnemyEntry entry;
    public CharacterData data;
    public CovenantData covenantData;
    public bool isDiscovered;
    public int attack;
    public int health;
    public string statusText = string.Empty;
    public string sinText = string.Empty;

    public void Set(EnemyLogbookSortData.LogbookEnemyEntry entry, CharacterData data, bool isDiscovered, CovenantData covenantData, int modifyAttack, int modifyHealth, AllGameManagers allGameManagers)
    {
        this.entry = entry;
        this.data = data;
        this.isDiscovered = isDiscovered;
        this.covenantData = covenantData;
        attack = (data != null ? data.GetAttackDamage() : 0) + modifyAttack;
        health = (data != null ? data.GetHealth() : 0) + modifyHealth;
        statusText = isDiscovered && data != null ? data.GetStartingStatusEffectText() : string.Empty;
        sinText = isDiscovered && data != null ? GetCharacterSinDetails(new CharacterState { sourceCharacterData = data }) : string.Empty;
        TextMeshProHelper.SetTextSafe(nameLabel, isDiscovered && data != null ? data.GetName() : "?");
        if (statsContainer != null)
        {
            statsContainer.SetActive(isDiscovered);
        }
    }

    public void Clear()
    {
        entry = null;
        data = null;
        covenantData = null;
        isDiscovered = false;
        attack = 0;
        health = 0;
        statusText = string.Empty;
        sinText = string.Empty;
        TextMeshProHelper.SetTextSafe(nameLabel, string.Empty);
        if (statsContainer != null)
        {
            statsContainer.SetActive(false);
        }
    }

    public string GetCharacterSinDetails(CharacterState characterState)
    {
        RelicData relic = characterState?.GetSourceCharacterData()?.GetEnemyRelicData();
        if (relic == null)
        {
            return string.Empty;
        }
        return relic.GetName() + Environment.NewLine + relic.GetDescription() + Environment.NewLine;
    }
}
