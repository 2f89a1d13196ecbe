/*
 * Two relic effects that, when a character is added, raise max HP or attack by the effect's
 * paramInt. Only monster-team units that are neither the pyre heart nor a clone qualify. Units
 * added with a card must also have the cardless status; units added without a card qualify without
 * it.
 */
namespace DivineWar;
#pragma warning disable IDE0060

using System.Collections;

public sealed class DivineCardlessHealthEffect : RelicEffectBase {
    int amount;
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    public override bool CanApplyInPreviewMode => true;
    public override void Initialize(RelicState s, RelicData d, RelicEffectData e) { base.Initialize(s,d,e); amount=e.GetParamInt(); }
    internal static bool Eligible(CharacterState c, CardState card) =>
        c != null && c.GetTeamType() == Team.Type.Monsters && !c.IsPyreHeart() && !c.GetIsClone()
        && (card == null || c.HasStatusEffect("cardless"));
    public override IEnumerator OnCharacterAdded(CharacterState c, CardState card, ICoreGameManagers m) {
        // The HP buff is yielded so it completes before this hook does.
        if (Eligible(c, card)) yield return c.BuffMaxHP(amount, false, _srcRelicState, true);
    }
}
public sealed class DivineCardlessAttackEffect : RelicEffectBase {
    int amount;
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
    public override bool CanApplyInPreviewMode => true;
    public override void Initialize(RelicState s, RelicData d, RelicEffectData e) { base.Initialize(s,d,e); amount=e.GetParamInt(); }
    public override IEnumerator OnCharacterAdded(CharacterState c, CardState card, ICoreGameManagers m) {
        // The damage buff is applied directly, and the coroutine then ends at once.
        if (DivineCardlessHealthEffect.Eligible(c, card)) c.BuffDamage(amount, _srcRelicState, false);
        yield break;
    }
}
