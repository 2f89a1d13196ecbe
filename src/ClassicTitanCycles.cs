/*
 * Tracks a looping custom Titan battle per SaveManager and converts the shards gained in it into
 * the run's balance. Setting a looping spawn pattern in the native finale scenario creates an
 * Attempt. Current only returns that Attempt's state while the run id still matches.
 * AddSavageryEffect gives the Savagery unit's turn-start trigger an extra effect, and that effect
 * calls ApplySavageryLoop, which adds shards at most once per turn and flags a refresh. The
 * wrapped PostAscensionCharacterTriggers coroutine then pushes the new total into
 * ClassicShardPower. When BattleComplete or BattleLost fires, the shards gained over the entrance
 * amount are added to the run balance once.
 */
using HarmonyLib;
using ShinyShoe;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DivineWar
{
    internal static class ClassicTitanCycles
    {
        private const string SavageryId = "f8c4fab5-c674-43f8-8ef5-e09047befa92";
        private const string LoopText = "DivineWar/ClassicTitan/SavageryLoop";
        /// <summary>
        /// Keyed weakly on the SaveManager instance, so an entry never keeps it alive; BeginAttempt
        /// removes the entry whenever a non-preview spawn pattern is set.
        /// </summary>
        private static readonly ConditionalWeakTable<SaveManager, Attempt> Attempts = new();
        private sealed class Attempt
        {
            /// <summary>
            /// Kept as a reference so BeginSpawnWave can ignore waves from any other spawn pattern.
            /// </summary>
            internal SpawnPatternData Pattern { get; set; }
            internal ClassicTitanCycleState State { get; set; }
            internal bool RefreshPending { get; set; }
            /// <summary>
            /// Captured at creation; Current treats the state as absent once Plugin.RunId reports a
            /// different run.
            /// </summary>
            internal string RunId { get; set; }
        }
        internal static ClassicTitanCycleState Current(SaveManager save)
        // 只有当前正在打的"这挑经典泰坦"才返回本局的状态；其它局或非经典泰坦战一律视为无循环状态
        => ClassicDivineFinale.IsCustomTitan(save)
                && Attempts.TryGetValue(save, out Attempt attempt)
                && attempt.RunId == Plugin.RunId(save) ? attempt.State : null;

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.BattleComplete))]
        private static class KeepTitanVictoryShards
        {
            private static void Prefix(SaveManager __instance)
            // 赢得经典泰坦之战时，把这次循环累积的碎片结算进本局余额
            => KeepEarnedShards(__instance);
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.BattleLost))]
        private static class KeepTitanDefeatShards
        {
            private static void Prefix(SaveManager __instance)
            // 输了同样结算（死局里累积的碎片照样保留到本局余额）
            => KeepEarnedShards(__instance);
        }

        private static void KeepEarnedShards(SaveManager save)
        {
            // 预览模式不动存档；只有常规流程的胜/负才结算，其他阶段跳过
            if (save.PreviewMode || save.GetGameSequence() != SaveData.GameSequence.InBattle) return;
            ClassicTitanCycleState state = Current(save);
            // Both patches can fire for the same battle, but TakeSettlementGain returns 0 after
            // its first call, so the gain is added only once.
            if (state != null) DivineRunState.AddShards(save, state.TakeSettlementGain());
        }

        /// <summary>
        /// In every skip case the input list is returned as is; otherwise a copied list is returned
        /// with one trigger replaced.
        /// </summary>
        internal static IReadOnlyList<CharacterTriggerData> AddSavageryEffect(CharacterData unit, SaveManager save,
        IReadOnlyList<CharacterTriggerData> triggers)
        {
            // 只给自定义经典泰坦的"野蛮"机制叠每回合循环加碎片的效果，且由 Loop 配置开启
            if (unit.GetID() != SavageryId || !ClassicDivineFinale.IsCustomTitan(save)
                || Plugin.Settings.ClassicTitan.ShardsPerSavageryLoop <= 0) return triggers;
            // 在回合开始（OnTurnStart）这个时机挂效果，每回合循环都会加一次碎片
            int index = triggers.ToList().FindIndex(trigger => trigger.GetTrigger() == CharacterTriggerData.Trigger.OnTurnStart);
            // Units without a turn-start trigger get no loop effect.
            if (index < 0) return triggers;

            // Only the first OnTurnStart trigger is extended, even if there are several.
            CharacterTriggerData trigger = triggers[index];
            int amount = Plugin.Settings.ClassicTitan.ShardsPerSavageryLoop;
            // 注册本地化文案：碎片数量在客户端已定型后才能插进描述里
            ClassicDivinityBattle.RegisterLocalizedText(LoopText,
                "shardStatus.savageryLoop",
                "Gain [multistrike] [effect0.status0.power]. Gain " + amount + " shards and refresh enemy shard power.",
                amount);
            // 创建一个自定义效果：命中敌对单位后执行循环碎片逻辑
            var effect = new CardEffectData(typeof(ClassicTitanShardLoopEffect).AssemblyQualifiedName, unit, Team.Type.Heroes);
            // ApplyEffect uses the self target when set, otherwise the first target, as the source
            // passed to ApplySavageryLoop.
            effect.Cheat_SetTargetMode(TargetMode.TargetAllSameSide);

            var result = triggers.ToList();
            result[index] = EnemyUnitTriggers.AppendEffect(trigger, effect, LoopText);
            return result;
        }

        internal static void ApplySavageryLoop(ICoreGameManagers managers, CharacterState source)
        {
            SaveManager save = managers.GetSaveManager();
            ClassicTitanCycleState state = Current(save);
            // 前置条件全满足才真正加碎片：有状态、非预览、来源存活且是敌对方、来源卡确是"野蛮"
            if (state == null || save.PreviewMode || source == null || !source.IsAlive
            || source.GetTeamType() != Team.Type.Heroes
            || source.GetSourceCharacterData()?.GetID() != SavageryId
            // 同一回合只加一次（防止一个循环里被多次触发）；加碎片成功则标记需要刷新碎片数值
            || !state.AddLoopShards(managers.GetCombatManager().GetTurnCount(), Plugin.Settings.ClassicTitan.ShardsPerSavageryLoop)) return;
            // The refresh is deferred to RefreshWhenDone instead of running here in the middle of
            // trigger resolution.
            if (Attempts.TryGetValue(save, out Attempt attempt)) attempt.RefreshPending = true;
        }

        [HarmonyPatch(typeof(HeroManager), "SetSpawnPattern")]
        private static class BeginAttempt
        {
            private static void Postfix(SpawnPatternData setSpawnPattern, SaveManager ___saveManager)
            {
                // Preview spawning leaves any existing attempt untouched.
                if (___saveManager.PreviewMode) return;
                // 进入一个新的 spawn pattern 时：先清掉上一局残留的状态（防止跨局串状态）
                Attempts.Remove(___saveManager);
                // 只对"经典泰坦/自定义泰坦"里的无限循环战斗建立状态（避免普通关也被标记）
                if (setSpawnPattern?.GetIsLoopingScenario() == true && ClassicDivineFinale.IsCustomTitan(___saveManager)
                && ___saveManager.GetCurrentScenarioData()?.GetID() == ClassicDivineFinale.NativeScenarioId)
                    Attempts.Add(___saveManager, new Attempt
                        {
                            Pattern = setSpawnPattern,
                            RunId = Plugin.RunId(___saveManager),
                            State = new ClassicTitanCycleState(DivineRunState.GetShards(___saveManager))
                        });
            }
        }

        [HarmonyPatch(typeof(HeroManager), "DoSpawning")]
        private static class BeginSpawnWave
        {
            /// <summary>
            /// Phase and group count are read before spawning, and BeginWave derives the cycle
            /// number from them.
            /// </summary>
            private static void Prefix(SaveManager ___saveManager, SpawnPatternData ___spawnPattern, int ___spawnPatternPhase)
            {
                ClassicTitanCycleState state = Current(___saveManager);
                if (state != null && !___saveManager.PreviewMode && Attempts.TryGetValue(___saveManager, out Attempt attempt)
                && ReferenceEquals(attempt.Pattern, ___spawnPattern))
                    state.BeginWave(___spawnPatternPhase, ___spawnPattern.GetNumGroups(___saveManager, true));
            }
        }

        [HarmonyPatch(typeof(HeroManager), "PostAscensionCharacterTriggers")]
        private static class RefreshAfterMovementTriggers
        {
            /// <summary>
            /// Returning without reassigning __result leaves the original coroutine unchanged.
            /// </summary>
            private static void Postfix(HeroManager __instance, SaveManager ___saveManager, ref IEnumerator __result)
            {
                if (Current(___saveManager) == null || ___saveManager.PreviewMode
                || !Attempts.TryGetValue(___saveManager, out Attempt attempt)) return;
                // PostAscensionCharacterTriggers 是个协程（脚本的一部分执行）；我们把它包一层，
                // 等这个协程真正跑完（所有登场/触发链都结算完）之后，才触发一次碎片数值刷新
                __result = RefreshWhenDone(__result, __instance, ___saveManager, attempt);
            }

            private static IEnumerator RefreshWhenDone(IEnumerator original, HeroManager hero, SaveManager save, Attempt attempt)
            {
                // 等原始的"检所有登场条件"协程真正跑完
                yield return original;
                // 跑完之后，只有在「当前状态还是这一局的 attempt」且 RefreshPending 为真时才刷新：
                // RefreshPending 这条旗子是 SavageryLoop 加了碎片之后打开的 —— 所以只有
                // 「野蛮这张卡的多重触发真的结算过了」才会到这里刷新，避免无意义的刷新
                if (!attempt.RefreshPending || !ReferenceEquals(Current(save), attempt.State)) yield break;
                // The flag is cleared before refreshing, so only a later loop can set it again.
                attempt.RefreshPending = false;
                // The refresh receives the running total, entrance shards included, not the
                // per-loop gain.
                ClassicShardPower.Refresh(save, hero.GetCharactersReadOnly(), attempt.State.Shards);
            }
        }
    }

    /// <summary>
    /// Instantiated by assembly-qualified type name from AddSavageryEffect; it has no editor
    /// properties.
    /// </summary>
    public sealed class ClassicTitanShardLoopEffect : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() => new();

        // 这是脚本（卡牌效果）层面执行的逻辑：当敌对单位用「野蛮」时被触发，真正加碎片发生在这里
        public override IEnumerator ApplyEffect(CardEffectState effect, CardEffectParams parameters,
        ICoreGameManagers managers, ISystemManagers systems)
        {
            // If there is no self target and the target list is empty, null is passed and
            // ApplySavageryLoop returns without effect.
            ClassicTitanCycles.ApplySavageryLoop(managers, parameters.selfTarget ?? parameters.targets.FirstOrDefault());
            yield break;
        }
    }

    internal sealed class ClassicTitanCycleState
    {
        private readonly int entranceShards;
        private bool settled;
        /// <summary>
        /// Starts at -1, so the first loop on any non-negative turn is accepted.
        /// </summary>
        int lastLoopTurn = -1;

        // Shards：当前经典泰坦循环里"到目前为止"的总碎片数（含进场时继承的 entranceShards）
        internal int Shards { get; private set; }
        // BudgetShards：当前 wave 开始时的碎片数；每波刷新时重置
        internal int BudgetShards { get; private set; }
        internal int Cycle { get; private set; }

        internal ClassicTitanCycleState(int shards) => Shards = BudgetShards = entranceShards = shards;

        internal bool AddLoopShards(int turn, int amount)
        {
            // Once settled, no further shards are added, so the amount that was settled cannot
            // grow afterwards.
            if (settled || lastLoopTurn == turn || amount <= 0 || Shards == int.MaxValue) return false;
            lastLoopTurn = turn;
            // Adding in long and clamping avoids wraparound: with Shards at int.MaxValue - 3 and
            // amount 10, Shards becomes int.MaxValue.
            Shards = (int)Math.Min(int.MaxValue, (long)Shards + amount);
            return true;
        }

        internal int TakeSettlementGain()
        // settled 标记：结算一次就不再重复结算（防止同一局胜+负各算一次）
        {
            // For example, entering with 40 shards and gaining 5 per loop over three turns gives
            // 55, so 15 is returned; a second call returns 0.
            if (settled) return 0;
            settled = true;
            // 返回「这次循环比进场时多出来的碎片」= 要补进余额的增量
            return Shards - entranceShards;
        }

        internal void BeginWave(int phase, int waveCount)
        {
            // 防止同一波被重复点名：只有当「本波开始时的拍子」比当前记录的 Cycle 大时才算新一波
            if (waveCount <= 0 || phase / waveCount <= Cycle) return;
            Cycle = phase / waveCount;
            // Snapshot of the total at the start of the cycle.
            BudgetShards = Shards;
        }
    }
}
