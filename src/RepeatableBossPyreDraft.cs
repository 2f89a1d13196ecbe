/*
 * On divine region boss nodes, swaps soul draft rewards for the cloned pyre draft and removes
 * region upgrade rewards. A second prefix makes that clone offer every choice in its draft pool.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MapObjects.MapNodeData;

namespace DivineWar;

[HarmonyPatch(typeof(NodeDistanceData), "GetBattleRewards")]
static class SwapRegionBossRewards {
	static void Postfix(NodeDistanceData __instance, SaveManager saveManager, ref List<GrantableRewardData> __result) {
		if (!SaveSlot.IsRegionDivine(saveManager) || __result == null || !BossRewardSwap.IsRegionBossReward(__instance, saveManager)) return;
		// Walks backward so RemoveAt doesn't shift entries not yet visited.
		for (int i = __result.Count - 1; i >= 0; i--)
			if (__result[i] is SoulDraftRewardData) {
				var replacement = BossRewardSwap.GetOrCreate(saveManager.GetAllGameData());
				// When no clone can be made, the soul reward is removed rather than kept.
				if (replacement == null) __result.RemoveAt(i); else { replacement.SetSaveManager(saveManager); __result[i] = replacement; }
			} else if (__result[i] is RegionRewardUpgradeRewardData)
				__result.RemoveAt(i);
	}
}

[HarmonyPatch(typeof(RelicDraftRewardData), "GetRelicsFromClasses")]
static class RepeatBossPyreChoices {
	static bool Prefix(RelicDraftRewardData __instance, List<CollectableRelicData> outList) {
		// Any other draft, or any non-divine run, keeps the game's class-based selection.
		if (!SaveSlot.IsRegionDivine() || __instance.GetID() != BossRewardSwap.RewardId) return true;
		outList.Clear();
		__instance.DraftPool.GetAllChoices(outList);
		return false;
	}
}
