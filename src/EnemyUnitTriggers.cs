/*
 * Rewrites enemy trigger and effect data according to a profile and shard count, cloning objects
 * only where a value actually changes. Apply builds a unit's trigger list, dropping disabled
 * triggers and effects and, when asked, enchant effects that apply silence; ApplyEffects and
 * ApplyEffect do the per-effect work and return null or the same object when nothing differs. Each
 * clone is recorded in a weak table against its native object. This lets Refresh map a live
 * character's trigger and effect states back to their list positions and rebuild only effects
 * whose values move between the previous and new shard counts.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Runtime.CompilerServices;using HarmonyLib;
namespace DivineWar;
static class EnemyUnitTriggers
{
  /// <summary>
  /// MemberwiseClone makes a shallow copy, so a clone shares lists and referenced assets with its
  /// source until a field is replaced through SetValue.
  /// </summary>
  internal static T Clone<T>(T source) where T:class => (T)CloneMethod.Invoke(source,null);
  static readonly MethodInfo CloneMethod = AccessTools.Method(typeof(object),"MemberwiseClone");
  static readonly FieldInfo TriggerEffects = AccessTools.Field(typeof(CharacterTriggerData),"effects");
  static readonly FieldInfo TriggerThreshold = AccessTools.Field(typeof(CharacterTriggerData),"triggerAtThreshold");
  static readonly FieldInfo TriggerDescription = AccessTools.Field(typeof(CharacterTriggerData),"descriptionKey");
  static readonly FieldInfo OriginalTriggerData = AccessTools.Field(typeof(CharacterTriggerState),"originalTriggerData");
  static readonly AccessTools.FieldRef<CharacterState,List<CharacterTriggerState>> ActiveTriggers = AccessTools.FieldRefAccess<CharacterState,List<CharacterTriggerState>>("triggers");
  /// <summary>
  /// Map each copied trigger or effect to the unmodified object it came from; weak keys let copies
  /// be collected without removing entries by hand.
  /// </summary>
  static readonly ConditionalWeakTable<CharacterTriggerData,CharacterTriggerData> NativeTriggers = new();
  static readonly ConditionalWeakTable<CardEffectData,CardEffectData> NativeEffects = new();
  static CharacterTriggerData CopyTrigger(CharacterTriggerData trigger)
  {var copy=Clone(trigger);NativeTriggers.Add(copy,NativeTriggers.TryGetValue(trigger,out var native)?native:trigger);return copy;}

  internal static CharacterTriggerData AppendEffect(CharacterTriggerData trigger,CardEffectData effect,string description)
  {var copy=CopyTrigger(trigger);TriggerEffects.SetValue(copy,trigger.GetEffects().Append(effect).ToList());TriggerDescription.SetValue(copy,description);return copy;}

  internal static IReadOnlyList<CharacterTriggerData> Apply(IReadOnlyList<CharacterTriggerData> original,IReadOnlyDictionary<int,EnemyUnitProfile.TriggerRule> rules,bool disableSilence,int shards)
  {if(rules.Count==0&&!disableSilence)return original; var result=new List<CharacterTriggerData>(original.Count);
    for(int triggerIndex=0;triggerIndex<original.Count;triggerIndex++)
    {var trigger=original[triggerIndex];rules.TryGetValue(triggerIndex,out var rule);if(rule?.Kind!=null&&rule.Kind!=(int)trigger.GetTrigger())rule=null;if(rule?.Enabled==false)continue;
      // A trigger whose effects were all removed is dropped, while one that had no effects to
      // begin with is kept. The threshold is truncated to int, e.g. a curve giving 2.7 yields 2.
      var effects=ApplyEffects(trigger.GetEffects(),rule?.Effects,disableSilence,shards);if(effects!=null&&effects.Count==0&&trigger.GetEffects().Count>0)continue;var threshold=(int)(rule?.Threshold?.At(shards)??trigger.GetTriggerAtThreshold());
      if(effects!=null||threshold!=trigger.GetTriggerAtThreshold()){trigger=CopyTrigger(trigger);if(effects!=null)TriggerEffects.SetValue(trigger,effects);TriggerThreshold.SetValue(trigger,threshold);}result.Add(trigger);}
  // Returning the original list when every element matches lets callers detect no change by
  // reference.
  return result.SequenceEqual(original)?original:result;}

  static readonly Dictionary<string,FieldInfo> EffectFields=EnemyUnitProfile.EffectIntFields.Concat(EnemyUnitProfile.EffectFloatFields).ToDictionary(field=>field,field=>AccessTools.Field(typeof(CardEffectData),field),StringComparer.Ordinal);
  static readonly FieldInfo EffectStatuses = AccessTools.Field(typeof(CardEffectData),"paramStatusEffects");
  static readonly FieldInfo EffectUpgrade = AccessTools.Field(typeof(CardEffectData),"paramCardUpgradeData");
  static List<CardEffectData> ApplyEffects(IReadOnlyList<CardEffectData> original,IReadOnlyDictionary<int,EnemyUnitProfile.EffectRule> rules,bool disableSilence,int shards)
  {if((rules==null||rules.Count==0)&&!disableSilence)return null;
    var result=new List<CardEffectData>(original.Count);
    for(int effectIndex=0;effectIndex<original.Count;effectIndex++)
    {var effect=original[effectIndex];var kind=effect.GetEffectStateName();
      // With disableSilence, enchant effects whose statuses include silenced are removed whether
      // or not a rule exists for them.
      if(disableSilence&&kind==nameof(CardEffectEnchant)&&effect.GetParamStatusEffects().Any(status=>status.statusId=="silenced"))continue;
      if(rules!=null&&rules.TryGetValue(effectIndex,out var rule)&&(rule.Kind==null||rule.Kind==kind)){if(!rule.Enabled)continue;effect=ApplyEffect(effect,rule,shards);}result.Add(effect);
    }return result.SequenceEqual(original)?null:result;}
  static CardEffectData ApplyEffect(CardEffectData effect,EnemyUnitProfile.EffectRule rule,int shards)
  {
    // Each curve value is converted to the field's own type before comparing, so an int field
    // compares int 3 with int 3; float fields take the value as float.
    CardEffectData upgrade=null;foreach(var pair in rule.Values){var field=EffectFields[pair.Key];double value=pair.Value.At(shards);var typed=field.FieldType==typeof(int)?(object)(int)value:(float)value;
      if(!typed.Equals(field.GetValue(effect))){upgrade??=Clone(effect);field.SetValue(upgrade,typed);}}
    if(rule.Statuses.Count>0){var source=effect.GetParamStatusEffects();var values=ChosenStartingStatuses.Apply(source,rule.Statuses,shards,true);if(values!=source){upgrade??=Clone(effect);EffectStatuses.SetValue(upgrade,values);}}
    if(rule.Upgrade!=null&&effect.GetParamCardUpgradeData() is {} card){var values=EnemyUnitEffectUpgrades.Apply(card,rule.Upgrade,shards);if(values!=card){upgrade??=Clone(effect);EffectUpgrade.SetValue(upgrade,values);}}
    // Only real clones are recorded, keyed to the effect passed in, so Refresh can map them back
    // to that effect's index.
    if(upgrade!=null)NativeEffects.Add(upgrade,effect);
    return upgrade??effect;}
  /// <summary>
  /// previous is the shard count the state was last built for; effects whose curves give the same
  /// value at both counts keep their current state.
  /// </summary>
  internal static void Refresh(CharacterState state,CharacterData unit,SaveManager save,EnemyUnitProfile profile,int previous,int shards)
  {if(profile.Triggers.Count==0)return;
    var originals=unit.GetTriggers().ToList();var changed=false;
    foreach(var active in ActiveTriggers(state))
    {var data=active.GetTriggerData();if(data==null)continue;
      // Live data may itself be a copy, so it is mapped back to the native trigger before its
      // position in the unit's list is looked up.
      var original=NativeTriggers.TryGetValue(data,out var native)?native:data;var index=originals.IndexOf(original);
      if(!profile.Triggers.TryGetValue(index,out var rule)||!rule.Enabled||rule.Kind!=null&&rule.Kind!=(int)original.GetTrigger())continue;
      var effects=active.GetEffects(true);var originalEffects=original.GetEffects().ToList();bool effectChanged=false;
      for(int effectIndex=0;effectIndex<effects.Count;effectIndex++)
      {var source=effects[effectIndex].GetSourceCardEffectData();if(source==null)continue;var nativeEffect=NativeEffects.TryGetValue(source,out var baseEffect)?baseEffect:source;var originalIndex=originalEffects.IndexOf(nativeEffect);
        if(!rule.Effects.TryGetValue(originalIndex,out var effectRule)||!effectRule.Enabled||effectRule.Kind!=null&&effectRule.Kind!=nativeEffect.GetEffectStateName())continue;
        // The new state is built from the native effect rather than the live one, so scaling
        // starts from the base values instead of stacking on an earlier result.
        if(!EffectChanges(effectRule,previous,shards))continue;var effectState=new CardEffectState();effectState.Setup(ApplyEffect(nativeEffect,effectRule,shards),state.GetTeamType(),save);effects[effectIndex]=effectState;effectChanged=true;
      }
      // The fallback is the live trigger's threshold, so without a threshold curve it stays as it
      // is.
      int threshold=(int)(rule.Threshold?.At(shards)??data.GetTriggerAtThreshold());
      // The copy's effect list is rebuilt from the current states' source data so it matches any
      // replaced states, and the copy replaces the active state's trigger data.
      if(effectChanged||threshold!=data.GetTriggerAtThreshold()){var copy=CopyTrigger(data);TriggerThreshold.SetValue(copy,threshold);if(effectChanged)TriggerEffects.SetValue(copy,effects.Select(effect=>effect.GetSourceCardEffectData()).ToList());OriginalTriggerData.SetValue(active,copy);changed=true;}
    }
  // The UI is only told to redraw when at least one trigger was replaced.
  if(changed)state.GetCharacterUI()?.SetTriggersDirty();}
  static bool EffectChanges(EnemyUnitProfile.EffectRule rule,int previous,int shards)
  =>Changes(rule.Values,previous,shards)||Changes(rule.Statuses,previous,shards)||rule.Upgrade is {} upgrade&&(Changes(upgrade.Values,previous,shards)||Changes(upgrade.Statuses,previous,shards));
  static bool Changes(IReadOnlyDictionary<string,ShardValue> values,int previous,int shards)=>values.Values.Any(value=>value.At(previous)!=value.At(shards));
}
