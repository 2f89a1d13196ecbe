/*
 * Shows fused essences on cards and adds essence summon effects. Two Harmony postfixes run after
 * the game's own methods: one rebuilds the subtype line with the fused subtypes appended, the
 * other turns on the banner root when any essence slot grants a banner. An abstract card effect
 * supplies the spawn-point test and the spawn loop for summoning into the triggering unit's room
 * without playing a card. Three subclasses differ only in what they summon: the effect's parameter
 * character, a random deck unit with that card's upgrades, or a Spikedriver carrying its host
 * card's upgrades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using HarmonyLib;
using I2.Loc;
using UnityEngine;

namespace DivineWar
{
    // The game's own rendering of a card's typed-out subtypes reads
    // CharacterData.GetSubtypes(), so once an essence is added the card text
    // stops matching the card.
    //
    // Render the subtypes that were fused in as well, once each, and let the
    // game localize and colour them exactly as it does native subtypes. An
    // essence that is already an exact native subtype of the unit is left out
    // rather than printed twice.
    [HarmonyPatch(typeof(CardState), "GetCardTypeCardText")]
    internal static class FusedSubtypeText
    {
        /// <summary>
        /// Runs after the game has built outCardText and replaces it entirely whenever there are
        /// added subtypes and the spawn character has native subtypes.
        /// </summary>
        internal static void Postfix(CardState __instance, ref string outCardText)
        {
            List<SubtypeData> added = EssenceFusion.AddedSubtypes(__instance, true);
            if (added.Count == 0) return;
            List<SubtypeData> native = __instance.GetSpawnCharacterData()?.GetSubtypes();
            if (native == null) return;

            // Works on a new list so the character's own subtype list is not extended, and adds a
            // fused subtype only when no existing entry shares its Key.
            var subtypes = new List<SubtypeData>(native);
            foreach (SubtypeData subtype in added)
                if (!subtypes.Any(x => x.Key == subtype.Key)) subtypes.Add(subtype);
            var text = new System.Text.StringBuilder();
            CharacterData.GetLocalizedSubtypes(subtypes, text, false);
            outCardText = text.ToString();
        }
    }

    // A card carrying a fused essence that grants a banner shows its banner root.
    [HarmonyPatch(typeof(CardUI), "UpdateBannerRoot")]
    internal static class ShowFusedBannerOnCard
    {
        /// <summary>
        /// Only forces the banner on; when no essence slot grants a banner, the game's own result
        /// stands.
        /// </summary>
        internal static void Postfix(CardUI __instance, CardState cardState)
        {
            if (!EssenceFusion.GetEssenceSlots(cardState, true).Any(e => e.banner)) return;
            GameObject banner = Plugin.Field<GameObject>(__instance, "_bannerRoot");
            if (banner != null) banner.SetActive(true);
        }
    }

    public abstract class EssenceCardlessSummon : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions()
        {
            return PropDescriptions.DisplayNone;
        }

        /// <summary>
        /// Prefers selfTarget and falls back to cardTriggeredCharacter.
        /// </summary>
        protected static CharacterState TriggeringUnit(CardEffectParams parameters)
        {
            return parameters.selfTarget ?? parameters.cardTriggeredCharacter;
        }

        /// <summary>
        /// Returns the owner's own spawn point only when the owner is alive and its room is
        /// enabled, not summon-blocked by relics, and still has a free monster spawn point.
        /// </summary>
        private static SpawnPoint AvailablePoint(CharacterState owner, RelicManager relics)
        {
            SpawnPoint anchor = owner != null && !owner.IsDestroyed ? owner.GetSpawnPoint(false) : null;
            RoomState room = anchor?.GetRoomOwner();
            return room != null && room.IsRoomEnabled() && !room.IsRoomSummonBlocked(relics) &&
                room.GetRemainingSpawnPointCount(Team.Type.Monsters) > 0 ? anchor : null;
        }

        public override bool TestEffect(CardEffectState effect, CardEffectParams parameters,
            ICoreGameManagers managers)
        {
            return AvailablePoint(TriggeringUnit(parameters), managers.GetRelicManager()) != null;
        }

        /// <summary>
        /// Does nothing when no point is available, the character is null or the count is not
        /// positive. The availability check repeats before each spawn because each spawn uses a
        /// point, and the loop stops early if none remain or the owner has moved to another room.
        /// </summary>
        protected static System.Collections.IEnumerator Summon(CharacterState owner, CharacterData character,
            CardState backingCard, int count, CardEffectParams parameters, ICoreGameManagers managers)
        {
            RelicManager relics = managers.GetRelicManager();
            RoomState room = AvailablePoint(owner, relics)?.GetRoomOwner();
            if (room == null || character == null || count <= 0) yield break;
            RoomManager rooms = managers.GetRoomManager();
            MonsterManager monsters = managers.GetMonsterManager();
            // The spawn points are shifted by -1 before spawning; outside preview the characters
            // are then recentred, while preview mode undoes the shift with +1 instead.
            room.ShiftSpawnPoints(Team.Type.Monsters, -1);
            for (int i = 0; i < count; i++)
            {
                SpawnPoint anchor = AvailablePoint(owner, relics);
                if (anchor == null || anchor.GetRoomOwner() != room) break;
                yield return monsters.CreateMonsterState(character, backingCard, room.GetRoomIndex(), null,
                    SpawnMode.Summoned, anchor, null, false, null, null, null, true, null, false,
                    parameters.playedCard);
            }
            // Preview mode shifts the spawn points back instead of recentring the characters on
            // screen.
            if (!managers.GetSaveManager().PreviewMode)
                yield return rooms.GetRoomUI().CenterCharacters(room, false, false, true);
            else room.ShiftSpawnPoints(Team.Type.Monsters, 1);
            // Spawning can change room unit order, so the game is asked to handle that once after
            // all spawns.
            yield return rooms.HandleRoomUnitOrderPossiblyChanged();
        }
    }

    // Summons the effect's character without a backing card.
    public sealed class EssenceSummonCardlessEffect : EssenceCardlessSummon
    {
        public override System.Collections.IEnumerator ApplyEffect(CardEffectState effect,
            CardEffectParams parameters, ICoreGameManagers managers, ISystemManagers systems)
        {
            CharacterData data = effect.GetParamCharacterData();
            if (data == null) yield break;
            // A parameter below 1 still summons at least one unit before relic modifiers are
            // applied; for example, 0 becomes 1.
            int count = managers.GetRelicManager().GetUnitSpawnCountModifiedByRelics(data,
                Math.Max(1, effect.GetParamInt()), Team.Type.Monsters);
            yield return Summon(TriggeringUnit(parameters), data, null, count, parameters, managers);
        }
    }

    public sealed class EssenceSummonDeckUnitEffect : EssenceCardlessSummon
    {
        public override System.Collections.IEnumerator ApplyEffect(CardEffectState effect,
            CardEffectParams parameters, ICoreGameManagers managers, ISystemManagers systems)
        {
            SaveManager save = managers.GetSaveManager();
            if (save == null || !TestEffect(effect, parameters, managers)) yield break;
            // Only non-champion monster cards that have a spawn character are candidates, and one
            // is picked at random.
            List<CardState> units = save.GetDeckState().Where(card => card != null && card.IsMonsterCard() &&
                !card.IsChampionCard() && card.GetSpawnCharacterData() != null).ToList();
            if (units.Count == 0) yield break;
            CardState source = units[RandomManager.Range(0, units.Count, RngId.Engine)];
            CardData data = save.GetAllGameData().FindCardData(source.GetCardDataID());
            if (data == null) yield break;
            // Builds a separate card from the chosen card's data and copies its temporary and
            // permanent upgrades, so the summoned unit carries them without using the deck card
            // itself.
            CardState backing = new CardState(data, save, true, false);
            backing.CopyTemporaryUpgrades(source.GetTemporaryCardStateModifiers(),
                save.GetAllGameData(), save, null);
            backing.CopyPermanentUpgrades(source.GetCardStateModifiers(),
                save.GetAllGameData(), save, null);
            yield return Summon(TriggeringUnit(parameters), source.GetSpawnCharacterData(), backing,
                1, parameters, managers);
        }
    }

    public sealed class EssenceSummonSpikedriverEffect : EssenceCardlessSummon
    {
        public override System.Collections.IEnumerator ApplyEffect(CardEffectState effect,
            CardEffectParams parameters, ICoreGameManagers managers, ISystemManagers systems)
        {
            CardData spikeCard = effect.GetParamCardData();
            CharacterData data = spikeCard?.GetSpawnCharacterData();
            if (data == null || !TestEffect(effect, parameters, managers)) yield break;
            CharacterState owner = TriggeringUnit(parameters);
            SaveManager save = managers.GetSaveManager();
            CardState host = owner.GetSpawnerCard();
            // The backing card copies the host card's upgrades when the owner has a spawner card;
            // without one, a plain Spikedriver card is used.
            CardState backing = new CardState(spikeCard, save, true, false);
            if (host != null)
            {
                AllGameData all = managers.GetAllGameData();
                backing.CopyPermanentUpgrades(host.GetCardStateModifiers(), all, save, null);
                backing.CopyTemporaryUpgrades(host.GetTemporaryCardStateModifiers(), all, save, null);
                // Spikedriver summon upgrades copied from the host card are removed
                // so they do not scale the Spikedriver's minion count.
                EssenceMechanics.RemoveSpikedriverSummons(backing.GetCardStateModifiers());
                EssenceMechanics.RemoveSpikedriverSummons(backing.GetTemporaryCardStateModifiers());
            }
            yield return Summon(owner, data, backing, 1, parameters, managers);
        }
    }
}
