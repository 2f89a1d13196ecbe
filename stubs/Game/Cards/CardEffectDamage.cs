// Stand-in for the game's CardEffectDamage: deals the effect's damage to each target.
using System.Collections;
using System.Collections.Generic;

public class CardEffectDamage : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        int damage = cardEffectState.GetParamInt();
        foreach (CharacterState target in new List<CharacterState>(cardEffectParams.targets))
        {
            if (target == null)
            {
                continue;
            }
            var parameters = new CombatManager.ApplyDamageToTargetParameters
            {
                playedCard = cardEffectParams.playedCard,
                selfTarget = cardEffectParams.selfTarget,
                damageType = Damage.Type.Default,
            };
            yield return combatManager.ApplyDamageToTarget(damage, target, parameters);
        }
    }

    public bool WillEffectKillTarget(CharacterState target, CharacterState attacker, CardEffectState cardEffectState, CardState playedCard)
    {
        int damage = target.GetDamageToTarget(cardEffectState.GetParamInt(), attacker, playedCard, out int visualDamage, Damage.Type.Default);
        return damage >= target.GetHP();
    }
}
