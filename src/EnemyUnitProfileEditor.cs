/*
 * Fills a unit's JSON profile row with editable defaults read from the unit's data, leaving keys
 * that already exist alone. Every number it adds is a flat curve whose base and max equal the
 * current value and whose step fields are zero, so a freshly filled row describes the unit as it
 * is until someone edits it. Starting statuses, trigger effects and card upgrades all go through
 * StatusRows, which merges entries by status id.
 */
using I2.Loc.SimpleJSON;using System.Globalization;using System.Linq;using System.Reflection;using HarmonyLib;
namespace DivineWar;

static class EnemyUnitProfileEditor
{
  internal static JSONClass Curve(double baseline)
  {var curve=new JSONClass();curve["base"]=Number(baseline);curve["shardsPerStep"]=new JSONData(0);curve["perStep"]=new JSONData(0);curve["max"]=Number(baseline);return curve;}
  /// <summary>
  /// Round-trip formatting with the invariant culture writes a double that parses back to the same
  /// value in any locale, e.g. 0.1 is written as "0.1", never "0,1".
  /// </summary>
  static JSONData Number(double value)=>new(value.ToString("R",CultureInfo.InvariantCulture));
  internal static void Fill(JSONClass row, CharacterData unit)
  {
    if(row["startingStatuses"]==null)row["startingStatuses"]=StatusRows(unit.GetStartingStatusEffects());
    // Also runs on rows that were already present, turning any stacks given as a plain number into
    // a curve.
    var starting=(JSONArray)row["startingStatuses"];foreach(var status in starting.Childs) if(status["stacks"] is JSONData amount)status["stacks"]=Curve(ShardValue.Number(amount,"stacks",0,true));
    // Ensures an armor row exists so it can be edited; its baseline is the summed armor stacks, or
    // 0 when the unit has no armor or no starting statuses.
    if(!starting.Childs.Any(status=>status["status"].Value=="armor"))starting.Add(new JSONClass{["status"]=new JSONData("armor"),["stacks"]=Curve(unit.GetStartingStatusEffects()?.Where(status=>status.statusId=="armor").Sum(status=>status.count)??0)});
    // Each trigger row stores its list position and trigger kind as an int; EnemyUnitTriggers
    // matches rules by this index and ignores a rule whose kind differs.
    if(row["triggers"]==null){var triggers=new JSONArray();var original=unit.GetTriggers();for(int triggerIndex=0;triggerIndex<original.Count;triggerIndex++){var effectsJson=new JSONArray();var effects=original[triggerIndex].GetEffects();for(int effectIndex=0;effectIndex<effects.Count;effectIndex++)effectsJson.Add(EffectRow(effects[effectIndex],effectIndex));triggers.Add(new JSONClass{["index"]=new JSONData(triggerIndex),["kind"]=new JSONData((int)original[triggerIndex].GetTrigger()),["enabled"]=new JSONData(true),["threshold"]=Curve(original[triggerIndex].GetTriggerAtThreshold()),["effects"]=effectsJson});}row["triggers"]=triggers;}
    var bossActions=unit.GetBossActionData();
    if(bossActions.Count>0&&row["bossActionGroups"]==null){var actions=new JSONArray();for(int actionIndex=0;actionIndex<bossActions.Count;actionIndex++)actions.Add(new JSONClass{["index"]=new JSONData(actionIndex),["repeats"]=Curve(bossActions[actionIndex].GetNumRepeats())});row["bossActionGroups"]=actions;}
  }
  static JSONClass EffectRow(CardEffectData effect,int index)
  {var values=new JSONClass();
    foreach(var field in EnemyUnitProfile.EffectIntFields.Concat(EnemyUnitProfile.EffectFloatFields)){var baseline=System.Convert.ToDouble(AccessTools.Field(typeof(CardEffectData),field).GetValue(effect));
      // Zero fields are left out to keep rows short, except paramInt and, when the effect uses an
      // int range, its min and max, which are listed even at zero.
      if(baseline!=0 || field=="paramInt" || (effect.GetUseIntRange() && (field=="paramMinInt" || field=="paramMaxInt")))values[field]=Curve(baseline);}
    var row=new JSONClass{["index"]=new JSONData(index),["kind"]=new JSONData(effect.GetEffectStateName()),["enabled"]=new JSONData(true),["values"]=values,["statuses"]=StatusRows(effect.GetParamStatusEffects())};
    var upgrade=effect.GetParamCardUpgradeData();if(upgrade!=null){var upgradeValues=new JSONClass();foreach(var field in EnemyUnitProfile.UpgradeIntFields){int curveValue=(int)AccessTools.Field(typeof(CardUpgradeData),field).GetValue(upgrade);if(curveValue!=0)upgradeValues[field]=Curve(curveValue);}row["cardUpgrade"]=new JSONClass{["kind"]=new JSONData(upgrade.GetAssetKey()),["values"]=upgradeValues,["statuses"]=StatusRows(upgrade.GetStatusEffectUpgrades())};}
    return row;
  }
  static JSONArray StatusRows(System.Collections.Generic.IEnumerable<StatusEffectStackData> statuses){var rows=new JSONArray();if(statuses==null)return rows;
    // Duplicate ids are merged with summed counts, e.g. armor 3 and armor 2 become one armor row
    // whose curve has base 5.
    foreach(var group in statuses.GroupBy(status=>status.statusId,System.StringComparer.Ordinal))rows.Add(new JSONClass{["status"]=new JSONData(group.Key),["stacks"]=Curve(group.Sum(status=>status.count))});
    return rows;
  }
}
