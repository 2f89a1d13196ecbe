using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DivineWar.Tests;

public class FinaleTests
{
    private const string NativeFinaleId = "9928d002-921d-402e-ae3c-ceea3dd606bb";
    private const int FinalDistance = 3;

    private static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    /// <summary>P-C: a Classic-Divine run (four distances, the native Titan scenario at the last) with shards.</summary>
    private static Game ClassicRun(int shards, int seed = 1234)
    {
        var game = PluginHost.NewGame();
        var finale = PluginHost.Data<ScenarioData>(NativeFinaleId);
        finale.name = "Level9TrueFinalBoss_V2";
        finale.battleTrackNameData = "BattleMusic_Titans";
        finale.spawnPattern = new SpawnPatternData();
        game.Data.scenarioDatas.Add(finale);
        var balance = ScriptableObject.CreateInstance<BalanceData>();
        balance.runData = ScriptableObject.CreateInstance<RunData>();
        for (int distance = 0; distance <= FinalDistance; distance++)
            balance.runData.distances.Add(new NodeDistanceData
                { scenario = distance == FinalDistance ? finale : PluginHost.Data<ScenarioData>("battle" + distance) });
        game.Data.balanceData = balance;
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, new StartingConditions { Seed = seed }, false);
        data.regionRunDefeatedBosses.Add("tch.divinewar.classic.v1");
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        data.GetRunState().SetDistance(FinalDistance);
        return game;
    }

    private static readonly string[] FloorAssets = { "Boss_Level9_Entropy_Bot_V2", "Boss_Level9_Entropy_Mid_V2", "Boss_Level9_Entropy_Top_V2" };

    // The finale profile is read once per process (a Lazy), at the first Divinity build; every build here goes
    // through Finale, which puts this config/classic-divinity.json beside the DLL for it.
    private const string Profile = @"{
      ""boss"": { ""health"": 5000, ""covenant4Health"": 0, ""covenant8Health"": 0, ""healthGrowthStartsAtShards"": 10, ""healthPerShardStep"": 200,
        ""shardsPerHealthStep"": 3, ""maximumHealthSteps"": 5, ""pyreAttack"": 100, ""relentlessAttackBonus"": 3,
        ""floors"": [ { ""attack"": 40, ""statuses"": [ { ""id"": ""immobile"", ""count"": 3 } ] }, { ""attack"": 41 }, { ""attack"": 42 } ] },
      ""returningBosses"": [ { ""source"": ""DivineWarReturning"", ""attack"": 8, ""health"": 60, ""size"": 2,
        ""armorPerTurn"": 4, ""armorTurns"": 2 } ],
      ""waves"": [
        { ""candidates"": [ { ""units"": [ ""DivineWarFinaleEnemy"", ""DivineWarReturning"" ], ""chosen"": [ ""DivineWarFinaleEnemy"" ] } ] },
        { ""candidates"": [ { ""units"": [ ""DivineWarFinaleEnemy"" ] } ] } ] }";

    /// <summary>
    /// P-C at the finale marked divinity: the floor assets, the wave enemy (also met in an earlier battle, so it has
    /// a Chosen variant) and a boarding miniboss registered.
    /// </summary>
    private static Game DivinityRun(int shards, int seed = 1234, bool waveEnemy = true)
    {
        var game = ClassicRun(shards, seed);
        Markers(game).Add("tch.divinewar.classic.finale=divinity");
        Markers(game).Add("tch.divinewar.classic.finaleStarted.v1");
        if (I2.Loc.LocalizationManager.Sources.Count == 0)
            I2.Loc.LocalizationManager.Sources.Add(new I2.Loc.LanguageSourceData
                { mLanguages = { new I2.Loc.LanguageData { Code = "en" } } });
        game.Managers.statusEffectManager = new StatusEffectManager();
        game.Managers.statusEffectManager.GetAllStatusEffectsData().GetStatusEffectData()
            .Add(new StatusEffectData { statusId = "damage shield" });
        foreach (string key in FloorAssets.Append("DivineWarFinaleEnemy").Append("DivineWarReturning"))
        {
            var unit = PluginHost.Data<CharacterData>(key);
            unit.attackDamage = 10;
            unit.health = 50;
            unit.isMiniboss = key == "DivineWarReturning";
            if (waveEnemy || key != "DivineWarFinaleEnemy") game.Data.characterDatas.Add(unit);
        }
        var pool = new SpawnGroupPoolData();
        var group = new SpawnGroupData();
        group.characterDataContainerList.Add(new SpawnGroupData.CharacterDataContainer
            { characterData = game.Data.characterDatas.FirstOrDefault(unit => unit.name == "DivineWarFinaleEnemy") });
        pool.possibleGroups.Add(group);
        var battle = game.Data.balanceData.runData.distances[0].scenario;
        battle.spawnPattern = new SpawnPatternData();
        battle.spawnPattern.spawnGroupWaves.Add(pool);
        return game;
    }

    private static ScenarioData Finale(Game game)
    {
        string path = Path.Combine(PluginDir, "config", "classic-divinity.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, Profile);
        try { return game.Save.GetScenarioData(FinalDistance); }
        finally { File.Delete(path); }
    }

    /// <summary>Runs a coroutine and the coroutines it yields to the end (other yields, such as waits, pass).</summary>
    private static void Run(System.Collections.IEnumerator routine)
    {
        var stack = new Stack<System.Collections.IEnumerator>();
        stack.Push(routine);
        while (stack.Count > 0)
        {
            if (!stack.Peek().MoveNext()) stack.Pop();
            else if (stack.Peek().Current is System.Collections.IEnumerator inner) stack.Push(inner);
        }
    }

    /// <summary>The enemy side of a Divinity Trial battle: three floors and the pyre room, the pattern set.</summary>
    private static HeroManager DivinityBattle(Game game, ScenarioData scenario)
    {
        var rooms = new RoomManager();
        for (int index = 0; index < 4; index++)
        {
            var room = game.Add<RoomState>("Room" + index);
            room.roomIndex = index;
            rooms.rooms.Add(room);
        }
        var hero = new HeroManager
        {
            allGameManagers = game.Managers, saveManager = game.Save, combatManager = new CombatManager(),
            roomManager = rooms, messageUI = game.Add<MessageUI>()
        };
        hero.SetSpawnPattern(scenario.GetSpawnPattern());
        return hero;
    }

    private static CharacterState Unit(Game game, CharacterData data, Team.Type team, RoomState room)
    {
        var unit = game.Add<CharacterState>(data.name);
        unit.InitialSetup(new CharacterState.CharacterStateSetup { characterData = data, characterTeam = team, allGameManagers = game.Managers });
        unit.currentRoom = room;
        room.AddCharacter(unit);
        return unit;
    }

    private static List<string> Markers(Game game) => game.Save.ActiveSaveData.regionRunDefeatedBosses;

    /// <summary>Writes config/mode.json with the Titan finale on or off and reloads the settings; dispose restores.</summary>
    private static IDisposable TitanSetting(bool enabled, int musicChance = 30)
    {
        string path = Path.Combine(PluginDir, "config", "mode.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{ \"classicTitanFinale\": { \"enabled\": " + (enabled ? "true" : "false")
            + ", \"divinityMusicChancePercent\": " + musicChance
            + ", \"shardsPerSavageryLoop\": 5, \"spellShield\": 1, \"corruption\": 1 } }");
        Plugin.Settings = ModeSettings.Load();
        return new Cleanup(() => { File.Delete(path); Plugin.Settings = ModeSettings.Load(); });
    }

    private sealed class Cleanup(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    // J-FIN-1: at the Classic finale with enough shards the Titan trial is met, the choice is frozen at
    // ShowingAgility (Titan by default, Divinity when the Titan finale is off), and the native story stays hidden.
    [Fact]
    public void ClassicFinaleChoiceIsFrozenAtShowingAgility()
    {
        var game = ClassicRun(shards: 100);
        Assert.True(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(true));
        Assert.False(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(false));
        Assert.False(game.Save.IsTitanTrialEnabled());
        game.Save.QueueTrueFinalBossStoryEvent();
        Assert.False(game.Save.ActiveSaveData.trueFinalBossStoryEventQueued);
        game.Save.GetScenarioData(FinalDistance);
        game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
        Assert.Contains("tch.divinewar.classic.finale=titan", Markers(game));
        Assert.Contains("tch.divinewar.classic.finaleStarted.v1", Markers(game));
        Assert.Single(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.titanMusic="));
        Assert.True(PluginHost.Logged($"Classic finale started: Titan (distance={FinalDistance})."));

        using (TitanSetting(enabled: false))
        {
            // The frozen identity stays Titan.
            game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
            Assert.DoesNotContain("tch.divinewar.classic.finale=divinity", Markers(game));
            game = ClassicRun(shards: 150);
            game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
            Assert.Contains("tch.divinewar.classic.finale=divinity", Markers(game));
            Assert.True(PluginHost.Logged($"Classic finale started: Divinity (distance={FinalDistance})."));
        }
    }

    // J-FIN-1 (mistakes): too few shards, or not at the finale distance: no trial, no marker.
    [Fact]
    public void ClassicFinaleNeedsShardsAndTheFinalDistance()
    {
        var game = ClassicRun(shards: 99);
        Assert.False(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(true));
        game = ClassicRun(shards: 100);
        game.Save.ActiveSaveData.GetRunState().SetDistance(FinalDistance - 1);
        game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
        Assert.DoesNotContain(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.finale"));
        // A native run keeps the native story event.
        game = PluginHost.NewGame();
        game.Save.SetActiveRunType(RunType.Normal);
        game.Save.CreateNewRunSaveData(RunType.Normal, null, false);
        game.Save.QueueTrueFinalBossStoryEvent();
        Assert.True(game.Save.ActiveSaveData.trueFinalBossStoryEventQueued);
    }

    // J-FIN-2: the Divinity Trial: three floor parts sharing one health value (grown by shards), the configured
    // waves with a Chosen swap paid by shards, a returning boss as an ordinary enemy, an empty trailing pool; the
    // same scenario comes back for the same run.
    [Fact]
    public void DivinityTrialIsBuiltAtTheFinale()
    {
        var game = DivinityRun(shards: 100);
        ScenarioData scenario = Finale(game);
        Assert.Equal("DivineWar_ClassicDivinity", scenario.name);
        Assert.Equal("Divinity Trial", scenario.GetBattleName());
        var parts = scenario.GetSpawnPattern().GetTrueFinalBosses().Single().characters;
        Assert.Equal(Enumerable.Range(0, 3).Select(n => "tch.divinewar.classic.divinity.floor." + n), parts.Select(p => p.GetID()));
        Assert.All(parts, part => Assert.Equal(6000, part.GetHealth()));
        Assert.Equal(new[] { 40, 41, 42 }, parts.Select(part => part.GetAttackDamage()));
        Assert.Equal(new[] { "immobile:3", "cleardebuff:1" }, parts[0].GetStartingStatusEffects().Select(s => s.statusId + ":" + s.count));
        Assert.True(PluginHost.Logged("Classic Divinity finale ready. Planned waves: 2"));
        var waves = scenario.GetSpawnPattern().spawnGroupWaves.Select(pool =>
            pool.possibleGroups.SelectMany(g => g.characterDataContainerList).Select(slot => slot.characterData).ToList()).ToList();
        Assert.Equal(3, waves.Count);
        Assert.Empty(waves[2]);
        Assert.Contains(waves[0], unit => unit.GetID() == "tch.divinewar.classic.chosen.DivineWarFinaleEnemy");
        var returning = Assert.Single(waves[0], unit => unit.GetID() == "tch.divinewar.classic.divinity.returning.DivineWarReturning");
        Assert.False(returning.IsMiniboss());
        Assert.Equal((8, 60, 2), (returning.GetAttackDamage(), returning.GetHealth(), returning.GetSize()));
        Assert.Equal("DivineWarFinaleEnemy", Assert.Single(waves[1]).GetID());
        Assert.Same(scenario, Finale(game));
        Assert.Same(parts[1], game.Data.FindCharacterData("tch.divinewar.classic.divinity.floor.1"));

        // Without shards: base health and no Chosen swap.
        var poor = Finale(DivinityRun(shards: 0, seed: 99)).GetSpawnPattern();
        Assert.All(poor.GetTrueFinalBosses()[0].characters, part => Assert.Equal(5000, part.GetHealth()));
        Assert.DoesNotContain(poor.spawnGroupWaves[0].possibleGroups[0].characterDataContainerList,
            slot => slot.characterData.IsChosenVariant());
    }

    // J-FIN-2 (mistake): a wave enemy missing from the game data: the profile and the defaults both fail, the
    // native scenario stays, and the run is not rebuilt on the next call.
    [Fact]
    public void DivinityTrialWithAnUnknownWaveEnemyKeepsTheNativeScenario()
    {
        int logged = PluginHost.Log.Count;
        var game = DivinityRun(shards: 100, waveEnemy: false);
        try
        {
            Assert.Equal(NativeFinaleId, Finale(game).GetID());
            Assert.Equal(2, PluginHost.Log.Skip(logged).Count(entry => entry.Level == BepInEx.Logging.LogLevel.Error
                && entry.Text.Contains("Unknown finale enemy DivineWarFinaleEnemy")));
            Assert.Equal(NativeFinaleId, Finale(game).GetID());
            Assert.Equal(2, PluginHost.Log.Skip(logged).Count(entry => entry.Text?.Contains("Unknown finale enemy") == true));
            Assert.DoesNotContain(PluginHost.Log.Skip(logged), entry => entry.Text?.Contains("Classic Divinity finale ready") == true);
        }
        finally { PluginHost.Log.RemoveRange(logged, PluginHost.Log.Count - logged); }
    }

    // J-FIN-3: the three parts spawn on the floors, linked to the bottom one; returning bosses gain armour each turn
    // (up to armorTurns); once the last wave is spawned the Relentless turn starts; a living defender holds the
    // ascent, and with the floors cleared the Divinity starts up to the Pyre with its pyre attack.
    [Fact]
    public void DivinityCombatGoesFromRelentlessToThePyreAscent()
    {
        var game = DivinityRun(shards: 100);
        var hero = DivinityBattle(game, Finale(game));
        var timing = new BalanceData.TimingData();
        Run(hero.DoSpawning());
        Run(hero.DoSpawning());
        hero.queuedTrueFinalBosses.Add(0);
        Run(hero.DoTrueFinalBossSpawning(timing));
        var parts = Enumerable.Range(0, 3).Select(floor => hero.roomManager.GetRoom(floor).trueFinalBoss).ToArray();
        Assert.Equal(Enumerable.Range(0, 3).Select(n => "tch.divinewar.classic.divinity.floor." + n), parts.Select(p => p.characterData.GetID()));
        Assert.Same(parts[2], hero.GetOuterTrainBossCharacter());
        Assert.Same(parts[0], parts[1].GetLinkedCharacterState());
        Assert.Empty(hero.queuedTrueFinalBosses);
        Run(hero.DoTrueFinalBossSpawning(timing));
        Assert.Equal(3, hero.activeHeroes.Count(unit => unit.isTrueFinalBoss));

        var returning = hero.activeHeroes.Single(unit => unit.GetSourceCharacterData().GetID().EndsWith("returning.DivineWarReturning"));
        foreach (int turn in new[] { 1, 1, 2, 3 })
        {
            hero.combatManager.turnCount = turn;
            Run(hero.PreCombat());
        }
        Assert.Equal(8, returning.GetStatusEffectStacks("armor"));
        Assert.Equal(4, hero.preCombatCount);

        // The last (empty) wave is not spawned yet: no Relentless.
        Run(hero.PerformBossAction(timing, null, CombatManager.Phase.Planning_End));
        Assert.False(PluginHost.Logged("Classic Divinity: Relentless player turn started."));
        Run(hero.DoSpawning());
        Run(hero.PerformBossAction(timing, null, CombatManager.Phase.Planning_End));
        Assert.True(PluginHost.Logged("Classic Divinity: Relentless player turn started."));
        Assert.Single(hero.messageUI.shownMessages);
        Assert.All(parts, part => Assert.Equal((0, 0, 3), (part.GetStatusEffectStacks("immobile"), part.GetStatusEffectStacks("cleardebuff"), part.attackBuff)));
        Assert.All(parts, part => Assert.Equal(BossState.AttackPhase.TrueFinalBossRelentless, part.GetBossState().attackPhase));
        Assert.Empty(hero.bossActionPhases);

        var defender = Unit(game, game.Data.FindCharacterData("DivineWarFinaleEnemy"), Team.Type.Monsters, hero.roomManager.GetRoom(1));
        var shielded = Unit(game, game.Data.FindCharacterData("DivineWarFinaleEnemy"), Team.Type.Monsters, hero.roomManager.GetRoom(0));
        shielded.AddStatusEffect("untouchable", 1, null);
        Run(hero.PerformBossAction(timing, null, CombatManager.Phase.BossCombatStart));
        Assert.True(PluginHost.Logged("Classic Divinity: floor 2 still has a defender in combat."));
        Assert.False(PluginHost.Logged("Classic Divinity: floor 1 still has a defender in combat."));
        Assert.Equal(0, hero.relentlessActions);
        Run(defender.Sacrifice(null, false, false, null));
        Run(hero.PerformBossAction(timing, null, CombatManager.Phase.BossCombatStart));
        Assert.True(PluginHost.Logged("Classic Divinity: all three floors cleared, starting the Pyre ascent."));
        Assert.Equal(1, hero.relentlessActions);
        Assert.Equal(100, parts[2].GetUnbuffedAttackDamage());
        Run(hero.PerformBossAction(timing, null, CombatManager.Phase.BossCombatStart));
        Assert.Equal(1, hero.relentlessActions);
    }
}
