/*
 * Replaces the game's true final boss flow with a multi-floor Divinity fight whenever the spawn
 * pattern maps to a ClassicDivinityBattle. Spawn creates one boss part per entry in battle.Parts,
 * places each on its floor, links the higher parts to the floor-0 part and records them in an
 * Attempt stored per HeroManager. The PreCombat prefix reads that Attempt to give returning bosses
 * armor each turn, and the PerformBossAction prefix moves the fight into a relentless phase and
 * then into a Pyre attack. Both prefixes do nothing until Spawn has stored an Attempt.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;

namespace DivineWar;

internal static class ClassicDivinityCombat
{
    /// <summary>
    /// Holds one Attempt per HeroManager without keeping the manager alive; Spawn replaces the
    /// entry at each spawn and both prefixes look it up.
    /// </summary>
    private static readonly ConditionalWeakTable<HeroManager, Attempt> Attempts = new();

    /// <summary>
    /// Reference to a private HeroManager field that Spawn sets to the top-floor part.
    /// </summary>
    private static readonly AccessTools.FieldRef<HeroManager, CharacterState> OuterBoss =
        AccessTools.FieldRefAccess<HeroManager, CharacterState>("outerTrainBoss");

    private static readonly AccessTools.FieldRef<HeroManager, bool> MultiFloorBoss =
        AccessTools.FieldRefAccess<HeroManager, bool>("hasHellforgedBoss");

    /// <summary>
    /// Open-instance delegate to the private CreateHeroState coroutine; the first argument is the
    /// manager, and the callback receives the created state, which Spawn uses to capture each part.
    /// </summary>
    private static readonly System.Func<
        HeroManager,
        CharacterData,
        System.Action<CharacterState, CharacterData>,
        bool,
        bool,
        CharacterData,
        IEnumerator> CreateHero = AccessTools.MethodDelegate<
        System.Func<
            HeroManager,
            CharacterData,
            System.Action<CharacterState, CharacterData>,
            bool,
            bool,
            CharacterData,
            IEnumerator
        >
    >(AccessTools.Method(typeof(HeroManager), "CreateHeroState"));

    /// <summary>
    /// Open-instance delegate to the manager's private relentless action, which TryAttackPyre runs
    /// once every floor is clear.
    /// </summary>
    private static readonly System.Func<HeroManager, BalanceData.TimingData, RoomUI, bool, IEnumerator> DestroyRooms =
        AccessTools.MethodDelegate<System.Func<HeroManager, BalanceData.TimingData, RoomUI, bool, IEnumerator>>(
            AccessTools.Method(typeof(HeroManager), "PerformHellforgedBossRelentlessAction")
        );

    [HarmonyPatch(typeof(HeroManager), "DoTrueFinalBossSpawning")]
    private static class SpawnDivinity
    {
        /// <summary>
        /// Returning true lets the game's own spawning run for other spawn patterns; in a Divinity
        /// battle the original is always skipped, and with nothing queued an empty coroutine takes
        /// its place.
        /// </summary>
        private static bool Prefix(
            HeroManager __instance,
            BalanceData.TimingData timingData,
            SpawnPatternData ___spawnPattern,
            RoomManager ___roomManager,
            List<CharacterState> ___activeHeroes,
            List<int> ___queuedTrueFinalBosses,
            ref IEnumerator __result
        )
        {
            if (!ClassicDivinityBattle.TryGet(___spawnPattern, out var battle))
            {
                return true;
            }

            __result =
                ___queuedTrueFinalBosses.Count == 0
                    ? DivineCoroutines.Empty()
                    : Spawn(__instance, battle, ___roomManager, ___activeHeroes, ___queuedTrueFinalBosses, timingData);
            return false;
        }
    }

    private static IEnumerator Spawn(
        HeroManager hero,
        ClassicDivinityBattle battle,
        RoomManager rooms,
        List<CharacterState> active,
        List<int> pending,
        BalanceData.TimingData timing
    )
    {
        CharacterState[] parts = new CharacterState[battle.Parts.Length];
        // ConditionalWeakTable.Add throws on an existing key, so any Attempt from an earlier spawn
        // on this manager is dropped first.
        Attempts.Remove(hero);
        // The Attempt holds this same array, so it sees each state as soon as the creation
        // callback fills that slot.
        Attempts.Add(hero, new Attempt(parts));

        for (int i = 0; i < parts.Length; i++)
        {
            // Copied into a local so each callback closure writes its own slot instead of sharing
            // the loop variable.
            int floor = i;
            yield return CreateHero(
                hero,
                battle.Parts[floor],
                (state, _) => parts[floor] = state,
                false,
                false,
                null
            );
            // Expects CreateHero to have run the callback by the time its coroutine finishes;
            // otherwise this slot is still null.
            parts[floor].MarkTrueFinalBoss();
        }

        // Walks from the top floor down; floor 0 is flagged as the main part and every higher part
        // is linked to it, so with three parts, parts 2 and 1 both link to part 0.
        for (int floor = parts.Length - 1; floor >= 0; floor--)
        {
            RoomState room = rooms.GetRoom(floor);
            CharacterState boss = parts[floor];
            room.SetTrueFinalBoss(boss, floor == 0);
            room.UpdateTrueFinalBossCameraInfo(boss);
            if (floor > 0)
            {
                boss.SetLinkedCharacterState(parts[0]);
            }
        }

        // The last part becomes the outer boss, which the boss-action prefix checks for being
        // alive and whose attack is raised for the Pyre.
        OuterBoss(hero) = parts[^1];
        MultiFloorBoss(hero) = true;
        active.AddRange(parts);
        // Once the queue is empty, a later call to the patched spawn method only yields the empty
        // coroutine.
        pending.Clear();
        foreach (CharacterState boss in parts)
        {
            yield return boss.OnSpawn(null);
        }
        ClassicDivinityArt.Bind(parts[0].GetCharacterUI());

        // The head is read back from the field set above, so it is the last part; it stays shown
        // with room selection off for the timing's spawn pause and is then hidden.
        CharacterState head = OuterBoss(hero);
        rooms.EnableRoomSelection(false);
        head.ShowCharacter();
        CoreSignals.BossSpawnedSignal.Dispatch(head);
        CoreSignals.AdaptiveMusicBoardUpdated.Dispatch();
        yield return new WaitForSeconds(timing.HellforgedBossCharacterSpawnPause);
        head.ShowCharacter(false);
        rooms.EnableRoomSelection();
    }

    [HarmonyPatch(typeof(HeroManager), "PreCombat")]
    private static class ReturningBossArmor
    {
        /// <summary>
        /// Skipped in preview mode, outside Divinity battles and before Spawn has stored an
        /// Attempt.
        /// </summary>
        private static void Prefix(
            HeroManager __instance,
            SpawnPatternData ___spawnPattern,
            SaveManager ___saveManager,
            CombatManager ___combatManager
        )
        {
            if (
                ___saveManager.PreviewMode
                || !ClassicDivinityBattle.TryGet(___spawnPattern, out var battle)
                || !Attempts.TryGetValue(__instance, out var attempt)
            )
            {
                return;
            }

            int turn = ___combatManager.GetTurnCount();
            foreach (CharacterState unit in __instance.GetCharactersReadOnly())
            {
                if (!unit.IsAlive)
                {
                    continue;
                }
                CharacterData source = unit.GetSourceCharacterData();
                // Only living units whose source data is listed as a returning boss with nonzero
                // armor per turn go on.
                if (
                    source is null
                    || !battle.Returning.TryGetValue(source, out ClassicDivinitySettings.ReturningBoss spec)
                    || spec.ArmorPerTurn == 0
                )
                {
                    continue;
                }

                // A unit not yet in the dictionary reads as (0, 0). With ArmorTurns of 3, armor is
                // added on three different turns, and the Turn check stops a second PreCombat in
                // the same turn from adding it twice.
                attempt.Armor.TryGetValue(unit, out (int Turn, int Count) state);
                if (state.Turn != turn && state.Count < spec.ArmorTurns)
                {
                    unit.AddStatusEffect("armor", spec.ArmorPerTurn, null, applyCharge: false, playSound: false);
                    attempt.Armor[unit] = (turn, state.Count + 1);
                }
            }
        }
    }

    [HarmonyPatch(typeof(HeroManager), "PerformBossAction")]
    private static class DivinityPhase
    {
        /// <summary>
        /// In a Divinity battle the game's boss action never runs; the result stays empty in
        /// preview mode, before a spawn, after the Pyre attack has started, or when the outer boss
        /// is missing or dead.
        /// </summary>
        private static bool Prefix(
            HeroManager __instance,
            BalanceData.TimingData timingData,
            RoomUI roomUI,
            CombatManager.Phase phase,
            SpawnPatternData ___spawnPattern,
            SaveManager ___saveManager,
            MessageUI ___messageUI,
            RoomManager ___roomManager,
            int ___spawnPatternPhase,
            ref IEnumerator __result
        )
        {
            if (!ClassicDivinityBattle.TryGet(___spawnPattern, out var battle))
            {
                return true;
            }

            __result = DivineCoroutines.Empty();
            if (
                ___saveManager.PreviewMode
                || !Attempts.TryGetValue(__instance, out var attempt)
                || attempt.AttackingPyre
                || __instance.GetOuterTrainBossCharacter()?.IsAlive != true
            )
            {
                return false;
            }

            // Relentless starts once, at the end of planning after the spawn pattern phase reaches
            // its group count; from then on every BossCombatStart tries the Pyre attack.
            if (phase == CombatManager.Phase.Planning_End && !attempt.Relentless && ___spawnPatternPhase >= ___spawnPattern.GetNumGroups(___saveManager))
            {
                EnterRelentless(battle, attempt, ___messageUI);
            }
            else if (phase == CombatManager.Phase.BossCombatStart && attempt.Relentless)
            {
                __result = TryAttackPyre(__instance, battle, attempt, ___roomManager, timingData, roomUI, ___saveManager);
            }
            return false;
        }
    }

    /// <summary>
    /// Every part loses all immobile and cleardebuff stacks, moves its boss state to the relentless
    /// phase and gets the profile's damage bonus.
    /// </summary>
    private static void EnterRelentless(
        ClassicDivinityBattle battle,
        Attempt attempt,
        MessageUI messages
    )
    {
        attempt.Relentless = true;
        messages.ShowMessage("tch.divinewar.classic.divinity.relentless".Localize());
        foreach (CharacterState part in attempt.Parts)
        {
            RemoveStatus(part, "immobile");
            RemoveStatus(part, "cleardebuff");
            part.GetBossState().AdvanceToAttackPhase(BossState.AttackPhase.TrueFinalBossRelentless);
            part.BuffDamage(battle.Profile.RelentlessAttackBonus);
        }
        Plugin.Log("Classic Divinity: Relentless player turn started.");
    }

    /// <summary>
    /// Attacks only when no enabled, combat-allowed floor holding a part still has a living monster
    /// without untouchable or lifelink; otherwise it ends at once and is tried again on the next
    /// BossCombatStart.
    /// </summary>
    private static IEnumerator TryAttackPyre(
        HeroManager hero,
        ClassicDivinityBattle battle,
        Attempt attempt,
        RoomManager rooms,
        BalanceData.TimingData timing,
        RoomUI ui,
        SaveManager save
    )
    {
        using (GenericPools.GetList(out List<CharacterState> allies))
        {
            for (int floor = 0; floor < attempt.Parts.Length; floor++)
            {
                RoomState room = rooms.GetRoom(floor);
                if (!room.IsRoomEnabled() || !room.GetCombatAllowed())
                {
                    continue;
                }
                allies.Clear();
                room.AddCharactersToList(allies, Team.Type.Monsters, false, true);
                if (
                    allies.Any(unit =>
                        unit.IsAlive && !unit.HasStatusEffect("untouchable") && !unit.HasStatusEffect("lifelink")
                    )
                )
                {
                    Plugin.Log($"Classic Divinity: floor {floor + 1} still has a defender in combat.");
                    yield break;
                }
            }
        }

        // Set before the attack, so the boss-action prefix returns an empty result for the rest of
        // this Attempt.
        attempt.AttackingPyre = true;
        Plugin.Log("Classic Divinity: all three floors cleared, starting the Pyre ascent.");

        CharacterState divinity = hero.GetOuterTrainBossCharacter();
        int baseAttack = divinity.GetUnbuffedAttackDamage();
        // Swaps the source data's base attack for the battle's Pyre attack and keeps any change
        // already made to the unbuffed value: a base of 50, an unbuffed value of 60 and a Pyre
        // attack of 200 give 210. A negative result is clamped to 0.
        int pyreAttack = baseAttack + battle.PyreAttack - divinity.GetSourceCharacterData().GetAttackDamage();
        divinity.SetAttackDamage(System.Math.Max(0, pyreAttack));
        RemoveStatus(divinity, "sweep");
        divinity.UpdateCharacterStateUI();
        // The bool is passed as true unless the game speed is Instant.
        yield return DestroyRooms(
            hero,
            timing,
            ui,
            save.GetActiveGameSpeed() != SaveManager.GameSpeed.Instant
        );
    }

    /// <summary>
    /// Removes every stack of the effect and does nothing when the unit has none.
    /// </summary>
    private static void RemoveStatus(CharacterState part, string id)
    {
        int stacks = part.GetStatusEffectStacks(id);
        if (stacks > 0)
        {
            part.RemoveStatusEffect(id, stacks);
        }
    }

    /// <summary>
    /// Per-spawn state. Relentless and AttackingPyre are only ever set from false to true, and
    /// Armor maps each returning unit to the last turn it got armor and how many times it has.
    /// </summary>
    private sealed class Attempt
    {
        internal readonly CharacterState[] Parts;
        internal bool Relentless;
        internal bool AttackingPyre;
        internal readonly Dictionary<CharacterState, (int Turn, int Count)> Armor = new();

        internal Attempt(CharacterState[] parts)
        {
            Parts = parts;
        }
    }
}
