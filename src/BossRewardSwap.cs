/*
 * Supplies a cloned relic-draft reward under a fixed id for region boss nodes, and tests whether a
 * node distance is a region's end. The clone is made lazily from the game's boss blessing draft
 * and cached in a static field; the Harmony prefix returns it whenever FindRewardData is asked for
 * that id.
 */
using HarmonyLib;
using UnityEngine;

namespace DivineWar;

/// <summary>
/// The id is written through reflection so lookups by RewardId match; with no source or pool it
/// logs and returns null without caching, so later calls retry.
/// </summary>
internal static class BossRewardSwap{internal const string RewardId="tch.divinewar.bossPyreDraft.v1";static RelicDraftRewardData reward;internal static RelicDraftRewardData GetOrCreate(AllGameData allData){if(reward)return reward;var source=(allData.FindRewardDataByName("BlessingDraftBoss")??allData.FindRewardData("3ba5d3bc-17d2-4cd2-9121-371f8c2e8043")) as RelicDraftRewardData;if(!source||!source.DraftPool){Plugin.Log("Classic boss pyre draft unavailable; omitting the soul reward.");return null;}var created=Object.Instantiate(source);created.name="DivineWarBossPyreDraft";AccessTools.Field(typeof(GameData),"id").SetValue(created,RewardId);reward=created;return reward;}
/// <summary>
/// Compares against each selectable region's end distance; a null save or missing run gives false.
/// </summary>
internal static bool IsRegionBossReward(NodeDistanceData distance,SaveManager save){var run=save?.GetRunData();if(!run)return false;for(int region=0;region<run.RegionRunData.NumSelectableRegions;region++)if(distance==run.GetDistanceData(RegionRunSetupHelper.GetRegionEndDistance(region)))return true;return false;}
}

/// <summary>
/// Returning false skips the game's lookup; it proceeds normally when the id differs or no clone
/// exists.
/// </summary>
[HarmonyPatch(typeof(AllGameData),"FindRewardData")]static class LoadDivineBossReward{static bool Prefix(AllGameData __instance,string id,ref GrantableRewardData __result){if(id!=BossRewardSwap.RewardId)return true;var reward=BossRewardSwap.GetOrCreate(__instance);if(!reward)return true;__result=reward;return false;}}
