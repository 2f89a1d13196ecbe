using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DivineWar
{
    // Overrides the repeat counts of an enemy unit's boss action groups with
    // the values chosen for it, scaled by the current Pact Shards.
    [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.InitialSetup))]
    internal static class EnemyBossActionGroups
    {
        /// <summary>
        /// Stands in for GetBossActionData inside InitialSetup. Non-enemy units, and units with
        /// no chosen repeats, get the unit's own list back; otherwise a new list is returned, so
        /// the list from GetBossActionData is never modified here.
        /// </summary>
        private static List<ActionGroupData> Read(
            CharacterData unit,
            CharacterState state
        )
        {
            List<ActionGroupData> groups = unit.GetBossActionData();
            if (state.GetTeamType() != Team.Type.Heroes)
                return groups;
            var save = AllGameManagers.Instance?.GetSaveManager();
            Dictionary<int, ShardValue> repeats =
                ChosenBaseStats.Find(unit, save, false)?.BossRepeats;
            if (repeats == null || repeats.Count == 0)
                return groups;

            var result = new List<ActionGroupData>(groups);
            FieldInfo repeatCount = AccessTools.Field(
                typeof(ActionGroupData),
                "_numRepeats"
            );
            int shards = ChosenBaseStats.Shards(save);
            foreach (KeyValuePair<int, ShardValue> rule in repeats)
            {
                // Rules keyed past the last group are ignored.
                if (rule.Key >= result.Count)
                    continue;
                // The repeat count is written to the clone, which then takes the group's place in
                // the new list.
                ActionGroupData copy = EnemyUnitTriggers.Clone(result[rule.Key]);
                repeatCount.SetValue(copy, (int)rule.Value.At(shards));
                result[rule.Key] = copy;
            }
            return result;
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            MethodInfo getter = AccessTools.Method(
                typeof(CharacterData),
                nameof(CharacterData.GetBossActionData)
            );
            MethodInfo read = AccessTools.Method(
                typeof(EnemyBossActionGroups),
                nameof(Read)
            );
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(getter))
                {
                    yield return instruction;
                    continue;
                }

                // Load the state for Read and move the call's labels and
                // blocks onto that load so branches still reach the call.
                yield return new CodeInstruction(
                        OpCodes.Ldarg_0
                    )
                    .MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
                // Read is static, so the call becomes Call; the stack already holds the unit, then
                // the state loaded above, matching Read's parameter order.
                yield return new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Call,
                    operand = read,
                };
            }
        }
    }
}
