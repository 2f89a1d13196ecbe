/*
 * Tracks the shard-based power of enemy units in Classic runs and shows the count as a custom
 * status effect. OnSpawn records each enemy's shard count and native attack and health while a
 * titan cycle is active. Refresh later recomputes stats at a new shard count and applies only the
 * differences to attack, max health, statuses and triggers. The marker's status effect data is
 * built on first use and registered with the status effect manager and localization. A Harmony
 * prefix sends untracked enemy spawns through the spawn balance patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace DivineWar;

/// <summary>Shows each unit's shards on its native character-state icon.</summary>
internal static class ClassicShardPower
{
    private const string StatusId = "tch.divinewar.shardpower";
    private const string TextKey = "DivineWar/Status/ShardPower";
    private const StatusEffectData.DisplayCategory MarkerCategory = (StatusEffectData.DisplayCategory)2;
    /// <summary>
    /// Snapshots are keyed weakly by character state, so they go away with the states they
    /// describe.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterState, SpawnPower> Powers = new();
    private static readonly CharacterState.AddStatusEffectParams MarkerParams = new() { spawnEffect = true };

    private sealed class SpawnPower
    {
        /// <summary>
        /// Shards is the count last applied; NativeAttack and NativeHealth feed the boss stat
        /// formula.
        /// </summary>
        internal int Shards, NativeAttack, NativeHealth;
        internal bool Boss;
    }

    /// <summary>Applies the initial classic power to enemy spawns that are not tracked yet.</summary>
    [HarmonyPatch(typeof(CharacterState), "OnSpawn")]
    private static class TrackOtherEnemySpawns
    {
        private static void Prefix(CharacterState __instance, SaveManager ___saveManager)
        {
            // Only live enemies (Heroes) with no snapshot yet, outside preview and in a run with a titan
            // cycle.
            if (ClassicTitanCycles.Current(___saveManager) == null || ___saveManager.PreviewMode ||
                __instance.GetTeamType() != Team.Type.Heroes || !__instance.IsAlive ||
                Powers.TryGetValue(__instance, out _)) return;
            var data = __instance.GetSourceCharacterData();
            if (data == null) return;
            EnemyBalanceSpawnPatch.ApplyInitialClassicPower(__instance, ___saveManager, data);
        }
    }

    /// <summary>Records the spawn snapshot and shows the shard marker where shards matter.</summary>
    internal static void OnSpawn(SaveManager save, CharacterState state, CharacterData unit,
        int shards, int nativeAttack, int nativeHealth, bool boss)
    {
        // Preview spawns and divinity battle spawns get neither a snapshot nor a marker.
        if (save.PreviewMode || ClassicDivinityBattle.TryGet(save.GetCurrentScenarioData()?.GetSpawnPattern(), out _)) return;
        if (ClassicTitanCycles.Current(save) != null)
        {
            // The old entry is removed first because ConditionalWeakTable.Add throws on an
            // existing key, so a second spawn replaces the snapshot.
            Powers.Remove(state);
            Powers.Add(state, new SpawnPower { Shards = shards, NativeAttack = nativeAttack,
                NativeHealth = nativeHealth, Boss = boss });
        }

        var profile = ChosenBaseStats.Find(unit, save);
        // Outside a titan cycle, the marker can still be set even though no snapshot is kept.
        if (shards > 0 && (boss || unit.IsChosenVariant() || HasShardCurves(profile)))
            SetMarker(state, shards);
    }

    internal static void Refresh(SaveManager save,
        System.Collections.Generic.IReadOnlyList<CharacterState> enemies, int shards)
    {
        // The loop walks a copy of the list, so the list can change while effects are added or
        // removed.
        foreach (var state in enemies.ToArray())
            if (state != null && state.IsAlive && Powers.TryGetValue(state, out var spawn) && spawn.Shards != shards)
            {
                var unit = state.GetSourceCharacterData();
                if (unit == null) continue;
                var previousShards = spawn.Shards;
                spawn.Shards = shards;
                var profile = ChosenBaseStats.Find(unit, save);
                // Old and new stats come from the same formula and only the change is applied,
                // which keeps other buffs and damage; an attack curve of 5 at 2 shards and 8 at 3
                // adds 3.
                var oldStats = At(save, unit, spawn, profile, previousShards);
                var newStats = At(save, unit, spawn, profile, shards);
                var attackDelta = newStats.Attack - oldStats.Attack;
                var healthDelta = newStats.Health - oldStats.Health;
                if (attackDelta != 0)
                    state.SetAttackDamage((int)Math.Max(0L, Math.Min(int.MaxValue,
                        (long)state.GetUnbuffedAttackDamage() + attackDelta)));
                if (healthDelta != 0 && state.GetLinkedCharacterState() == null)
                {
                    var maximumHealth = state.GetMaxHP();
                    // Max health is clamped to 1 through 99999, and current health moves by the
                    // change actually applied. With max 10, health 4 and a delta of -6, the result
                    // is max 4 and health 1.
                    var newMaximumHealth = (int)Math.Max(1L, Math.Min(99999L, (long)maximumHealth + healthDelta));
                    var effectiveDelta = newMaximumHealth - maximumHealth;
                    state.SetHealth(Math.Max(1, state.GetHP() + effectiveDelta), newMaximumHealth);
                }
                if (profile != null)
                {
                    foreach (var status in profile.Statuses)
                    {
                        // Each status value is truncated to an int at both shard counts before the
                        // two are subtracted.
                        var delta = (int)status.Value.At(shards) - (int)status.Value.At(previousShards);
                        if (delta != 0) ChangeStatus(state, status.Key, delta);
                    }
                    EnemyUnitTriggers.Refresh(state, unit, save, profile, previousShards, shards);
                }
                if (spawn.Boss || unit.IsChosenVariant() || HasShardCurves(profile)) SetMarker(state, shards);
                state.UpdateCharacterStateUI();
            }
    }

    /// <summary>
    /// Bosses scale their native stats with the boss formula; other units use profile curves and
    /// fall back, stat by stat, to the card's values.
    /// </summary>
    private static (int Attack, int Health) At(SaveManager save, CharacterData unit,
        SpawnPower power, EnemyUnitProfile profile, int shards)
        => power.Boss
            ? ClassicBossStats.Calculate(save, unit, power.NativeAttack, power.NativeHealth, shards)
            : ((int)(profile?.Attack?.At(shards) ?? unit.GetAttackDamage()),
               (int)(profile?.Health?.At(shards) ?? unit.GetHealth()));

    /// <summary>
    /// True when attack, health, a status, a trigger threshold, or any trigger effect value, status
    /// or upgrade varies with shards.
    /// </summary>
    private static bool HasShardCurves(EnemyUnitProfile profile)
    {
        if (profile == null) return false;
        if (profile.Attack?.VariesWithShards == true ||
            profile.Health?.VariesWithShards == true || Varies(profile.Statuses)) return true;
        return profile.Triggers.Values.Any(trigger => trigger.Threshold?.VariesWithShards == true ||
            trigger.Effects.Values.Any(effect => Varies(effect.Values) || Varies(effect.Statuses) ||
                effect.Upgrade != null && (Varies(effect.Upgrade.Values) || Varies(effect.Upgrade.Statuses))));
    }

    private static bool Varies(IReadOnlyDictionary<string, ShardValue> values)
        => values.Values.Any(value => value.VariesWithShards);

    private static void ChangeStatus(CharacterState state, string id, int delta)
    {
        // Stacks are only added for ids the manager knows, and only removed when some are present.
        if (delta > 0)
        {
            if (AllGameManagers.Instance.GetStatusEffectManager().GetStatusEffectDataById(id) != null)
                state.AddStatusEffect(id, delta, MarkerParams, null, false, false, false, false, true);
        }
        else if (state.GetStatusEffectStacks(id) > 0)
            state.RemoveStatusEffect(id, -delta, false);
    }

    private static void SetMarker(CharacterState state, int shards)
    {
        var manager = AllGameManagers.Instance?.GetStatusEffectManager();
        if (manager == null) return;
        // The first call builds and registers the data; later calls find it by id and skip this
        // block.
        if (manager.GetStatusEffectDataById(StatusId) == null)
        {
            var data = new StatusEffectData();
            Set(data, "statusId", StatusId);
            // The state name points at the empty ClassicShardPowerState subclass below.
            Set(data, "statusEffectStateName", typeof(ClassicShardPowerState).AssemblyQualifiedName);
            Set(data, "displayCategory", MarkerCategory);
            // If the shard sprite does not load, the spell shield's icon is used instead.
            Set(data, "icon", DivineTempleServiceUI.LoadSprite("PactShards.png") ??
                manager.GetStatusEffectDataById("spell shield")?.GetIcon());
            Set(data, "scalesInEndless", false);
            Set(data, "showNotificationsOnRemoval", false);
            StatusEffectManager.StatusIdToLocalizationExpression[StatusId] = TextKey;
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "_CardText", "shardStatus.name", "Shard Power");
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "_Stack_CardText", "shardStatus.stack", "Shard Power {0}");
            const string Description = "Shows the shard count for this unit. Shards govern Chosen replacement and " +
                "the applicable stat, status, and trigger bonuses.";
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "_CharacterTooltipText",
                "shardStatus.tooltip", Description);
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "_CardTooltipText", "shardStatus.tooltip", Description);
            manager.GetAllStatusEffectsData().GetStatusEffectData().Add(data);
        }
        // Stacks are capped at 9999 and moved by the difference; 12 shards with 9 stacks adds 3,
        // while 0 shards with 5 stacks removes 5.
        var delta = Math.Min(shards, 9999) - state.GetStatusEffectStacks(StatusId);
        if (delta != 0) ChangeStatus(state, StatusId, delta);
    }

    /// <summary>
    /// Each call looks up a field of StatusEffectData by name through reflection.
    /// </summary>
    private static void Set(StatusEffectData data, string field, object value)
        => AccessTools.Field(typeof(StatusEffectData), field).SetValue(data, value);

    [HarmonyPatch(typeof(StatusEffectManager), nameof(StatusEffectManager.GetTMPSpriteTag),
        new Type[] { typeof(string) })]
    private static class TooltipIcon
    {
        // The shard status gets its own sprite tag; every other id keeps the native result.
        private static void Postfix(string statusId, ref string __result)
            => __result = statusId == StatusId ? "<sprite name=\"PactShards\">" : __result;
    }
}

public sealed class ClassicShardPowerState : StatusEffectState { }
