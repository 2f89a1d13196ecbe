/*
 * Rewrites two run-start methods so each call to SaveManager.GetHasSeenFtueScenario calls
 * UseStandardSetup. The opcode becomes Call because the replacement is static; the SaveManager
 * already on the stack becomes its argument.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MapObjects.MapNodeData;

namespace DivineWar; [HarmonyPatch]static class UseClassicDivineSetup{static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(GameStateManager),"InnerStartNextRun");yield return AccessTools.Method(typeof(RunSetupScreen),"StartRun");}static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){var original=AccessTools.Method(typeof(SaveManager),"GetHasSeenFtueScenario");var replacement=AccessTools.Method(typeof(UseClassicDivineSetup),"UseStandardSetup");foreach(var instruction in instructions){if(instruction.Calls(original)){instruction.opcode=OpCodes.Call;instruction.operand=replacement;}yield return instruction;}}
/// <summary>
/// True for classic divine slots, or whenever the scenario has been seen.
/// </summary>
static bool UseStandardSetup(SaveManager save)=>SaveSlot.IsClassicDivine(save)||save.GetHasSeenFtueScenario();}
