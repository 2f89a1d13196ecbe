/*
 * Produces shard-scaled copies of card upgrade assets for enemy effects and caches them. Apply
 * compares each rule value, taken at the current shard count, with the source asset and copies the
 * asset on the first difference, so an unchanged upgrade comes back as the same object.
 * EnemyEffectAssets keys copies by source, rule object and shard count. Key must run before any
 * cache lookup, because it destroys and clears every stored copy whenever the chosen settings,
 * save manager, run id or distance differ from the previous call.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib;
namespace DivineWar;
static class EnemyUnitEffectUpgrades
{
  /// <summary>
  /// Reflection handles for each integer field a rule may set; a rule value whose name is not in
  /// UpgradeIntFields makes the lookup in Apply throw.
  /// </summary>
  static readonly Dictionary<string,FieldInfo> Fields = EnemyUnitProfile.UpgradeIntFields.ToDictionary(field=>field, field=>AccessTools.Field(typeof(CardUpgradeData),field));
  static readonly FieldInfo Statuses = AccessTools.Field(typeof(CardUpgradeData),"statusEffectUpgrades");
  internal static CardUpgradeData Apply(CardUpgradeData source, EnemyUnitProfile.UpgradeRule rule, int shards)
  {if(rule.Kind!=null&&rule.Kind!=source.GetAssetKey()) return source;
    var key = EnemyEffectAssets.Key(source,rule,shards);if(EnemyEffectAssets.Copies.TryGetValue(key,out var cached)) return (CardUpgradeData)cached;CardUpgradeData upgrade = null;
    foreach(var pair in rule.Values){var field=Fields[pair.Key];var value=(int)pair.Value.At(shards);if(value!=(int)field.GetValue(source)){upgrade??=EnemyEffectAssets.Copy(source);field.SetValue(upgrade,value);}}
  // The result of ChosenStartingStatuses.Apply is compared by reference, so only a different array
  // counts as a change, and it is stored as a list on the copy.
  if(rule.Statuses.Count>0){var current=source.GetStatusEffectUpgrades().ToArray();var values=ChosenStartingStatuses.Apply(current,rule.Statuses,shards,false);if(values!=current){upgrade??=EnemyEffectAssets.Copy(source);Statuses.SetValue(upgrade,values.ToList());}}
  // Unchanged sources are not cached, so the same inputs repeat the field comparisons on the next
  // call.
  if(upgrade==null) return source;EnemyEffectAssets.Copies.Add(key,upgrade);return upgrade;
  }
}
static class EnemyEffectAssets
{
  static ChosenSettings settings;static SaveManager currentSave;static string run;static int distance;
  internal static readonly Dictionary<(GameData,object,int),GameData> Copies = new();
  internal static (GameData,object,int) Key(GameData source, object rules, int shards)
  {var save=AllGameManagers.Instance?.GetSaveManager();var runId=Plugin.RunId(save);var currentDistance=save?.GetCurrentDistance()??0;
    if(!ReferenceEquals(settings,Plugin.Settings.Chosen)||save!=currentSave||run!=runId||distance!=currentDistance){foreach(var copy in Copies.Values)UnityEngine.Object.Destroy(copy);Copies.Clear();settings=Plugin.Settings.Chosen;currentSave=save;run=runId;distance=currentDistance;}
    return (source,rules,shards);
  }
  internal static T Copy<T>(T source) where T:GameData
  {var copy=UnityEngine.Object.Instantiate(source);copy.name=source.name;return copy;}
}
