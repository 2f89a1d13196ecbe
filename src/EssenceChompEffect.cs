/*
 * Card effect in which the caster consumes one other living target. When the target counts as
 * food, it runs the feeder ruleset with hero feeders from the target's room. Otherwise it
 * sacrifices the target and fires Feeding triggers and EnemyConsumed card triggers on the caster,
 * a parameter-driven number of times.
 */
using System.Collections; using System.Collections.Generic; using UnityEngine;

namespace DivineWar
{
    public sealed class EssenceChompEffect : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() { return new PropDescriptions(); }
        public override bool TestEffect(CardEffectState effect,CardEffectParams parameters,ICoreGameManagers managers)
        {
            // Requires exactly one target, a caster, and a living target that is not the caster.
            return parameters.targets.Count==1 && parameters.selfTarget && parameters.targets[0] && parameters.targets[0].IsAlive && parameters.targets[0]!=parameters.selfTarget;
        }
        public override IEnumerator ApplyEffect(CardEffectState effect,CardEffectParams parameters,ICoreGameManagers managers,ISystemManagers systems)
        {
            // Rechecked because state may change between targeting and application.
            if(!TestEffect(effect,parameters,managers)) yield break;
            CharacterState eater=parameters.selfTarget,target=parameters.targets[0];
            CombatManager combat=managers.GetCombatManager();
            // A parameter of 0 or below still yields one feeding.
            int feedingTriggers=Mathf.Max(1,effect.GetParamInt());
            if(CombatFeederRules.GetAnyFoodUnits(parameters.targets)){
                RoomState room=target.GetCurrentRoom(false);
                if(!room) yield break;
                using(ShinyShoe.GenericPools.GetList(out List<CharacterState> feeders)){
                    room.AddCharactersToList(feeders,Team.Type.Heroes,false,true);
                    // With no feeders present, the effect ends with no popup and no sacrifice.
                    if(!CombatFeederRules.GetAnyFeederUnits(feeders)) yield break;
                    yield return managers.GetRoomManager().GetRoomUI().SetSelectedRoom(room.GetRoomIndex(),false);
                    ShowCastPopup(eater);
                    // The pooled feeders list is returned when the using block ends, so the food
                    // rules are awaited inside it.
                    yield return CombatFeederRules.RunFoodRules(managers.GetSaveManager(),combat,managers.GetStatusEffectManager(),new List<CharacterState>{target},feeders,feedingTriggers,null,eater,Team.Type.Heroes);
                }
                yield break;
            }
            ShowCastPopup(eater);
            yield return CardEffectSacrifice.SacrificeTargets(effect, parameters, false, managers);
            // If the sacrifice killed the eater, no triggers fire.
            if(!eater.IsAlive) yield break;
            eater.GetCharacterUI().ShowEffectVFX(eater,combat.FeedingVFX,0,CharacterUI.EffectVfxReason.StatusEffect);
            // Triggers are queued per iteration and the queue is run once after the loop.
            for(int i=0;i<feedingTriggers;i++)
            {
                combat.QueueTrigger(eater, CharacterTriggerData.Trigger.Feeding, null, true, true);
                yield return combat.ApplyCardTriggers(CardTriggerType.EnemyConsumed,eater.GetSpawnerCard(),false,-1,true,eater,null,null,null,null);
            }
            yield return combat.RunTriggerQueue();
        }
        private static void ShowCastPopup(CharacterState eater)
        {
            // Errors are logged so a failed popup does not abort the effect.
            try {
                if(eater.GetCharacterUI()==null) return;
                string text=DivineText.ForLanguage("essence.chomp.cast",DivineText.CurrentLanguage);
                eater.ShowNotification(text,PopupNotificationUI.Source.StatusEffect);
            } catch(System.Exception exception){Plugin.Error(exception);}
        }
    }
}
