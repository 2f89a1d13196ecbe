/*
 * Two effects pass benefits from one character to others, each picking that character from the
 * self target, then the dying character, then the triggering character. The buffs effect copies
 * its visible positive statuses to the character returned as its last feeder. The stats effect
 * gives each target a fresh upgrade from a template, carrying that character's attack and max HP.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DivineWar
{
    public sealed class EssenceFeedBuffsEffect : CardEffectBase
    {
        /// <summary>
        /// No editor fields are described.
        /// </summary>
        public override PropDescriptions CreateEditorInspectorDescriptions() { return new PropDescriptions(); }
        public override IEnumerator ApplyEffect(CardEffectState effect, CardEffectParams parameters, ICoreGameManagers managers, ISystemManagers systems)
        {
            CharacterState eater = parameters.selfTarget ?? parameters.dyingCharacter ?? parameters.cardTriggeredCharacter, feeder = eater?.GetLastFeederCharacter();
            // Nothing happens unless both characters are found.
            if (eater == null || feeder == null) yield break;
            var statuses = new List<CharacterState.StatusEffectStack>(); eater.GetStatusEffects(ref statuses, false);
            var copied = new List<KeyValuePair<string, int>>();
            foreach (var s in statuses)
            {
                StatusEffectState state = s.State; string id = state.GetStatusId();
                // Horde is excluded, as are hidden statuses, ones without source data and
                // non-positive categories.
                if (id != "horde" && state.GetSourceStatusEffectData() != null && !state.GetSourceStatusEffectData().IsHidden() && state.GetDisplayCategory() == StatusEffectData.DisplayCategory.Positive)
                    copied.Add(new KeyValuePair<string, int>(id, s.Count));
            }
            foreach (var kv in copied)
            {
                StatusEffectData data = managers.GetStatusEffectManager().GetStatusEffectDataById(kv.Key, true);
                // Each stack keeps its count; a non-stackable status the feeder already has is not
                // added again, and an id without data is dropped.
                if (data != null && (data.IsStackable() || !feeder.HasStatusEffect(kv.Key))) feeder.AddStatusEffect(kv.Key, kv.Value, null, eater);
            }
        }
    }

    public sealed class EssenceFeedStatsEffect : CardEffectAddCardUpgradeToUnits
    {
        public override IEnumerator ApplyEffect(CardEffectState effect, CardEffectParams parameters, ICoreGameManagers managers, ISystemManagers systems)
        {
            CharacterState eaten = parameters.selfTarget ?? parameters.dyingCharacter ?? parameters.cardTriggeredCharacter;
            CardUpgradeData template = effect.GetParamCardUpgradeData();
            if (eaten == null || template == null) yield break;
            // Read once, before any upgrade, so every target gets the same values.
            int attack = eaten.GetAttackDamage(), health = eaten.GetMaxHP();
            foreach (CharacterState target in parameters.targets)
            {
                // The source character never upgrades itself.
                if (target == null || target == eaten) continue;
                // A new state per target keeps targets from sharing one upgrade, then takes the
                // read attack and HP.
                var upgrade = new CardUpgradeState(); upgrade.Setup(template, false, false); upgrade.SetAttackDamage(attack); upgrade.SetAdditionalHP(health);
                // Yielding finishes each target before the next.
                yield return target.ApplyCardUpgrade(upgrade, false, upgrade.GetCardUpgradeDataId(), true, false);
            }
        }
    }
}
