/*
 * Swaps in an adjusted trigger list wherever game code reads a CharacterData's triggers: during
 * character trigger setup, in card text and in preview tooltips. Transpilers rewrite calls to
 * GetTriggers into calls to Read, or to ReadForSpawn during setup, and loads of the triggers field
 * into calls to ReadList. Read starts from the unit's own triggers and applies the profile's
 * triggers through EnemyUnitTriggers. It may strip one silence chosen unit's aura in classic mode,
 * then adds classic triggers and, when no shard preview exists, a savagery effect.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace DivineWar
{
    static class ClassicChosenSilenceAura
    {
        private static IReadOnlyList<CharacterTriggerData> Read(CharacterData unit)
        {
            var triggers = unit.GetTriggers();
            var save = AllGameManagers.Instance?.GetSaveManager();
            var profile = ChosenBaseStats.Find(unit, save, true);
            // Units without a base-stat profile keep their own triggers untouched.
            if (profile == null) return triggers;
            var shards = EnemyShardPreview.ForUnit(unit);
            // The shard preview's mode takes priority, and the save slot decides only when the
            // unit has no preview.
            bool classic = shards != null
                ? shards.Mode == DivineRunMode.DivineClassic
                : SaveSlot.IsClassicDivine(save);
            bool strip = !Plugin.Settings.Chosen.ClassicSilenceAuraEnabled && classic &&
                unit.GetAssetKey() == "EnchanterT3_Silence_Chosen";
            var result = EnemyUnitTriggers.Apply(triggers, profile.Triggers,
                strip, profile.Triggers.Count == 0
                    ? 0 : ChosenBaseStats.ShardsForUnit(unit, save));
            result = ClassicChosenAddedTriggers.Apply(unit, save, result);
            return shards != null ? result : ClassicTitanCycles.AddSavageryEffect(
                unit, save, result);
        }
        private static IReadOnlyList<CharacterTriggerData> ReadForSpawn(
            CharacterData unit, CharacterState state)
        {
            // Non-hero units outside the logbook keep their plain triggers, so only heroes and
            // logbook units are adjusted at spawn.
            if (state.GetTeamType() != Team.Type.Heroes &&
                !ChosenBaseStats.IsLogbookUnit(unit))
                return unit.GetTriggers();
            return Read(unit);
        }
        private static IEnumerable<CodeInstruction> Redirect(
            IEnumerable<CodeInstruction> instructions, bool spawn = false)
        {
            var getter = AccessTools.Method(typeof(CharacterData), "GetTriggers");
            var field = AccessTools.Field(typeof(CharacterData), "triggers");
            var read = AccessTools.Method(typeof(ClassicChosenSilenceAura),
                spawn ? nameof(ReadForSpawn) : nameof(Read));
            var asList = AccessTools.Method(typeof(ClassicChosenSilenceAura),
                nameof(ReadList));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(getter))
                {
                    // SetupTriggers is an instance method, so argument 0 is the CharacterState.
                    // Pushing it after the CharacterData already on the stack matches
                    // ReadForSpawn(unit, state). Labels and exception blocks move to this new
                    // first instruction so jumps still land before both loads.
                    if (spawn)
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0)
                            .MoveLabelsFrom(instruction)
                            .MoveBlocksFrom(instruction);
                    }
                    // The static call takes the same CharacterData off the stack that the instance
                    // call did, so the surrounding IL stays balanced.
                    yield return new CodeInstruction(instruction)
                        { opcode = OpCodes.Call, operand = read };
                }
                else if (instruction.LoadsField(field))
                {
                    // ldfld also takes the object reference, which becomes ReadList's argument,
                    // and the replacement leaves a List where the field value was.
                    yield return new CodeInstruction(instruction)
                        { opcode = OpCodes.Call, operand = asList };
                }
                else yield return instruction;
            }
        }
        private static List<CharacterTriggerData> ReadList(CharacterData unit)
        {
            var triggers = Read(unit);
            // Read's list is returned as is when it is already a List, and it is copied otherwise.
            return triggers as List<CharacterTriggerData> ??
                System.Linq.Enumerable.ToList(triggers);
        }
        [HarmonyPatch(typeof(CharacterState), "SetupTriggers")]
        private static class Spawn
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) =>
                Redirect(instructions, true);
        }
        [HarmonyPatch(typeof(CharacterData), "GetCharacterCardText")]
        private static class TooltipText
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => Redirect(instructions);
        }
        [HarmonyPatch(typeof(TooltipGenerator), "GetCharacterPreviewTooltips")]
        private static class PreviewKeywords
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => Redirect(instructions);
        }
    }
}
