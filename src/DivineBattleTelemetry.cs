/*
 * Records per-battle telemetry for Divine runs into a history report kept with the save. Begin
 * opens a record when a battle is entered. Harmony patches then pass enemy spawns, boss bonuses
 * and pyre HP changes through Update, which edits only the last record and only while that battle
 * is still running. Complete closes the record after the game appends its own battle record. A
 * record is matched by its ordinal (the game's battle-record count plus one while the battle runs,
 * and equal to that count once it is recorded) together with map distance. Each step reads the
 * report, edits it and writes it back.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using I2.Loc.SimpleJSON;
using UnityEngine;

namespace DivineWar
{
    internal static class DivineBattleTelemetry
    {
        internal static void Begin(SaveManager save, int shards)
        {
            DivineHistoryStorage.Safely(delegate
            {
                if (!EnemyBalance.IsActive(save) || save.PreviewMode) return;
                var realSave = DivineRunState.ActiveData(save);
                var report = DivineHistoryStorage.Read(realSave, true);
                if (report == null) return;
                // The ordinal is one past the battles the game has already recorded; for example,
                // 3 recorded battles give ordinal 4.
                int ordinal = realSave.GetBattleRecords().Count + 1;
                // Removing records at or past this ordinal discards leftovers from a battle that
                // was entered but never recorded, so the new record is the only one with this
                // ordinal.
                report.battles.RemoveAll(battle => battle.ordinal >= ordinal);
                // Stored mode JSON is cleared from every configuration row, and new rows are added
                // without it, so the report keeps only hashes and versions.
                foreach (var configuration in report.configurations) configuration.effectiveModeJson = null;
                var config = DivineEffectiveConfig.Capture(Plugin.Settings);
                // Every battle with the same hash and mod version shares one configuration row; a
                // row is added only when none matches both values.
                if (!report.configurations.Any(row => row.hash == config.hash && row.modVersion == config.modVersion))
                    report.configurations.Add(new DivineConfigRecord { hash = config.hash, modVersion = config.modVersion });
                report.battles.Add(new DivineBattleRecord { ordinal = ordinal, loopIndex = save.GetRunState().GetLoopIndex(),
                    mapDistance = save.GetCurrentDistance(), entranceShards = shards, scenarioId = save.GetCurrentScenarioData()?.GetID(),
                    scenario = save.GetCurrentScenarioData()?.GetBattleName(), configHash = config.hash,
                    modVersion = config.modVersion });
                DivineHistoryStorage.Write(realSave, report);
            });
        }
        /// <summary>
        /// Applies an edit to the current battle's open record and writes the report back. It does
        /// nothing outside a battle or its intro, in preview mode, or when the last record is
        /// completed, comes from another map distance, or has an ordinal other than the recorded
        /// count plus one.
        /// </summary>
        private static void Update(SaveManager save, Action<DivineBattleRecord> update)
        {
            DivineHistoryStorage.Safely(delegate
            {
                if (!EnemyBalance.IsActive(save) || save.PreviewMode || (!save.IsInBattle() && !save.IsInBattleIntro())) return;
                var realSave = DivineRunState.ActiveData(save);
                var report = DivineHistoryStorage.Read(realSave, false);
                var battle = report?.battles.LastOrDefault();
                if (battle == null || battle.completed || battle.mapDistance != save.GetCurrentDistance() ||
                    battle.ordinal != realSave.GetBattleRecords().Count + 1) return;
                update(battle);
                DivineHistoryStorage.Write(realSave, report);
            });
        }
        internal static void Spawned(SaveManager save, CharacterState character, CharacterData unit)
        {
            // Characters spawned in preview mode are not counted.
            if (character == null || unit == null || character.SpawnedInPreviewMode) return;
            Update(save, battle =>
            {
                // A character id already in spawnedIds is skipped, so each character counts only
                // once per record.
                if (battle.spawnedIds.Contains(character.CheatId)) return;
                battle.spawnedIds.Add(character.CheatId);
                string key = unit.GetAssetKey();
                // A unit counts as elite when the wave settings mark it elite or the pact-shard
                // settings list it as a variant.
                bool elite = Plugin.Settings.EnemyBalance.Waves.IsElite(key) ||
                             Plugin.Settings.EnemyBalance.PactShards.IsVariant(key);
                battle.enemiesSpawned++;
                if (elite) battle.eliteEnemiesSpawned++;
                // Counts are keyed by asset key and elite flag together, so the same unit spawned
                // as normal and as elite gets two rows.
                var row = battle.enemies.Find(count => count.unit == key && count.elite == elite);
                if (row == null) battle.enemies.Add(row = new DivineEnemyCount { unit = key, elite = elite });
                row.count++;
            });
        }
        /// <summary>
        /// Finds or creates the boss row, keyed by both the character id and the source asset key.
        /// </summary>
        private static DivineBossBonus Boss(DivineBattleRecord battle, CharacterState character)
        {
            string key = character.GetSourceCharacterData().GetAssetKey();
            var row = battle.bosses.Find(x => x.characterId == character.CheatId && x.unit == key);
            if (row == null) battle.bosses.Add(row = new DivineBossBonus { characterId = character.CheatId, unit = key });
            return row;
        }
        internal static void BossStats(SaveManager save, CharacterState character, int attack, int health)
        {
            // Bonuses add up across calls; two calls that each add 2 attack leave the row at 4.
            Update(save, battle => { var row = Boss(battle, character); row.attack += attack; row.health += health; });
        }
        internal static void BossStatus(SaveManager save, CharacterState character, string status, int stacks)
        {
            Update(save, battle =>
            {
                var row = Boss(battle, character);
                var bonus = row.statuses.Find(x => x.status == status);
                if (bonus == null) row.statuses.Add(bonus = new DivineStatusBonus { status = status });
                bonus.stacks += stacks;
            });
        }
        internal static void Pyre(SaveManager save, int before, int requested, int after)
        {
            var change = PyreDelta(before, requested, after);
            // When neither damage nor healing changed, the report is not read or written.
            if (change.Damage == 0 && change.Healing == 0) return;
            Update(save, battle => { battle.pyreDamage += change.Damage; battle.pyreHealing += change.Healing; });
        }
        /// <summary>
        /// Splits a pyre HP change into damage and healing. When a positive HP was requested, or HP
        /// ended at zero or below, the result is the plain difference: before 10 and after 7 give
        /// (3, 0), and before 4 and after 9 give (0, 5). When 0 was requested but HP ended above
        /// zero, the whole old HP counts as damage and the new HP as healing: before 10 and after 6
        /// give (10, 6).
        /// </summary>
        internal static (int Damage, int Healing) PyreDelta(int before, int requested, int after)
        {
            if (requested > 0 || after <= 0)
                return (Math.Max(0, before - after), Math.Max(0, after - before));
            return (Math.Max(0, before), after);
        }
        /// <summary>
        /// Runs after the game has added its own battle record. The last report record must
        /// therefore have an ordinal equal to the recorded count, and its map distance and loop
        /// index must match the battle index and loop index of that newest game record.
        /// </summary>
        internal static void Complete(SaveData save)
        {
            DivineHistoryStorage.Safely(delegate
            {
                var report = DivineHistoryStorage.Read(save, false);
                var battle = report?.battles.LastOrDefault();
                var completed = save.GetBattleRecords().LastOrDefault();
                if (battle == null || completed == null || battle.completed ||
                    battle.ordinal != save.GetBattleRecords().Count || battle.mapDistance != completed.battleIndex ||
                    battle.loopIndex != completed.loopIndex) return;
                // Once completed is set, Update no longer edits this record and a second Complete
                // returns early.
                battle.completed = true;
                battle.won = completed.WonBattle();
                battle.turns = completed.turnsLasted;
                battle.totalTurns = completed.totalTurns;
                DivineHistoryStorage.Write(save, report);
            });
        }
    }

    [HarmonyPatch(typeof(HeroManager), "CreateHeroState")]
    internal static class RecordDivineEnemySpawns
    {
        /// <summary>
        /// Wraps the character-created callback so each spawn in a live Divine battle is reported
        /// before the game's own callback runs; creation in preview state is left unwrapped.
        /// </summary>
        private static void Prefix(ref Action<CharacterState, CharacterData> afterCharacterCreated,
            bool createInPreviewState, SaveManager ___saveManager)
        {
            if (createInPreviewState || ___saveManager.PreviewMode || !EnemyBalance.IsActive(___saveManager)) return;
            // A ref parameter cannot be captured by a lambda, so the original callback is copied
            // to a local first.
            var original = afterCharacterCreated;
            var save = ___saveManager;
            afterCharacterCreated = delegate(CharacterState character, CharacterData unit)
            {
                DivineBattleTelemetry.Spawned(save, character, unit);
                // The original callback may be null, hence the null-conditional invoke.
                original?.Invoke(character, unit);
            };
        }
    }

    [HarmonyPatch(typeof(SaveManager), "SetTowerHP")]
    internal static class RecordDivinePyreChanges
    {
        /// <summary>
        /// Harmony passes this tuple from the prefix to the postfix. It holds the HP before the
        /// change and the requested HP, with a negative setHP stored as 0.
        /// </summary>
        private static void Prefix(SaveManager __instance, int setHP, out (int Before, int Requested) __state)
        {
            __state = (__instance.GetTowerHP(), Math.Max(0, setHP));
        }
        private static void Postfix(SaveManager __instance, (int Before, int Requested) __state)
        {
            // Reads HP again after the game has applied the change, so PyreDelta sees the actual
            // result.
            DivineBattleTelemetry.Pyre(__instance, __state.Before, __state.Requested, __instance.GetTowerHP());
        }
    }

    [HarmonyPatch(typeof(SaveData), "RecordBattleComplete")]
    internal static class CompleteDivineBattleMetrics
    {
        /// <summary>
        /// The same completion runs after RecordBattleComplete and after RecordBattleLost.
        /// </summary>
        private static void Postfix(SaveData __instance) { DivineBattleTelemetry.Complete(__instance); }
    }

    [HarmonyPatch(typeof(SaveData), "RecordBattleLost")]
    internal static class CompleteDivineLostBattleMetrics
    {
        private static void Postfix(SaveData __instance) { DivineBattleTelemetry.Complete(__instance); }
    }
}
