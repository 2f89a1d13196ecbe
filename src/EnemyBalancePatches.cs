/*
 * Swaps the game's relic-based stat scaling for units on the Heroes team for the mod's own
 * figures, both when such a unit spawns and when the game asks for preview adjustments. Prefixes
 * skip the native relic effects whenever EnemyBalance.Suppresses says so. RelicManager postfixes
 * then wrap the spawn coroutine or rewrite the preview adjustment, so the mod's stats take their
 * place. For the logbook, EnemyShardPreviewUI adds a panel to the enemy details page for choosing
 * mode, shard count and battle. TryRead turns that choice into an EnemyShardPreview, whose
 * StatAdjustments and AddStartingStacks produce the previewed numbers and extra starting statuses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using DG.Tweening;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar
{
    [HarmonyPatch]
    internal static class NativeEnemyBalanceSpawnPatch
    {
        /// <summary>
        /// Lists the four relic effect methods that scale a character's attack, health or status
        /// applications as it is added.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(RelicEffectModifyCharacterAttackDamage), "ApplyEffectToCharacter");
            yield return AccessTools.Method(typeof(RelicEffectModifyCharacterMaxHealth), "OnCharacterAdded");
            yield return AccessTools.Method(typeof(RelicEffectModifyCharacterAttackOrHealthPercentage), "OnCharacterAdded");
            yield return AccessTools.Method(typeof(RelicEffectScaleStatusApplicationsOnSpawn), "OnCharacterAdded");
        }

        /// <summary>
        /// Returning false skips the relic's own method. __result gets an empty coroutine rather
        /// than staying unset, so the caller still receives an enumerator it can iterate.
        /// </summary>
        static bool Prefix(RelicEffectBase __instance, ref IEnumerator __result)
        {
            if (!EnemyBalance.Suppresses(__instance)) return true;
            __result = DivineCoroutines.Empty();
            return false;
        }
    }

    [HarmonyPatch]
    internal static class NativeEnemyBalanceStatPreviewPatch
    {
        /// <summary>
        /// Preview counterparts of the spawn effects above: each reports a stat adjustment without
        /// applying it.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(RelicEffectModifyCharacterAttackDamage), "GetStatAdjustment");
            yield return AccessTools.Method(typeof(RelicEffectModifyCharacterMaxHealth), "GetStatAdjustment");
            yield return AccessTools.Method(typeof(RelicEffectModifyCharacterAttackOrHealthPercentage), "GetStatAdjustment");
        }

        /// <summary>
        /// When suppressed, the caller gets null in place of the relic's adjustment.
        /// </summary>
        static bool Prefix(RelicEffectBase __instance, ref CharacterStatAdjustment __result)
        {
            if (!EnemyBalance.Suppresses(__instance)) return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(RelicEffectScaleStatusApplicationsOnSpawn), nameof(RelicEffectScaleStatusApplicationsOnSpawn.GetStatusEffectAdjustments))]
    internal static class NativeEnemyBalanceStatusPreviewPatch
    {
        /// <summary>
        /// Returning false skips the method outright and substitutes no result.
        /// </summary>
        static bool Prefix(RelicEffectScaleStatusApplicationsOnSpawn __instance) => !EnemyBalance.Suppresses(__instance);
    }

    [HarmonyPatch(typeof(RelicManager), nameof(RelicManager.CharacterAdded), new[] { typeof(CharacterState), typeof(CardState), typeof(bool) })]
    internal static class EnemyBalanceSpawnPatch
    {
        // Only Heroes-team characters are touched. The covenant-only pass under classic boss stats
        // gets the classic correction; the full pass under EnemyBalance gets the balance
        // correction. Every other call keeps the original coroutine.
        static void Postfix(CharacterState character, bool onlyCovenants, SaveManager ___saveManager, ref IEnumerator __result)
        {
            if (character == null || character.GetTeamType() != Team.Type.Heroes) return;
            if (onlyCovenants && ClassicBossStats.IsActive(___saveManager) && character.GetSourceCharacterData() is CharacterData unit)
                __result = ApplyClassicSpawn(__result, character, ___saveManager, unit);
            else if (!onlyCovenants && EnemyBalance.IsActive(___saveManager))
                __result = ApplyBalance(__result, character, ___saveManager);
        }

        static IEnumerator ApplyClassicSpawn(IEnumerator original, CharacterState character, SaveManager save, CharacterData unit)
        {
            // The wrapped routine is yielded first, so the game's spawn work comes before the
            // stats are read and changed.
            yield return original;
            if (character.IsAlive) ApplyInitialClassicPower(character, save, unit);
        }

        // Reads the spawned unit's current unbuffed attack and max HP, turns them into classic
        // stats from the shard count and boss flag, and writes them back.
        // ClassicShardPower.OnSpawn then receives the values from before the change.
        internal static void ApplyInitialClassicPower(CharacterState character, SaveManager save, CharacterData unit)
        {
            int attack = character.GetUnbuffedAttackDamage(), health = character.GetMaxHP();
            int shards = ChosenBaseStats.Shards(save);
            bool boss = ClassicBossStats.IsBoss(unit);
            var stats = EnemyBalance.ClassicStats(save, unit, attack, health, shards, boss);
            UpdateStats(character, attack, health, stats.Item1, stats.Item2);
            ClassicShardPower.OnSpawn(save, character, unit, shards, attack, health, boss);
        }

        static IEnumerator ApplyBalance(IEnumerator original, CharacterState character, SaveManager save)
        {
            yield return original;
            if (!character.IsAlive) yield break;
            CharacterData unit = character.GetSourceCharacterData();
            if (unit == null) yield break;
            // A unit counts as a boss here when it carries the boss subtype key, independent of
            // ClassicBossStats.IsBoss.
            bool boss = character.GetSubtypes().Any(subtype => subtype.Key == "SubtypesData_Boss");
            var bonus = EnemyBalance.GetBonus(save, unit, boss);
            int attack = character.GetUnbuffedAttackDamage(), health = character.GetMaxHP();
            // For bosses this is the bonus at the next battle (completed count + 1) with zero
            // shards, used below as a comparison point. Non-bosses get the all-zero default, which
            // is never read.
            var baselineBonus = boss && EnemyBalance.IsActive(save)
                ? Plugin.Settings.EnemyBalance.GetBonus(Plugin.Settings, save.GetRunState().GetNumBattlesCompleted() + 1, 0, unit.GetAssetKey(), true)
                : default(EnemyStatBonus);
            // Sums are widened to long so base plus bonus cannot overflow int before
            // EnemyBalance.Stat gets them. The second argument is 0 for attack and 1 for health.
            var adjusted = EnemyBalance.ApplyOverall(DifficultyRuntime.At(save, false, unit), unit, false, boss,
                EnemyBalance.Stat(attack + (long)bonus.Attack, 0), EnemyBalance.Stat(health + (long)bonus.Health, 1));
            UpdateStats(character, attack, health, adjusted.Item1, adjusted.Item2);
            if (boss)
            {
                // Recomputes the boss through the same ApplyOverall path with the zero-shard
                // bonus. Telemetry records how far the stats actually set sit above that baseline,
                // e.g. final attack 30 against baseline 24 logs 6.
                var baseline = EnemyBalance.ApplyOverall(DifficultyRuntime.At(save, false, unit), unit, false, true,
                    EnemyBalance.Stat(attack + (long)baselineBonus.Attack, 0), EnemyBalance.Stat(health + (long)baselineBonus.Health, 1));
                DivineBattleTelemetry.BossStats(save, character, character.GetUnbuffedAttackDamage() - baseline.Item1, character.GetMaxHP() - baseline.Item2);
            }
            // Shard-driven boss statuses are added only while pact shards are enabled.
            if (boss && EnemyBalance.IsActive(save) && Plugin.Settings.EnemyBalance.PactShards.Enabled)
            {
                StatusEffectManager manager = AllGameManagers.Instance?.GetStatusEffectManager();
                foreach (var effect in EnemyBalance.GetBossStatuses(save, unit))
                {
                    // Unknown status ids are skipped. With no StatusEffectManager the lookup
                    // yields null, so every status is skipped.
                    if (manager?.GetStatusEffectDataById(effect.Item1, true) == null) continue;
                    // Stacks are measured before and after, so telemetry logs the change actually
                    // observed rather than the requested count.
                    int before = character.GetStatusEffectStacks(effect.Item1);
                    character.AddStatusEffect(effect.Item1, effect.Item2, null);
                    DivineBattleTelemetry.BossStatus(save, character, effect.Item1, character.GetStatusEffectStacks(effect.Item1) - before);
                }
            }
        }

        // Damage already taken is kept: the new current HP is the new max minus the old missing
        // HP, floored at 1. Max 20 at 15 HP raised to 30 gives 25/30; lowered to 4 gives Max(1,
        // -1) = 1.
        static void UpdateStats(CharacterState character, int attack, int health, int newAttack, int newHealth)
        {
            if (newAttack != attack) character.SetAttackDamage(newAttack);
            if (newHealth != health) character.SetHealth(Math.Max(1, newHealth - (health - character.GetHP())), newHealth);
            // The UI is redrawn only when attack or health actually changed.
            if (newAttack != attack || newHealth != health) character.UpdateCharacterStateUI();
        }
    }

    [HarmonyPatch(typeof(RelicManager), nameof(RelicManager.GetEnemyStatAdjustmentsFromAllRelics))]
    internal static class EnemyBalanceStatPreviewPatch
    {
        /// <summary>
        /// CharacterStatAdjustment is a reference type (a prefix above assigns null to it), so
        /// editing __result's fields here changes what the caller receives.
        /// </summary>
        static void Postfix(RelicManager __instance, CharacterData characterData, SaveManager ___saveManager, CardStatistics ___cardStatistics, CharacterStatAdjustment __result)
        {
            // Units that are part of a classic divinity battle preview with no stat adjustment at
            // all.
            if (ClassicDivinityBattle.IsPart(characterData))
            {
                __result.attackAdjustment = 0;
                __result.healthAdjustment = 0;
                return;
            }
            if (characterData == null || !EnemyBalance.UsesModStats(___saveManager)) return;
            bool classic = ClassicBossStats.IsActive(___saveManager);
            // Classic mode uses its own boss test, while other modes use EnemyBalance.IsBoss.
            bool boss = classic ? ClassicBossStats.IsBoss(characterData) : EnemyBalance.IsBoss(characterData);
            var bonus = EnemyBalance.GetBonus(___saveManager, characterData, boss);
            int stockAttack = characterData.GetAttackDamage(), stockHealth = characterData.GetHealth();
            // For classic bosses the stats are rebuilt from the chosen base stats plus the
            // covenant share alone. PreviewDelta then restores the non-covenant relic adjustments
            // the game had already summed.
            if (classic && boss)
            {
                var covenant = new CharacterStatAdjustment();
                foreach (CovenantState state in ___saveManager.GetCovenants())
                    covenant.Add(state.GetCharacterStatAdjustmentsForPreview(characterData, ___cardStatistics, Team.Type.Heroes, __instance));
                var chosen = ChosenBaseStats.Apply(characterData, ___saveManager, stockAttack, stockHealth, null);
                var total = EnemyBalance.ClassicStats(___saveManager, characterData,
                    chosen.Item1 + (long)covenant.attackAdjustment, chosen.Item2 + (long)covenant.healthAdjustment,
                    ChosenBaseStats.Shards(___saveManager), true);
                __result.attackAdjustment = PreviewDelta(total.Item1, stockAttack, __result.attackAdjustment, covenant.attackAdjustment, 0);
                __result.healthAdjustment = PreviewDelta(total.Item2, stockHealth, __result.healthAdjustment, covenant.healthAdjustment, 1);
                return;
            }
            // When the mod supplies base stats, the adjustment is shifted by the gap between those
            // and the stock values, so later steps start from the mod's base.
            if (EnemyBalance.TryGetBaseStats(___saveManager, characterData, out var vanilla))
            {
                __result.attackAdjustment += vanilla.Item1 - stockAttack;
                __result.healthAdjustment += vanilla.Item2 - stockHealth;
            }
            var adjusted = EnemyBalance.ApplyOverall(DifficultyRuntime.At(___saveManager, classic, characterData), characterData, classic, boss,
                EnemyBalance.Stat(stockAttack + (long)__result.attackAdjustment + bonus.Attack, 0),
                EnemyBalance.Stat(stockHealth + (long)__result.healthAdjustment + bonus.Health, 1));
            // Final stats are turned back into deltas from the stock values, which is the form the
            // caller expects.
            __result.attackAdjustment = adjusted.Item1 - stockAttack;
            __result.healthAdjustment = adjusted.Item2 - stockHealth;
        }

        /// <summary>
        /// Final stat = clamp(corrected + all − covenant, minimum, int.MaxValue), returned as a
        /// delta from stock. corrected already holds the covenant share, so it is taken out of all.
        /// Example: corrected 50, all 12, covenant 5, stock 40 gives 57 − 40 = 17.
        /// </summary>
        static int PreviewDelta(int corrected, int stock, int all, int covenant, int minimum)
            => (int)Math.Max(minimum, Math.Min(int.MaxValue, corrected + (long)all - covenant)) - stock;
    }

    [HarmonyPatch(typeof(RelicManager), nameof(RelicManager.GetEnemyStatusEffectAdjustmentsFromAllRelics))]
    internal static class EnemyBalanceStatusPreviewPatch
    {
        /// <summary>
        /// Adds the shard-driven boss statuses to the preview, under the same conditions as the
        /// spawn path, skipping ids the status manager does not know.
        /// </summary>
        static void Postfix(CharacterData characterData, StatusEffectManager statusEffectManager, SaveManager ___saveManager, CharacterStatusEffectAdjustments __result)
        {
            if (characterData == null || !EnemyBalance.IsActive(___saveManager) || !Plugin.Settings.EnemyBalance.PactShards.Enabled
                || !characterData.GetSubtypes().Any(subtype => subtype.Key == "SubtypesData_Boss")) return;
            foreach (var effect in EnemyBalance.GetBossStatuses(___saveManager, characterData))
                if (statusEffectManager?.GetStatusEffectDataById(effect.Item1, true) != null)
                    __result.Add(effect.Item1, null, -1, -1, effect.Item2);
        }
    }

    /// <summary>
    /// Snapshot of one logbook selection (unit, mode, shards, covenant rank, battle) together with
    /// the profile that shapes its previewed stats.
    /// </summary>
    internal sealed class EnemyShardPreview
    {
        /// <summary>
        /// Thread-static, so each thread sees its own value. ForUnit hands it out only when it was
        /// built for the same unit.
        /// </summary>
        [ThreadStatic] internal static EnemyShardPreview Current;
        internal readonly CharacterData Unit; internal readonly DivineRunMode Mode;
        internal readonly int Shards, Covenant, Battle;
        internal readonly EnemyUnitProfile Profile;
        internal CovenantData CovenantCopy;
        /// <summary>
        /// Filled by StatAdjustments for Region-mode bosses and merged into starting stacks by
        /// AddStartingStacks.
        /// </summary>
        internal readonly List<StatusEffectStackData> ExtraStacks = new List<StatusEffectStackData>();
        internal EnemyShardPreview(CharacterData unit, DivineRunMode mode, int shards, int covenant, int battle)
        {
            Unit = unit; Mode = mode; Shards = shards; Covenant = covenant; Battle = battle;
            // Native mode leaves Profile null. A classic logbook dominion unit uses the
            // ClassicTitan dominion profile; every other unit is looked up by asset key and mode.
            if (mode != DivineRunMode.Native)
            {
                bool classic = mode == DivineRunMode.DivineClassic;
                Profile = classic && ClassicDivineFinale.IsLogbookDominion(unit) ? Plugin.Settings.ClassicTitan.Dominion : Plugin.Settings.Chosen.Find(unit.GetAssetKey(), classic);
            }
        }
        internal static EnemyShardPreview ForUnit(CharacterData unit)
            => Current?.Unit == unit ? Current : null;
        /// <summary>
        /// Returns attack and health deltas from the unit's stock stats. Native mode passes the
        /// game's own deltas through unchanged.
        /// </summary>
        internal (int, int) StatAdjustments(int nativeAttack, int nativeHealth)
        {
            if (Mode == DivineRunMode.Native) return (nativeAttack, nativeHealth);
            int stockAttack = Unit.GetAttackDamage(), stockHealth = Unit.GetHealth();
            // Shards feed the per-shard attack and health curves only when the profile has no
            // BossStats. Otherwise the curves are read at zero shards and the count goes to
            // BossStats.At below.
            int shards = Profile?.BossStats == null ? Shards : 0;
            int attack = (int)(Profile?.Attack?.At(shards) ?? stockAttack);
            int health = (int)(Profile?.Health?.At(shards) ?? stockHealth);
            if (Mode == DivineRunMode.DivineRegion)
            {
                ModeSettings settings = Plugin.Settings;
                EnemyBalanceSettings balance = settings.EnemyBalance;
                string id = Unit.GetAssetKey();
                bool boss = Unit.GetSubtypes().Any(subtype => subtype.Key == "SubtypesData_Boss");
                // Bosses take per-battle boss base stats. Other units use the wave tables only
                // when pact shards are enabled and waves are configured; otherwise they keep the
                // profile or stock values.
                if (boss) (attack, health) = balance.GetBossBaseStats(Battle, id, attack, health);
                else if (balance.PactShards.Enabled && balance.Waves.Configured)
                    (attack, health) = balance.Waves.GetBaseStats(Battle, Shards, id, attack, health);
                var bonus = balance.GetBonus(settings, Battle, Shards, id, boss);
                // Each call appends the boss statuses for this battle and shard count to
                // ExtraStacks.
                if (boss)
                    foreach (var status in balance.PactShards.GetBossStatuses(Battle, Shards, id))
                        ExtraStacks.Add(new StatusEffectStackData { statusId = status.Item1, count = status.Item2 });
                return (Stat(attack + (long)bonus.Attack, 0) - stockAttack, Stat(health + (long)bonus.Health, 1) - stockHealth);
            }
            // Classic mode adds the game's own deltas to the profile base. BossStats may reshape
            // the result; if absent, the sums are only clamped.
            long vanillaAttack = attack + (long)nativeAttack, vanillaHealth = health + (long)nativeHealth;
            var stats = Profile?.BossStats?.At(vanillaAttack, vanillaHealth, Shards, Covenant)
                ?? (Stat(vanillaAttack, 0), Stat(vanillaHealth, 1));
            int correctedAttack = stats.Item1, correctedHealth = stats.Item2;
            return (correctedAttack - stockAttack, correctedHealth - stockHealth);
        }
        static int Stat(long value, int minimum)
            => (int)Math.Max(minimum, Math.Min(int.MaxValue, value));
        /// <summary>
        /// Returns the input array unchanged when there are no extras or no status manager.
        /// Otherwise it builds a new array: the original stacks (null counts as empty) followed by
        /// extras that have a positive count and a known status id.
        /// </summary>
        internal StatusEffectStackData[] AddStartingStacks(StatusEffectStackData[] original)
        {
            if (ExtraStacks.Count == 0) return original;
            StatusEffectManager manager = AllGameManagers.Instance?.GetStatusEffectManager();
            if (manager == null) return original;
            List<StatusEffectStackData> stacks = new List<StatusEffectStackData>(original ?? Array.Empty<StatusEffectStackData>());
            foreach (StatusEffectStackData stack in ExtraStacks)
                if (stack.count > 0 && manager.GetStatusEffectDataById(stack.statusId, false) != null) stacks.Add(stack);
            return stacks.ToArray();
        }
        [HarmonyPatch(typeof(TooltipGenerator), nameof(TooltipGenerator.GetStatusEffectStacksAddedByCovenant))]
        private static class AvoidDuplicateCovenantStacks
        {
            /// <summary>
            /// For statuses the preview already adds as starting stacks, the covenant-added count
            /// is reported as 0, so those stacks are not also credited to covenants.
            /// </summary>
            private static bool Prefix(string queryStatusId, CharacterData characterData, ref int __result)
            {
                var preview = EnemyShardPreview.ForUnit(characterData);
                if (preview == null || !preview.ExtraStacks.Any(stack => stack.statusId == queryStatusId)) return true;
                __result = 0;
                return false;
            }
        }
    }

    internal sealed class EnemyShardPreviewUI : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles into the enemies section: one re-runs its covenant filter handler to
        /// redraw the page, the other reads the selected covenant rank index.
        /// </summary>
        private static readonly MethodInfo RefreshSelection = AccessTools.Method(typeof(CompendiumSectionEnemies), "HandleCovenantFilterChanged");
        private static readonly AccessTools.FieldRef<CompendiumSectionEnemies, int> SelectedCovenant = AccessTools.FieldRefAccess<CompendiumSectionEnemies, int>("covenantRankIndex");
        private const string TextKey = "DivineWar/Logbook/Shards/";
        /// <summary>
        /// MaxShards fits the four-character input limit. Region battles cycle from 1 to
        /// LastRegionBattle.
        /// </summary>
        private const int MaxShards = 9999, LastRegionBattle = 10;
        private CompendiumSectionEnemies section;
        private RectTransform panel;
        private TMP_FontAsset font;
        private TMP_Text heading, modeLabel, battleLabel;
        private Button battleButton;
        private Button minus, plus;
        private TMP_InputField number;
        private DivineRunMode mode;
        private int shards, battle = 1;
        /// <summary>
        /// True when the section's covenant rank filter was visible at the last page refresh. The
        /// preview is offered only then.
        /// </summary>
        private bool baseGamePage;
        /// <summary>
        /// Returns false when the details page has no panel or is not on the base game page.
        /// Otherwise it returns true, and preview is set only for discovered units.
        /// </summary>
        internal static bool TryRead(CompendiumEnemyDetailsUI details, CharacterData unit,
            bool discovered, out EnemyShardPreview preview)
        {
            preview = null;
            EnemyShardPreviewUI ui = details.GetComponent<EnemyShardPreviewUI>();
            if (ui == null || !ui.baseGamePage) return false;
            ui.panel.gameObject.SetActive(discovered);
            if (discovered)
            {
                ui.UpdateLabels();
                int covenant = SelectedCovenant(ui.section);
                preview = new EnemyShardPreview(unit, ui.mode, ui.shards, covenant, ui.battle);
            }
            return true;
        }
        [HarmonyPatch(typeof(CompendiumSectionEnemies), nameof(CompendiumSectionEnemies.RefreshPage))]
        private static class Attach
        {
            /// <summary>
            /// The panel is created once per details UI, on its first page refresh, under the
            /// parent of the stats container. Each refresh updates baseGamePage and hides the panel
            /// until TryRead shows it again.
            /// </summary>
            private static void Postfix(CompendiumSectionEnemies __instance, CompendiumEnemyDetailsUI ___characterDataUI, DropdownFilterUI ___covenantRankFilterUI)
            {
                if (___characterDataUI == null || ___covenantRankFilterUI == null) return;
                EnemyShardPreviewUI ui = ___characterDataUI.GetComponent<EnemyShardPreviewUI>();
                if (ui == null)
                {
                    GameObject stats = Plugin.Field<GameObject>(___characterDataUI, "statsContainer");
                    // Without a stats container under a RectTransform parent, no panel is created
                    // and the page is left as is.
                    if (!(stats?.transform.parent is RectTransform parent)) return;
                    TMP_Text heading = Plugin.Field<TextMeshProUGUI>(___characterDataUI, "nameLabel");
                    ui = ___characterDataUI.gameObject.AddComponent<EnemyShardPreviewUI>();
                    ui.Build(__instance, parent, heading?.font);
                }
                ui.baseGamePage = ___covenantRankFilterUI.gameObject.activeSelf;
                ui.panel.gameObject.SetActive(false);
            }
        }
        [HarmonyPatch(typeof(CompendiumEnemyDetailsUI), nameof(CompendiumEnemyDetailsUI.Clear))]
        private static class Clear
        {
            /// <summary>
            /// Hides the panel whenever the details view is cleared.
            /// </summary>
            private static void Postfix(CompendiumEnemyDetailsUI __instance)
            {
                EnemyShardPreviewUI ui = __instance.GetComponent<EnemyShardPreviewUI>();
                if (ui != null) ui.panel.gameObject.SetActive(false);
            }
        }
        private void Build(CompendiumSectionEnemies owner, RectTransform parent, TMP_FontAsset sample)
        {
            // The starting mode follows the current save slot: Region if that is the slot's mode,
            // Classic otherwise. Native is reached only through the mode button.
            section = owner; mode = SaveSlot.CurrentMode == DivineRunMode.DivineRegion ? DivineRunMode.DivineRegion : DivineRunMode.DivineClassic;
            font = DivineFont.Get(sample);
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "Title", "enemyPreview.title", "Shard preview");
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "Classic", "enemyPreview.classic", "Divine War Classic");
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "Region", "enemyPreview.region", "Divine War Region");
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "Native", "enemyPreview.native", "Base game");
            ClassicDivinityBattle.RegisterLocalizedText(TextKey + "Battle", "enemyPreview.battle", "Battle {0}");
            // Boxes are anchored at the parent's bottom-left corner. ignoreLayout keeps any layout
            // group on the parent from moving the panel.
            panel = Box(parent, "DivineWar Shard Preview", 18, 18, 340, 77);
            panel.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            heading = Label(Box(panel, "Title", 0, 44, 132, 32), 16);
            AddButton(panel, 135, 44, 194, ChangeMode, out modeLabel);
            // The buttons step the count by 5; SetShards clamps the result.
            minus = AddButton(panel, 0, 6, 37, () => SetShards(shards - 5), out TMP_Text removeText);
            removeText.text = "−5";
            plus = AddButton(panel, 103, 6, 37, () => SetShards(shards + 5), out TMP_Text addText);
            addText.text = "+5";
            // Cycles the battle from 1 to 10 and back: 3 becomes 4, 10 becomes 1.
            battleButton = AddButton(panel, 148, 6, 181, () => { battle = battle % LastRegionBattle + 1; Refresh(); }, out battleLabel);
            RectTransform field = Box(panel, "Shard count", 42, 6, 56, 30);
            number = field.gameObject.AddComponent<TMP_InputField>();
            number.targetGraphic = Background(field);
            RectTransform viewport = Box(field, "Viewport", 3, 1, 50, 28);
            viewport.gameObject.AddComponent<RectMask2D>();
            number.textViewport = viewport;
            number.textComponent = Label(viewport, 18);
            number.fontAsset = font;
            number.lineType = TMP_InputField.LineType.SingleLine;
            number.contentType = TMP_InputField.ContentType.IntegerNumber;
            number.characterLimit = 4;
            // Edits end up ignored while the panel is hidden. A cancelled edit restores the label,
            // and text that does not parse keeps the current count. Negative numbers are clamped
            // to 0 by SetShards.
            number.onEndEdit.AddListener(value =>
            {
                if (!panel.gameObject.activeInHierarchy) return;
                if (number.wasCanceled) UpdateLabels();
                else SetShards(int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? parsed : shards);
            });
            UpdateLabels();
            panel.gameObject.SetActive(false);
        }
        private void ChangeMode()
        {
            // Cycles Classic, then Region, then Native, then back to Classic.
            mode = mode == DivineRunMode.DivineClassic ? DivineRunMode.DivineRegion
                : mode == DivineRunMode.DivineRegion ? DivineRunMode.Native : DivineRunMode.DivineClassic;
            Refresh();
        }
        private void SetShards(int value)
        {
            // Clamps to 0..MaxShards. An unchanged count only relabels, which still resets the
            // field to the clamped value: at 0, pressing −5 leaves 0 and rewrites the text.
            int previous = shards; shards = Mathf.Clamp(value, 0, MaxShards);
            if (shards != previous) Refresh(); else UpdateLabels();
        }
        private void Refresh()
        {
            UpdateLabels();
            // The enemies section redraws only on the base game page while it is active and
            // enabled.
            if (baseGamePage && section.isActiveAndEnabled) RefreshSelection.Invoke(section, null);
        }
        private void UpdateLabels()
        {
            heading.text = "DivineWar/Logbook/Shards/Title".Localize();
            string name = mode == DivineRunMode.DivineClassic ? "Classic" : mode == DivineRunMode.DivineRegion ? "Region" : "Native";
            modeLabel.text = (TextKey + name).Localize() + " ›";
            // The battle button appears only in Region mode. Shard controls are disabled in Native
            // mode, and each step button is disabled at its end of the range.
            battleButton.gameObject.SetActive(mode == DivineRunMode.DivineRegion);
            battleLabel.text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "DivineWar/Logbook/Shards/Battle".Localize(), battle) + " ›";
            number.interactable = mode != DivineRunMode.Native;
            minus.interactable = number.interactable && shards > 0;
            plus.interactable = number.interactable && shards < MaxShards;
            // The field is not rewritten while it has focus, so typing is not interrupted.
            if (!number.isFocused) number.SetTextWithoutNotify(shards.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        private static RectTransform Box(RectTransform parent, string name, float x, float y, float w, float h)
        {
            // The new object takes the parent's layer. With anchors and pivot at zero, x and y are
            // offsets from the parent's bottom-left corner and w and h its size.
            var rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }
        private static Image Background(RectTransform rect)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0.30f, 0.23f, 0.16f, 0.97f);
            return image;
        }
        private TMP_Text Label(RectTransform rect, float size)
        {
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font; label.fontSize = size;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(0.98f, 0.91f, 0.80f);
            label.raycastTarget = false;
            return label;
        }
        /// <summary>
        /// Buttons are 30 units high, with the label inset 3 units on each side. The click action
        /// is wrapped in a lambda for the onClick listener.
        /// </summary>
        private Button AddButton(RectTransform parent, float x, float y, float width, Action click, out TMP_Text label)
        {
            RectTransform rect = Box(parent, "Button", x, y, width, 30);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = Background(rect);
            button.onClick.AddListener(() => click());
            label = Label(Box(rect, "Label", 3, 0, width - 6, 30), 16);
            return button;
        }
    }
}
