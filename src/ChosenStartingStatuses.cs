/*
 * Swaps in an adjusted starting status list wherever five game methods read a unit's base list:
 * Harmony transpilers turn each call to GetStartingStatusEffects or load of startingStatusEffects
 * into a call to Read or ReadForSpawn. Read applies the unit's profile statuses, scaled by its
 * shard count, through Apply and then adds enemy shard preview stacks. The spawn and relic
 * spawn-scaling patches also pass a state, so there only Heroes-team and logbook units change;
 * tooltip and preview patches adjust every unit.
 */
namespace DivineWar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

internal static class ChosenStartingStatuses
{
  /// <summary>
  /// Each step falls back to the list it was given: a missing or empty profile skips Apply, and a
  /// null preview for the unit returns the list as it stands.
  /// </summary>
  private static StatusEffectStackData[] Read(CharacterData unit)
  {
    var save = AllGameManagers.Instance?.GetSaveManager();
    var profile = ChosenBaseStats.Find(unit, save, true);
    var original = unit.GetStartingStatusEffects();
    if (profile is { Statuses.Count: > 0 })
      original = Apply(
        original,
        profile.Statuses,
        ChosenBaseStats.ShardsForUnit(unit, save)
      );
    return EnemyShardPreview.ForUnit(unit)?.AddStartingStacks(original) ?? original;
  }

  /// <summary>
  /// Only enemies (the Heroes team) and logbook units get the adjusted list. Any other team spawns
  /// with the unmodified base list.
  /// </summary>
  private static StatusEffectStackData[] ReadForSpawn(CharacterData unit, CharacterState state)
  {
    return state.GetTeamType() == Team.Type.Heroes || ChosenBaseStats.IsLogbookUnit(unit)
      ? Read(unit)
      : unit.GetStartingStatusEffects();
  }

  /// <summary>
  /// Returns original itself when nothing differs, and copies it into a list only at the first
  /// status that changes. Status ids unknown to the status effect manager are ignored. A changed
  /// entry keeps its position and fromPermanentUpgrade flag, and a new one with positive stacks
  /// goes to the end. Example: original [A:2, B:1] with B resolving to 3 yields [A:2, B:3]; with B
  /// resolving to 0, B is removed unless keepZero keeps it as B:0.
  /// </summary>
  internal static StatusEffectStackData[] Apply(
    StatusEffectStackData[] original,
    IReadOnlyDictionary<string, ShardValue>? statuses,
    int shards,
    bool keepZero = false
  )
  {
    if (statuses == null || statuses.Count == 0)
      return original;
    var manager = AllGameManagers.Instance?.GetStatusEffectManager();
    if (manager == null)
      return original;

    List<StatusEffectStackData>? effects = null;
    foreach (var status in statuses)
    {
      if (manager.GetStatusEffectDataById(status.Key) == null)
        continue;
      var stacks = (int)status.Value.At(shards);
      if (effects == null)
      {
        var current = Array.Find(original ?? Array.Empty<StatusEffectStackData>(),
          effect => effect.statusId == status.Key);
        // Skip when the status is absent and would get zero stacks, or present with the same
        // count; a present zero-count entry resolving to zero still goes on to removal unless
        // keepZero is set.
        if (current == null ? stacks == 0 : current.count == stacks && (keepZero || stacks > 0))
          continue;
        effects = new List<StatusEffectStackData>(original ?? Array.Empty<StatusEffectStackData>());
      }
      var index = effects.FindIndex(effect => effect.statusId == status.Key);
      var permanent = index >= 0 && effects[index].fromPermanentUpgrade;
      if (index >= 0)
        effects.RemoveAll(effect => effect.statusId == status.Key);
      if (stacks > 0 || keepZero && index >= 0)
        effects.Insert(
          index >= 0 ? index : effects.Count,
          new() { statusId = status.Key, count = stacks, fromPermanentUpgrade = permanent }
        );
    }
    return effects?.ToArray() ?? original;
  }

  /// <summary>
  /// Both the getter call and the field load take a CharacterData off the stack and leave an array,
  /// so either can become a static call that receives that unit as its first argument.
  /// </summary>
  private static IEnumerable<CodeInstruction> Redirect(
    IEnumerable<CodeInstruction> instructions,
    OpCode? stateArgument = null
  )
  {
    var getter = AccessTools.Method(typeof(CharacterData), nameof(CharacterData.GetStartingStatusEffects));
    var field = AccessTools.Field(typeof(CharacterData), "startingStatusEffects");
    var read = AccessTools.Method(
      typeof(ChosenStartingStatuses),
      stateArgument == null ? nameof(Read) : nameof(ReadForSpawn)
    );
    foreach (var instruction in instructions)
    {
      if (!instruction.Calls(getter) && !instruction.LoadsField(field))
      {
        yield return instruction;
        continue;
      }
      // The state argument is pushed after the unit to match ReadForSpawn's parameters, and it
      // takes the read's labels and exception blocks first, so branches that targeted the read
      // reach the push and the copied call below carries no second set.
      if (stateArgument != null)
        yield return new CodeInstruction(stateArgument.Value).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
      yield return new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = read };
    }
  }

  [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.SetupStartingStatusEffects))]
  private static class Spawn
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      return Redirect(instructions, OpCodes.Ldarg_0);
    }
  }

  [HarmonyPatch(typeof(CharacterData), nameof(CharacterData.GetStartingStatusEffectText))]
  private static class TooltipText
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      return Redirect(instructions);
    }
  }

  [HarmonyPatch(typeof(TooltipGenerator), nameof(TooltipGenerator.GetCharacterPreviewTooltips))]
  private static class PreviewKeywords
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      return Redirect(instructions);
    }
  }

  [HarmonyPatch(typeof(RelicEffectScaleStatusApplicationsOnSpawn), "ScaleStartingStatusEffects")]
  private static class RelicSpawnScaling
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      return Redirect(instructions, OpCodes.Ldarg_1);
    }
  }

  [HarmonyPatch(typeof(RelicEffectScaleStatusApplicationsOnSpawn), "ScaleStartingStatusEffectsForPreview")]
  private static class RelicPreviewScaling
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      return Redirect(instructions);
    }
  }
}
