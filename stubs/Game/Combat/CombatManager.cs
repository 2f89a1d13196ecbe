// Stand-in for the game's CombatManager: the battle's turn count, phases, damage (with the played card's traits), firing a card effect (collect targets, test, apply) and queued triggers.
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// ApplyDamageToTarget passes the damage through each trait of the played card in turn, then lowers
/// a living target's hp by any positive result, not below zero, before returning.
/// FireCardEffectInternal collects targets, then on a failed test invokes the failure action,
/// otherwise returns GameEffectHelper.ApplyEffect's result. Triggers are only recorded:
/// RunTriggerQueue moves queued ones into firedTriggers without firing them.
/// </summary>
public class CombatManager
{
    public enum Phase
    {
        Planning_End,
        BossCombatStart
    }

    public class ApplyDamageToTargetParameters
    {
        public CardState playedCard;
        public CharacterState selfTarget;
        public Damage.Type damageType;
    }

    public class QueuedTrigger
    {
        public CharacterState character;
        public CharacterTriggerData.Trigger trigger;
        public CharacterState triggeredBy;
    }

    public class QueuedEffect
    {
        public CardEffectState effect;
        public CharacterState target;
        public CardState playedCard;
    }

    public AllGameManagers allGameManagers;
    public int turnCount;
    public bool showEndTurnButton;
    public VfxAtLoc FeedingVFX;
    public List<QueuedTrigger> triggerQueue = new List<QueuedTrigger>();
    public List<QueuedTrigger> firedTriggers = new List<QueuedTrigger>();
    public List<QueuedEffect> queuedEffects = new List<QueuedEffect>();
    public List<CardTriggerType> appliedCardTriggers = new List<CardTriggerType>();

    public bool AllowHandUiInputOutsidePlayerActionPhase { get; private set; }

    public void SetAllowHandUiInputOutsidePlayerActionPhase(bool allow)
    {
        AllowHandUiInputOutsidePlayerActionPhase = allow;
    }

    public int GetTurnCount() => turnCount;

    public bool ShouldShowEndTurnButton() => showEndTurnButton;

    public IEnumerator ApplyDamageToTarget(int damage, CharacterState target, ApplyDamageToTargetParameters parameters)
    {
        if (parameters?.playedCard != null)
        {
            foreach (CardTraitState trait in parameters.playedCard.GetTraitStates())
            {
                damage = trait.OnApplyingDamage(new CardTraitState.ApplyingDamageParameters
                {
                    damage = damage,
                    damageSourceCard = parameters.playedCard,
                    targetCharacter = target,
                    attacker = parameters.selfTarget,
                    damageType = parameters.damageType,
                }, allGameManagers);
            }
        }
        if (target != null && target.IsAlive && damage > 0)
        {
            target.SetHealth(Math.Max(0, target.GetHP() - damage), target.GetMaxHP());
        }
        return Completed();
    }

    public IEnumerator FireCardEffectInternal(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        Action effectsFailedAction)
    {
        CardEffectBase effect = cardEffectState?.GetCardEffect();
        if (effect == null)
        {
            return Completed();
        }
        TargetHelper.CollectTargets(cardEffectState, cardEffectParams, allGameManagers, false);
        if (!effect.TestEffect(cardEffectState, cardEffectParams, allGameManagers))
        {
            effectsFailedAction?.Invoke();
            return Completed();
        }
        return GameEffectHelper.ApplyEffect(cardEffectState, cardEffectParams, allGameManagers, allGameManagers);
    }

    public void Cheat_QueueEffectOnCharacter(CardEffectState effect, CharacterState target, CardState playedCard)
    {
        queuedEffects.Add(new QueuedEffect { effect = effect, target = target, playedCard = playedCard });
    }

    public void QueueTrigger(CharacterState character, CharacterTriggerData.Trigger trigger,
        CharacterState triggeredBy = null, bool canAttackOrHeal = true, bool canFireTriggers = true)
    {
        triggerQueue.Add(new QueuedTrigger { character = character, trigger = trigger, triggeredBy = triggeredBy });
    }

    public IEnumerator RunTriggerQueue()
    {
        firedTriggers.AddRange(triggerQueue);
        triggerQueue.Clear();
        return Completed();
    }

    public IEnumerator ApplyCardTriggers(CardTriggerType trigger, CardState card, bool fromHand, int roomIndex,
        bool canFireTriggers, CharacterState triggeredCharacter, CharacterState overrideTarget,
        CardState triggeringCard, List<CharacterState> targets, CardEffectParams parentParams)
    {
        appliedCardTriggers.Add(trigger);
        return Completed();
    }

    private static IEnumerator Completed()
    {
        yield break;
    }
}
