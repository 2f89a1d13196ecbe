/*
 * Decides which difficulty rules apply to the current battle, loading the profile library lazily
 * from difficulty-profiles.json beside the settings file. At returns the default, empty scope when
 * the rules are neutral or no run is loaded, for classic runs past battle 8 or in the finale,
 * looping or divinity battles, and for a non-classic boss from battle 10 on or in the Lifemother
 * boss scenario.
 */
namespace DivineWar;
using System;
using System.IO;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;

internal static class DifficultyRuntime
{
  private static DifficultyLibrary? library;
  internal static DifficultyLibrary Library => library ??= new(Path.Combine(
    Path.GetDirectoryName(ModeSettings.ConfigPath)!, "difficulty-profiles.json"), Plugin.Error);
  internal static int ChosenBudgetPercent(SaveManager? save, bool classic)
    => At(save, classic).Percent(DifficultyField.ChosenBudget);

  internal static DifficultyScope At(SaveManager? save, bool classic, CharacterData? unit = null)
  {
    var rules = Plugin.Settings.Difficulty.For(classic);
    if (rules == null || rules.IsNeutral || save?.GetRunState() == null)
      return default;
    // Battles count from 1, so a run with no completed battles is in battle 1.
    var battle = save.GetRunState()!.GetNumBattlesCompleted() + 1;
    var scenario = save.GetCurrentScenarioData();
    if (classic && (battle > 8
      || scenario?.GetID() == ClassicDivineFinale.NativeScenarioId
      || (scenario?.GetSpawnPattern()?.GetIsLoopingScenario() ?? false)
      || ClassicDivinityBattle.TryGet(scenario?.GetSpawnPattern(), out _)))
      return default;
    if (!classic && unit != null && EnemyBalance.IsBoss(unit) && (battle >= 10
      || (scenario?.name?.StartsWith("SoulSavior_R5_BossBattle_Lifemother_", StringComparison.Ordinal) ?? false)))
      return default;
    return new(rules, battle, scenario?.GetID(), scenario?.name, unit?.GetAssetKey());
  }

  internal static bool PreserveHealth(string? unit)
    => unit is "R3_Horde_T1_Decoy" or "R3_Horde_T3_Decoy_Ver2";
}
