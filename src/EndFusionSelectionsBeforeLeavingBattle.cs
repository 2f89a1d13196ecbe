using HarmonyLib;

namespace DivineWar;

// Leaving the battle is an explicit abort. Accepting a fusion is therefore
// complete before that transition; incomplete work cannot wait in memory for
// an unrelated later mutation of the save.
[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.LeaveGame))]
internal static class EndFusionSelectionsBeforeLeavingBattle
{
	private static void Prefix(SaveManager ___saveManager)
	{
		// Runs before LeaveGame, so fusion steps end against the save manager of the battle being
		// left.
		FusionSelectionStep.EndBattle(___saveManager);
	}
}
