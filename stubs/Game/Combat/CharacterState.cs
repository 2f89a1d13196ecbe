// Stand-in for the game's CharacterState: a unit in battle (data, team, attack, health, statuses, triggers, room).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks one unit's battle state in plain fields, with most combat calls reduced to field updates.
/// InitialSetup must run first: it copies the data's attack and health, sets hp to the maximum,
/// keeps a sourceCharacterData set before it, and builds subtypes, triggers and starting statuses
/// from the data. Status effects are stacks keyed by status id: adding a positive count to a new id
/// creates a state of the class GameClassNames finds for the data's state name, or a base
/// StatusEffectState, and removing drops a stack once its count reaches zero or below. Attack is
/// the base value plus a separate buff, and SetHealth clamps hp to the new maximum. The IEnumerator
/// methods do their work when called and return an empty enumerator; Sacrifice zeroes hp, marks the
/// unit destroyed and detaches it from its room and spawn point, after which those lookups give
/// null unless includeDestroyed is set.
/// </summary>
public class CharacterState : MonoBehaviour
{
    public class CharacterStateSetup
    {
        public CharacterData characterData;
        public Team.Type characterTeam;
        public AllGameManagers allGameManagers;
    }

    public class AddStatusEffectParams
    {
        public CardState sourceCardState;
        public RelicState sourceRelicState;
        public CardEffectState sourceCardEffectState;
        public bool spawnEffect;

        public void ApplyEffectParams(CardEffectState cardEffectState, CardState sourceCard)
        {
            sourceCardEffectState = cardEffectState;
            if (sourceCard != null)
            {
                sourceCardState = sourceCard;
            }
        }
    }

    public class StatusEffectStack
    {
        public StatusEffectState State { get; set; }

        public int Count { get; set; }
    }

    private static int nextCheatId;

    public CharacterData characterData;
    public CharacterData sourceCharacterData;
    public Team.Type teamType;
    public AllGameManagers allGameManagers;
    public SaveManager saveManager;
    public int attackDamage;
    public int attackBuff;
    public int hp;
    public int maxHP;
    public List<StatusEffectStack> statusEffects = new List<StatusEffectStack>();
    public List<CharacterTriggerState> triggers = new List<CharacterTriggerState>();
    public List<SubtypeData> subtypes = new List<SubtypeData>();
    public List<CardState> equipment = new List<CardState>();
    public List<CardUpgradeState> appliedUpgrades = new List<CardUpgradeState>();
    public BossState bossState;
    public CharacterUI characterUI;
    public RoomState currentRoom;
    public SpawnPoint spawnPoint;
    public CardState spawnerCard;
    public CharacterState linkedCharacterState;
    public CharacterState lastFeederCharacter;
    public bool isClone;
    public bool isPyreHeart;
    public bool isTrueFinalBoss;
    public bool destroyed;
    public bool shown = true;
    public bool spawned;
    public bool spawnedInPreviewMode;
    public List<string> notifications = new List<string>();
    public int uiUpdates;

    public int CheatId { get; } = ++nextCheatId;

    public bool IsAlive => !destroyed && hp > 0;

    public bool IsDestroyed => destroyed;

    public bool SpawnedInPreviewMode => spawnedInPreviewMode;

    public void InitialSetup(CharacterStateSetup setup)
    {
        characterData = setup.characterData;
        if (sourceCharacterData == null)
        {
            sourceCharacterData = characterData;
        }
        teamType = setup.characterTeam;
        allGameManagers = setup.allGameManagers;
        if (saveManager == null && allGameManagers != null)
        {
            saveManager = allGameManagers.GetSaveManager();
        }
        attackDamage = characterData.GetAttackDamage();
        maxHP = characterData.GetHealth();
        hp = maxHP;
        bossState = new BossState(characterData.GetBossActionData());
        SetupSubtypes();
        SetupTriggers();
        SetupStartingStatusEffects();
    }

    private void SetupSubtypes()
    {
        subtypes = new List<SubtypeData>(characterData.GetSubtypes());
    }

    private void SetupTriggers()
    {
        triggers.Clear();
        IReadOnlyList<CharacterTriggerData> triggerDatas = characterData.GetTriggers();
        for (int i = 0; i < triggerDatas.Count; i++)
        {
            if (triggerDatas[i] != null)
            {
                AddTrigger(triggerDatas[i]);
            }
        }
    }

    public void SetupStartingStatusEffects()
    {
        StatusEffectStackData[] startingStatuses = characterData.GetStartingStatusEffects();
        if (startingStatuses == null)
        {
            return;
        }
        foreach (StatusEffectStackData status in startingStatuses)
        {
            if (status != null && status.count > 0)
            {
                AddStatusEffect(status.statusId, status.count, new AddStatusEffectParams { spawnEffect = true });
            }
        }
    }

    public CharacterTriggerState AddTrigger(CharacterTriggerData triggerData)
    {
        var trigger = new CharacterTriggerState(triggerData, this);
        triggers.Add(trigger);
        return trigger;
    }

    public void AddStatusEffect(string statusId, int numStacks, AddStatusEffectParams addStatusEffectParams,
        CharacterState sourceCharacter = null, bool fromTrigger = false, bool applyCharge = true,
        bool playSound = true, bool showNotification = true, bool allowModification = true)
    {
        if (string.IsNullOrEmpty(statusId) || numStacks <= 0)
        {
            return;
        }
        StatusEffectStack stack = FindStack(statusId);
        if (stack == null)
        {
            stack = new StatusEffectStack { State = CreateStatusEffectState(statusId) };
            statusEffects.Add(stack);
        }
        stack.Count += numStacks;
    }

    public void RemoveStatusEffect(string statusId, int numStacks, bool allowModification = false)
    {
        StatusEffectStack stack = FindStack(statusId);
        if (stack == null)
        {
            return;
        }
        stack.Count -= numStacks;
        if (stack.Count <= 0)
        {
            statusEffects.Remove(stack);
        }
    }

    public bool HasStatusEffect(string statusId) => GetStatusEffectStacks(statusId) > 0;

    public int GetStatusEffectStacks(string statusId) => FindStack(statusId)?.Count ?? 0;

    public void GetStatusEffects(ref List<StatusEffectStack> statuses, bool includeHidden)
    {
        if (statuses == null)
        {
            statuses = new List<StatusEffectStack>();
        }
        foreach (StatusEffectStack stack in statusEffects)
        {
            if (includeHidden || stack.State.GetSourceStatusEffectData()?.IsHidden() != true)
            {
                statuses.Add(stack);
            }
        }
    }

    public CharacterData GetSourceCharacterData() => sourceCharacterData;

    public Team.Type GetTeamType() => teamType;

    public SaveManager GetSaveManager() => saveManager;

    public List<SubtypeData> GetSubtypes() => subtypes;

    public BossState GetBossState() => bossState;

    public CharacterUI GetCharacterUI() => characterUI;

    public int GetAttackDamage() => attackDamage + attackBuff;

    public int GetUnbuffedAttackDamage() => attackDamage;

    public void SetAttackDamage(int attack)
    {
        attackDamage = attack;
    }

    public void BuffDamage(int amount, RelicState sourceRelic = null, bool showNotification = true)
    {
        attackBuff += amount;
    }

    public int GetHP() => hp;

    public int GetMaxHP() => maxHP;

    public void SetHealth(int health, int maxHealth)
    {
        maxHP = maxHealth;
        hp = Math.Min(health, maxHealth);
    }

    public IEnumerator BuffMaxHP(int amount, bool healToMax, RelicState sourceRelic, bool showNotification)
    {
        maxHP += amount;
        hp = healToMax ? maxHP : hp + amount;
        return Completed();
    }

    public int GetDamageToTarget(int damage, CharacterState attacker, CardState attackerCard, out int visualDamage,
        Damage.Type damageType)
    {
        visualDamage = damage;
        return damage;
    }

    public IEnumerator ApplyCardUpgrade(CardUpgradeState upgradeState, bool fromPermanentUpgrade, string upgradeId,
        bool updateUI, bool playEffects)
    {
        appliedUpgrades.Add(upgradeState);
        return Completed();
    }

    public IEnumerator AddEquipment(CardState equipmentCard, ICoreGameManagers coreGameManagers, bool playEffects)
    {
        equipment.Add(equipmentCard);
        return Completed();
    }

    public IEnumerator Sacrifice(CharacterState sacrificedBy, bool fromEffect, bool playDeathEffects, CardState sourceCard)
    {
        hp = 0;
        destroyed = true;
        currentRoom?.characters.Remove(this);
        if (spawnPoint != null && spawnPoint.characterState == this)
        {
            spawnPoint.characterState = null;
        }
        return Completed();
    }

    public IEnumerator OnSpawn(SpawnPoint spawnedAt)
    {
        spawned = true;
        if (spawnedAt != null)
        {
            spawnPoint = spawnedAt;
            spawnPoint.characterState = this;
        }
        return Completed();
    }

    public RoomState GetCurrentRoom(bool includeDestroyed = false) => destroyed && !includeDestroyed ? null : currentRoom;

    public int GetCurrentRoomIndex() => currentRoom != null ? currentRoom.GetRoomIndex() : -1;

    public SpawnPoint GetSpawnPoint(bool includeDestroyed = false) => destroyed && !includeDestroyed ? null : spawnPoint;

    public CardState GetSpawnerCard() => spawnerCard;

    public CharacterState GetLinkedCharacterState() => linkedCharacterState;

    public void SetLinkedCharacterState(CharacterState linked)
    {
        linkedCharacterState = linked;
    }

    public CharacterState GetLastFeederCharacter() => lastFeederCharacter;

    public bool GetIsClone() => isClone;

    public bool IsPyreHeart() => isPyreHeart;

    public bool IsCompanionBoss() => characterData != null && characterData.IsCompanionBoss();

    public bool IsAnyBoss() =>
        isTrueFinalBoss || characterData != null && (characterData.IsMiniboss() || characterData.IsOuterTrainBoss());

    public void MarkTrueFinalBoss()
    {
        isTrueFinalBoss = true;
    }

    public void ShowCharacter(bool show = true)
    {
        shown = show;
    }

    public void ShowNotification(string text, PopupNotificationUI.Source source)
    {
        notifications.Add(text);
    }

    public void UpdateCharacterStateUI()
    {
        uiUpdates++;
    }

    private static IEnumerator Completed()
    {
        yield break;
    }

    private StatusEffectStack FindStack(string statusId) => statusEffects.Find(stack => stack.State.GetStatusId() == statusId);

    private StatusEffectState CreateStatusEffectState(string statusId)
    {
        StatusEffectData data = allGameManagers?.GetStatusEffectManager()?.GetStatusEffectDataById(statusId);
        StatusEffectState state = null;
        Type stateType = GameClassNames.Find(data?.statusEffectStateName);
        if (stateType != null && typeof(StatusEffectState).IsAssignableFrom(stateType))
        {
            state = (StatusEffectState)Activator.CreateInstance(stateType);
        }
        state ??= new StatusEffectState();
        state.statusId = statusId;
        state.sourceStatusEffectData = data;
        return state;
    }
}
