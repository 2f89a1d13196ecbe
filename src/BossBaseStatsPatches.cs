using System;
using HarmonyLib;
using UnityEngine;
using DG.Tweening;
using TMPro;

namespace DivineWar
{
    // Boss statistics are changed when spawned; the relic preview still uses native base stats,
    // so UI preview/reward prediction must use the same effective stats.
    [HarmonyPatch(typeof(CharacterState), "InitialSetup")]
    internal static class BossBaseStatsSpawnPatch
    {
        /// <summary>
        /// Only enemies (the Heroes team) are affected. Current and max health are both set to the
        /// effective value.
        /// </summary>
        private static void Postfix(CharacterState __instance, CharacterState.CharacterStateSetup setup)
        {
            if (setup.characterTeam != Team.Type.Heroes ||
                !EnemyBalance.TryGetBaseStats(setup.allGameManagers.GetSaveManager(), setup.characterData, out var stats)) return;
            __instance.SetAttackDamage(stats.Item1);
            __instance.SetHealth(stats.Item2, stats.Item2);
        }
    }

    [HarmonyPatch(typeof(RelicEffectModifyCharacterAttackOrHealthPercentage), "GetStatAdjustment")]
    internal static class BossBaseStatsPercentagePreviewPatch
    {
        /// <summary>
        /// Previews use the effective base stats in place of native data. Only adjustments that are
        /// already non-zero are replaced. Example: effective attack 20 with a modification of 1.5
        /// gives ceil(30) − 20 = 10.
        /// </summary>
        private static void Postfix(CharacterData characterData, Team.Type team, float ___percentModification,
            CharacterStatAdjustment __result)
        {
            if (__result == null || team != Team.Type.Heroes ||
                !EnemyBalance.TryGetBaseStats(AllGameManagers.Instance?.GetSaveManager(), characterData, out var stats)) return;
            if (__result.attackAdjustment != 0)
                __result.attackAdjustment = Mathf.CeilToInt(stats.Item1 * ___percentModification) - stats.Item1;
            if (__result.healthAdjustment != 0)
                __result.healthAdjustment =
                    Mathf.CeilToInt(stats.Item2 * ___percentModification) - stats.Item2;
        }
    }
}
