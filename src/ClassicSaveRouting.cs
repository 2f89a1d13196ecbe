/*
 * Rewrites the native run-type save lookup so its one read of the singlePlayerSave field goes
 * through SaveSlot.RouteClassicSlot. Patching throws if there is no such read or more than one, so
 * a changed native method stops the patch instead of routing the wrong load.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace DivineWar;

/// <summary>Routes the native run-type save lookup through the selected Classic slot.</summary>
[HarmonyPatch(typeof(SaveManager), "GetSaveRunTypeDataImpl")]
internal static class ClassicSaveRouting
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var save = AccessTools.Field(typeof(SaveManager), "singlePlayerSave");
        var route = AccessTools.Method(typeof(SaveSlot), nameof(SaveSlot.RouteClassicSlot));
        bool found = false;
        foreach (var instruction in instructions)
        {
            if (!instruction.LoadsField(save)) { yield return instruction; continue; }
            if (found) throw new InvalidOperationException("Unexpected duplicate classic save lookup");
            found = true;
            // The copy keeps the original's labels, so jumps to the field load now land on the
            // dup. The stack goes from the instance, to the instance twice, to the instance with
            // its field, then adds argument 1 before the call.
            yield return new CodeInstruction(instruction) { opcode = OpCodes.Dup, operand = null };
            yield return new CodeInstruction(OpCodes.Ldfld, save);
            yield return new CodeInstruction(OpCodes.Ldarg_1);
            yield return new CodeInstruction(OpCodes.Call, route);
            // This cast gives the routed result the field's type again, as the native code that
            // follows expects.
            yield return new CodeInstruction(OpCodes.Castclass, save.FieldType);
        }
        if (!found) throw new InvalidOperationException("Native classic save lookup is missing");
    }
}
