/*
 * xUnit tests for the Classic Divine finale. Each test builds a run positioned at the last
 * distance with shard markers, then drives the save manager, the enemy-side HeroManager, the HUD
 * or the sound manager, and checks the markers, scenarios, units and log lines that result. The
 * helpers layer in a fixed order: ClassicRun builds the run, DivinityRun adds the Divinity marker
 * and units, Finale builds the scenario with the profile in place, and DivinityBattle or
 * TitanBattle sets up the enemy side. State shared between tests lives in static places:
 * Plugin.Settings, the config files beside the plugin DLL, the once-read finale profile, the
 * static music fields and the PluginHost log. Each test therefore restores what it writes, or
 * counts only the log entries added after it starts.
 */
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
    /// <summary>
    /// Scenario ID that the host returns for the native Titan finale. The fallback test compares
    /// against it to show the native scenario was kept.
    /// </summary>
    private const string NativeFinaleId = "9928d002-921d-402e-ae3c-ceea3dd606bb";
    /// <summary>
    /// Index of the last distance. The loop at 31 runs from 0 to 3, so a run has four distances and
    /// this one holds the finale.
    /// </summary>
    private const int FinalDistance = 3;

    /// <summary>
    /// Config files are written into this folder, beside the plugin assembly, because that is where
    /// the plugin's loaders look for them.
    /// </summary>
    private static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    /// <summary>P-C: a Classic-Divine run (four distances, the native Titan scenario at the last) with shards.</summary>
    private static Game ClassicRun(int shards, int seed = 1234)
    {
        // The native finale gets the native name and track. TitanBattle later finds it by this
        // name, and the music test expects this track as the fallback.
        var game = PluginHost.NewGame();
        var finale = PluginHost.Data<ScenarioData>(NativeFinaleId);
        finale.name = "Level9TrueFinalBoss_V2";
        finale.battleTrackNameData = "BattleMusic_Titans";
        finale.spawnPattern = new SpawnPatternData();
        // The finale must be in the scenario data as well as in the distance list, or the lookup
        // by name at 413 finds nothing.
        game.Data.scenarioDatas.Add(finale);
        var balance = ScriptableObject.CreateInstance<BalanceData>();
        balance.runData = ScriptableObject.CreateInstance<RunData>();
        // Distances 0 to 2 use plain "battle" scenarios; only distance 3 gets the finale.
        for (int distance = 0; distance <= FinalDistance; distance++)
            balance.runData.distances.Add(new NodeDistanceData
                { scenario = distance == FinalDistance ? finale : PluginHost.Data<ScenarioData>("battle" + distance) });
        game.Data.balanceData = balance;
        // Puts the save into Divine Classic mode. The menu callback is ignored.
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        // Start conditions with a fixed seed make any seeded choice repeat across runs.
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, new StartingConditions { Seed = seed }, false);
        // Run markers are stored as strings in regionRunDefeatedBosses. The first marks a Classic
        // run and the second carries the shard balance; a run with 99 shards is expected to fail
        // the finale check and one with 100 to pass.
        data.regionRunDefeatedBosses.Add("tch.divinewar.classic.v1");
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        // Places the run at the finale distance, so GetScenarioData(FinalDistance) reaches the
        // finale branch.
        data.GetRunState().SetDistance(FinalDistance);
        return game;
    }

    /// <summary>
    /// Floor parts in order bottom, middle, top. They match floors 0 to 2 and rooms 0 to 2 in the
    /// combat test.
    /// </summary>
    private static readonly string[] FloorAssets = { "Boss_Level9_Entropy_Bot_V2", "Boss_Level9_Entropy_Mid_V2", "Boss_Level9_Entropy_Top_V2" };

    // The finale profile is read once per process (a Lazy), at the first Divinity build; every build here goes
    // through Finale, which puts this config/classic-divinity.json beside the DLL for it.
    private const string Profile = @"{
      ""boss"":{""health"":5000, ""covenant4Health"":0, ""covenant8Health"":0, ""healthGrowthStartsAtShards"":10, ""healthPerShardStep"":200,
        ""shardsPerHealthStep"":3, ""maximumHealthSteps"":5, ""pyreAttack"":100, ""relentlessAttackBonus"":3,
        ""floors"":[{""attack"":40, ""statuses"":[{""id"":""immobile"", ""count"":3}]}, {""attack"":41}, {""attack"":42}]},
      ""returningBosses"":[{""source"":""DivineWarReturning"", ""attack"":8, ""health"":60, ""size"":2,
        ""armorPerTurn"":4, ""armorTurns"":2}],
      ""waves"":[
        {""candidates"":[{""units"":[""DivineWarFinaleEnemy"", ""DivineWarReturning""], ""chosen"":[""DivineWarFinaleEnemy""]}]},
        {""candidates"":[{""units"":[""DivineWarFinaleEnemy""]}]}]}";

    /// <summary>
    /// P-C at the finale marked divinity: the floor assets, the wave enemy (also met in an earlier battle, so it has
    /// a Chosen variant) and a boarding miniboss registered.
    /// </summary>
    private static Game DivinityRun(int shards, int seed = 1234, bool waveEnemy = true)
    {
        // Adding both markers by hand freezes the identity as Divinity and marks the finale as
        // started, without passing through ShowingAgility.
        var game = ClassicRun(shards, seed);
        Markers(game).Add("tch.divinewar.classic.finale=divinity");
        Markers(game).Add("tch.divinewar.classic.finaleStarted.v1");
        // The damage shield status and its sprite are registered so the cleanse tooltip has a
        // native icon to fall back to when its own picture is missing.
        var shield = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
        shield.name = "DamageShield";
        game.Managers.statusEffectManager = new StatusEffectManager();
        game.Managers.statusEffectManager.GetAllStatusEffectsData().GetStatusEffectData()
            .Add(new StatusEffectData { statusId = "damage shield", icon = shield });
        // Gives every floor asset, the wave enemy and the returning source the same plain stats,
        // 10 attack and 50 health. The trial's own values must then come from the profile.
        foreach (string key in FloorAssets.Append("DivineWarFinaleEnemy").Append("DivineWarReturning"))
        {
            var unit = PluginHost.Data<CharacterData>(key);
            unit.attackDamage = 10;
            unit.health = 50;
            // Only the returning source is a miniboss. The trial test checks that its returning
            // copy is built as an ordinary enemy.
            unit.isMiniboss = key == "DivineWarReturning";
            // With waveEnemy false the wave enemy is left out of the game data, so the profile
            // names a unit that cannot be found.
            if (waveEnemy || key != "DivineWarFinaleEnemy") game.Data.characterDatas.Add(unit);
        }
        var pool = new SpawnGroupPoolData();
        var group = new SpawnGroupData();
        group.characterDataContainerList.Add(new SpawnGroupData.CharacterDataContainer
            { characterData = game.Data.characterDatas.FirstOrDefault(unit => unit.name == "DivineWarFinaleEnemy") });
        pool.possibleGroups.Add(group);
        // The distance-0 battle spawns the wave enemy, so the enemy has been met earlier in the
        // run.
        var battle = game.Data.balanceData.runData.distances[0].scenario;
        battle.spawnPattern = new SpawnPatternData();
        battle.spawnPattern.spawnGroupWaves.Add(pool);
        return game;
    }

    private static ScenarioData Finale(Game game)
    {
        // Written just before the build and deleted in finally, even if the build throws. Because
        // the profile is read only once per process, a later write has no effect once a build has
        // run.
        string path = Path.Combine(PluginDir, "config", "classic-divinity.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, Profile);
        try { return game.Save.GetScenarioData(FinalDistance); }
        finally { File.Delete(path); }
    }

    /// <summary>The enemy side of a Divinity Trial battle: three floors and the pyre room, the pattern set.</summary>
    private static HeroManager DivinityBattle(Game game, ScenarioData scenario)
    {
        // Four rooms, indices 0 to 3. Rooms 0 to 2 hold the three floor parts and room 3 is the
        // pyre room.
        var rooms = new RoomManager();
        for (int index = 0; index < 4; index++)
        {
            var room = game.Add<RoomState>("Room" + index);
            room.roomIndex = index;
            rooms.rooms.Add(room);
        }
        // The HeroManager shares the game's managers and save, with its own combat manager and
        // message UI, so messages shown during boss actions can be counted.
        var hero = new HeroManager
        {
            allGameManagers = game.Managers, saveManager = game.Save, combatManager = new CombatManager(),
            roomManager = rooms, messageUI = game.Add<MessageUI>()
        };
        // Loads the scenario's waves and true final bosses into the enemy side before any spawning
        // call.
        hero.SetSpawnPattern(scenario.GetSpawnPattern());
        return hero;
    }

    private static CharacterState Unit(Game game, CharacterData data, Team.Type team, RoomState room)
    {
        // The unit is set up from its data and linked to the room in both directions. The floor
        // check looks for defenders through the room's characters.
        var unit = game.Add<CharacterState>(data.name);
        unit.InitialSetup(new CharacterState.CharacterStateSetup { characterData = data, characterTeam = team, allGameManagers = game.Managers });
        unit.currentRoom = room;
        room.AddCharacter(unit);
        return unit;
    }

    /// <summary>A battle-intro slot whose prefab is a character display with a skeletal mesh.</summary>
    private static BattleIntroEnemy IntroSlot(Game game)
    {
        // The prefab carries a CharacterUI whose mesh is a skeletal child with a MeshRenderer. The
        // artwork tests look for this renderer being turned off.
        var prefab = new GameObject("EnemyUI");
        game.Objects.Add(prefab);
        var ui = prefab.AddComponent<CharacterUI>();
        ui.vfxTopAnchor.localPosition = new Vector3(0, 3, 0);
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(prefab.transform, false);
        var spine = mesh.AddComponent<CharacterUIMeshSpine>();
        spine.meshRenderer = mesh.AddComponent<MeshRenderer>();
        // Fills the mesh reference on the CharacterUI directly.
        ui._characterMesh = spine;
        var slot = game.Add<BattleIntroEnemy>();
        slot.characterUIPrefab = prefab;
        return slot;
    }

    /// <summary>
    /// All run markers live in this list of the active save data. Tests both read it and add to it.
    /// </summary>
    private static List<string> Markers(Game game) => game.Save.ActiveSaveData.regionRunDefeatedBosses;

    /// <summary>Writes config/mode.json (the Titan finale section, and more) and reloads the settings; dispose restores.</summary>
    private static IDisposable TitanSetting(bool enabled, int musicChance = 30, int loopShards = 5, string more = "")
    {
        // The JSON holds one classicTitanFinale section. Any `more` text, which starts with its
        // own comma, is appended after that section at the top level.
        string path = Path.Combine(PluginDir, "config", "mode.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{ \"classicTitanFinale\": { \"enabled\": " + (enabled ? "true" : "false")
            + ", \"divinityMusicChancePercent\": " + musicChance
            + ", \"shardsPerSavageryLoop\": " + loopShards + ", \"spellShield\": 1, \"corruption\": 1 }" + more + " }");
        // Settings are static and are reloaded right away, so the new file takes effect at once.
        Plugin.Settings = ModeSettings.Load();
        // Dispose deletes the file and reloads, so the settings fall back to the defaults without
        // the file.
        return new Cleanup(() => { File.Delete(path); Plugin.Settings = ModeSettings.Load(); });
    }

    // At the Classic finale with enough shards the Titan trial is met, the choice is frozen at
    // ShowingAgility (Titan by default, Divinity when the Titan finale is off), and the native story stays hidden.
    [Fact]
    public void ClassicFinaleChoiceIsFrozenAtShowingAgility()
    {
        var game = ClassicRun(shards: 100);
        // With 100 shards at the final distance, the criteria check passes only for the true
        // argument.
        Assert.True(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(true));
        Assert.False(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(false));
        Assert.False(game.Save.IsTitanTrialEnabled());
        // Queuing the native true-final-boss story leaves the flag unset in a Classic run.
        game.Save.QueueTrueFinalBossStoryEvent();
        Assert.False(game.Save.ActiveSaveData.trueFinalBossStoryEventQueued);
        // The scenario is fetched before ShowingAgility. The identity is fixed only by the
        // sequence change on the next line.
        game.Save.GetScenarioData(FinalDistance);
        game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
        Assert.Contains("tch.divinewar.classic.finale=titan", Markers(game));
        Assert.Contains("tch.divinewar.classic.finaleStarted.v1", Markers(game));
        // Exactly one titanMusic marker is stored when the identity freezes.
        Assert.Single(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.titanMusic="));
        Assert.True(PluginHost.Logged($"Classic finale started: Titan (distance={FinalDistance})."));

        // With the Titan finale off, this run already holds its titan marker, so another
        // ShowingAgility does not change it. Only the fresh run with 150 shards, frozen while the
        // setting is off, becomes Divinity.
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

    // Mistakes: too few shards, or not at the finale distance: no trial, no marker.
    [Fact]
    public void ClassicFinaleNeedsShardsAndTheFinalDistance()
    {
        var game = ClassicRun(shards: 99);
        Assert.False(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(true));
        game = ClassicRun(shards: 100);
        // Moving the run back one distance keeps the ShowingAgility change from writing any finale
        // marker.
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

    // The Divinity Trial: three floor parts sharing one health value (grown by shards), the configured
    // waves with a Chosen swap paid by shards, a returning boss as an ordinary enemy, an empty trailing pool; the
    // same scenario comes back for the same run.
    [Fact]
    public void DivinityTrialIsBuiltAtTheFinale()
    {
        var game = DivinityRun(shards: 100);
        // Builds the trial with the profile from this file. The base health is 5000, plus 200 per
        // 3 shards above 10, capped at 5 steps. For 100 shards that is 30 steps capped to 5, so
        // 5000 plus 1000 gives the 6000 checked below.
        ScenarioData scenario = Finale(game);
        Assert.Equal("DivineWar_ClassicDivinity", scenario.name);
        Assert.Equal("Divinity Trial", scenario.GetBattleName());
        var parts = scenario.GetSpawnPattern().GetTrueFinalBosses().Single().characters;
        Assert.Equal(Enumerable.Range(0, 3).Select(n => "tch.divinewar.classic.divinity.floor." + n), parts.Select(p => p.GetID()));
        Assert.All(parts, part => Assert.Equal(6000, part.GetHealth()));
        Assert.Equal(new[] { 40, 41, 42 }, parts.Select(part => part.GetAttackDamage()));
        // The first floor keeps its configured immobile 3, and the build adds cleardebuff 1 after
        // the statuses from the profile.
        Assert.Equal(new[] { "immobile:3", "cleardebuff:1" }, parts[0].GetStartingStatusEffects().Select(s => s.statusId + ":" + s.count));
        Assert.True(PluginHost.Logged("Classic Divinity finale ready. Planned waves: 2"));
        var waves = scenario.GetSpawnPattern().spawnGroupWaves.Select(pool =>
            pool.possibleGroups.SelectMany(g => g.characterDataContainerList).Select(slot => slot.characterData).ToList()).ToList();
        // The two configured waves plus the empty trailing pool make three. The Relentless turn
        // waits for that pool to be spawned.
        Assert.Equal(3, waves.Count);
        Assert.Empty(waves[2]);
        // The candidate lists the wave enemy as chosen, so with 100 shards its slot holds the
        // chosen variant.
        Assert.Contains(waves[0], unit => unit.GetID() == "tch.divinewar.classic.chosen.DivineWarFinaleEnemy");
        var returning = Assert.Single(waves[0], unit => unit.GetID() == "tch.divinewar.classic.divinity.returning.DivineWarReturning");
        Assert.False(returning.IsMiniboss());
        // Stats come from returningBosses in the profile (8 attack, 60 health, size 2), not from
        // the source's own 10 and 50.
        Assert.Equal((8, 60, 2), (returning.GetAttackDamage(), returning.GetHealth(), returning.GetSize()));
        Assert.Equal("DivineWarFinaleEnemy", Assert.Single(waves[1]).GetID());
        // A second build for the same run returns the same instance.
        Assert.Same(scenario, Finale(game));
        // The floor parts are also registered in the game data, so they can be found by their IDs.
        Assert.Same(parts[1], game.Data.FindCharacterData("tch.divinewar.classic.divinity.floor.1"));

        // Without shards: base health and no Chosen swap.
        var poor = Finale(DivinityRun(shards: 0, seed: 99)).GetSpawnPattern();
        Assert.All(poor.GetTrueFinalBosses()[0].characters, part => Assert.Equal(5000, part.GetHealth()));
        Assert.DoesNotContain(poor.spawnGroupWaves[0].possibleGroups[0].characterDataContainerList,
            slot => slot.characterData.IsChosenVariant());
    }

    // Mistake: a wave enemy missing from the game data: the profile and the defaults both fail, the
    // native scenario stays, and the run is not rebuilt on the next call.
    [Fact]
    public void DivinityTrialWithAnUnknownWaveEnemyKeepsTheNativeScenario()
    {
        // The log is shared across tests, so only entries after this count are examined.
        int logged = PluginHost.Log.Count;
        var game = DivinityRun(shards: 100, waveEnemy: false);
        // Both calls return the native ID. The error count below shows the second call does not
        // try the build again.
        Assert.Equal(NativeFinaleId, Finale(game).GetID());
        Assert.Equal(NativeFinaleId, Finale(game).GetID());
        // Two errors from the first build: one for the profile and one for the defaults, which
        // also name the missing enemy.
        Assert.Equal(2, PluginHost.Log.Skip(logged).Count(entry => entry.Level == BepInEx.Logging.LogLevel.Error
            && entry.Text.Contains("Unknown finale enemy DivineWarFinaleEnemy")));
        Assert.DoesNotContain(PluginHost.Log.Skip(logged), entry => entry.Text?.Contains("Classic Divinity finale ready") == true);
    }

    // The three parts spawn on the floors, linked to the bottom one; returning bosses gain armour each turn
    // (up to armorTurns); once the last wave is spawned the Relentless turn starts; a living defender holds the
    // ascent, and with the floors cleared the Divinity starts up to the Pyre with its pyre attack.
    [Fact]
    public void DivinityCombatGoesFromRelentlessToThePyreAscent()
    {
        var game = DivinityRun(shards: 100);
        var hero = DivinityBattle(game, Finale(game));
        var timing = new BalanceData.TimingData();
        // Two spawning calls spawn the two configured waves. The empty third pool is left for
        // later.
        PluginHost.Drain(hero.DoSpawning());
        PluginHost.Drain(hero.DoSpawning());
        hero.queuedTrueFinalBosses.Add(0);
        // Queuing index 0 spawns all three parts, one per floor room. The queue is emptied, and a
        // second call adds no more parts.
        PluginHost.Drain(hero.DoTrueFinalBossSpawning(timing));
        var parts = Enumerable.Range(0, 3).Select(floor => hero.roomManager.GetRoom(floor).trueFinalBoss).ToArray();
        Assert.Equal(Enumerable.Range(0, 3).Select(n => "tch.divinewar.classic.divinity.floor." + n), parts.Select(p => p.characterData.GetID()));
        // The top-floor part is the one reported as the outer boss, and the middle part links to
        // the bottom one.
        Assert.Same(parts[2], hero.GetOuterTrainBossCharacter());
        Assert.Same(parts[0], parts[1].GetLinkedCharacterState());
        Assert.Empty(hero.queuedTrueFinalBosses);
        PluginHost.Drain(hero.DoTrueFinalBossSpawning(timing));
        Assert.Equal(3, hero.activeHeroes.Count(unit => unit.isTrueFinalBoss));

        var returning = hero.activeHeroes.Single(unit => unit.GetSourceCharacterData().GetID().EndsWith("returning.DivineWarReturning"));
        // The profile gives the returning boss 4 armour per turn for 2 turns. Turn 1 counts once
        // despite two calls and turn 3 is past the limit, so the armour is 2 times 4, or 8.
        foreach (int turn in new[] { 1, 1, 2, 3 })
        {
            hero.combatManager.turnCount = turn;
            PluginHost.Drain(hero.PreCombat());
        }
        Assert.Equal(8, returning.GetStatusEffectStacks("armor"));
        // The pre-combat counter still counts all four calls, including the repeated turn and the
        // turn past the limit.
        Assert.Equal(4, hero.preCombatCount);

        // The last (empty) wave is not spawned yet: no Relentless.
        PluginHost.Drain(hero.PerformBossAction(timing, null, CombatManager.Phase.Planning_End));
        Assert.False(PluginHost.Logged("Classic Divinity: Relentless player turn started."));
        // Spawning the empty trailing pool marks the last wave as spawned, so the next
        // Planning_End starts the Relentless turn.
        PluginHost.Drain(hero.DoSpawning());
        PluginHost.Drain(hero.PerformBossAction(timing, null, CombatManager.Phase.Planning_End));
        Assert.True(PluginHost.Logged("Classic Divinity: Relentless player turn started."));
        Assert.Single(hero.messageUI.shownMessages);
        // Starting Relentless clears immobile and cleardebuff on every part and gives each one the
        // profile's relentlessAttackBonus of 3.
        Assert.All(parts, part => Assert.Equal((0, 0, 3), (part.GetStatusEffectStacks("immobile"), part.GetStatusEffectStacks("cleardebuff"), part.attackBuff)));
        Assert.All(parts, part => Assert.Equal(BossState.AttackPhase.TrueFinalBossRelentless, part.GetBossState().attackPhase));
        Assert.Empty(hero.bossActionPhases);

        // The defender stands in room 1, logged as floor 2. The unit in room 0 has untouchable,
        // and floor 1 is expected not to be logged as defended.
        var defender = Unit(game, game.Data.FindCharacterData("DivineWarFinaleEnemy"), Team.Type.Monsters, hero.roomManager.GetRoom(1));
        var shielded = Unit(game, game.Data.FindCharacterData("DivineWarFinaleEnemy"), Team.Type.Monsters, hero.roomManager.GetRoom(0));
        shielded.AddStatusEffect("untouchable", 1, null);
        PluginHost.Drain(hero.PerformBossAction(timing, null, CombatManager.Phase.BossCombatStart));
        Assert.True(PluginHost.Logged("Classic Divinity: floor 2 still has a defender in combat."));
        Assert.False(PluginHost.Logged("Classic Divinity: floor 1 still has a defender in combat."));
        Assert.Equal(0, hero.relentlessActions);
        // Once the last defender dies, the next BossCombatStart starts the ascent.
        PluginHost.Drain(defender.Sacrifice(null, false, false, null));
        PluginHost.Drain(hero.PerformBossAction(timing, null, CombatManager.Phase.BossCombatStart));
        Assert.True(PluginHost.Logged("Classic Divinity: all three floors cleared, starting the Pyre ascent."));
        Assert.Equal(1, hero.relentlessActions);
        // The top part takes the profile's pyreAttack of 100. This profile sets no attack growth
        // keys, so shards add nothing here.
        Assert.Equal(100, parts[2].GetUnbuffedAttackDamage());
        // A second BossCombatStart does not start the ascent again. The action count stays at 1.
        PluginHost.Drain(hero.PerformBossAction(timing, null, CombatManager.Phase.BossCombatStart));
        Assert.Equal(1, hero.relentlessActions);
    }

    // With the art shipped beside the DLL, the battle intro of a Divinity part shows the original artwork over
    // the hidden mesh, the cleanse tooltip uses the DIVINEWARCLEANSE sprite asset, and a music bundle's clips of
    // unequal rates fall back to the native track; with the shipped bundle's the local mix registers, the intro scheduled.
    [Fact]
    public void DivinityPresentationUsesLocalArtAndFallsBackToTheNativeTrack()
    {
        var game = DivinityRun(shards: 100);
        string bundle = Path.Combine(PluginDir, "assets", "DivinityMusic", "divinity-music.bundle");
        // Both test clips have 441000 samples but different rates. Unequal rates are the case that
        // falls back to the native track.
        AudioClip Clip(string name, int rate) => AudioClip.Create(name, 441000, 2, rate, false);
        AssetBundle.registered[bundle] = new() { ["assets/intro.wav"] = Clip("intro", 44100), ["assets/loop.wav"] = Clip("loop", 48000) };
        // The music clips are cached in static fields. The cleanup nulls them and clears the
        // registered bundles, so later tests start without them.
        var clips = new[] { "intro", "loop" }.Select(name => AccessTools.Field(typeof(ClassicDivinityMusic), name)).ToArray();
        using (PluginHost.DivinityArt())
        using (new Cleanup(() => { AssetBundle.registered.Clear(); foreach (var field in clips) field.SetValue(null, null); }))
        {
            ScenarioData scenario = Finale(game);
            Assert.True(PluginHost.Logged("Loaded original Divinity artwork from the local art port."));
            var slot = IntroSlot(game);
            slot.Set(game.Data.FindCharacterData("DivineWarFinaleEnemy"));
            // An ordinary enemy gets no artwork child. Only the Divinity part below does.
            Assert.Null(slot.instantiatedGameObject.transform.Find("Divinity original artwork"));
            slot.Set(scenario.GetSpawnPattern().GetTrueFinalBosses()[0].characters[0]);
            var art = slot.instantiatedGameObject.transform.Find("Divinity original artwork");
            Assert.NotNull(art);
            var display = art.GetComponent<SpriteRenderer>();
            Assert.Equal((4f, 4f), (display.sprite.rect.width, display.sprite.rect.height));
            // The artwork hides the skeletal mesh with forceRenderingOff and stays disabled until
            // one frame has run.
            Assert.True(slot.instantiatedGameObject.GetComponentInChildren<MeshRenderer>().forceRenderingOff);
            Assert.False(display.enabled);
            UnityHost.RunFrame();
            Assert.True(display.enabled);
            // The cleanse status gets a tag for the DIVINEWARCLEANSE sprite asset, not the
            // DamageShield fallback.
            Assert.Equal("<sprite=\"DIVINEWARCLEANSE\" index=0>", game.Managers.statusEffectManager.GetTMPSpriteTag("cleardebuff"));

            // Checks that the scheduling transpiler is attached to the enumerator body of
            // PlayMusicInternal and that the music class reports its hook as ready.
            var moveNext = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ShinyShoe.Audio.CoreAudioSystem), "PlayMusicInternal"));
            Assert.Contains(Harmony.GetPatchInfo(moveNext).Transpilers, patch => patch.PatchMethod.DeclaringType.Name == "ScheduleIntroAndLoop");
            Assert.True((bool)AccessTools.Field(typeof(ClassicDivinityMusic), "scheduleHookReady").GetValue(null));
            var audio = game.Add<ShinyShoe.Audio.CoreAudioSystem>();
            // A mixer with a Master group and one native Titans track of one clip is all the
            // fallback path needs.
            var mixer = new UnityEngine.Audio.AudioMixer { groups = { new UnityEngine.Audio.AudioMixerGroup { name = "Master" } } };
            audio.AudioSystemData = new ShinyShoe.Audio.CoreAudioSystemData { MusicDefData = new ShinyShoe.Audio.CoreMusicData { Tracks = new[]
            {
                new ShinyShoe.Audio.CoreMusicData.MusicDefinition { Name = "BattleMusic_Titans", Mixer = mixer,
                    Clips = new[] { new ShinyShoe.Audio.CoreMusicData.MusicClip { Clip = AudioClip.Create("titans", 44100, 2, 44100, false) } } }
            } } };
            var sound = game.Managers.soundManager;
            sound.audioSystem = audio;
            sound.saveManager = game.Save;
            // The scenario names a Divinity track. The sound manager plays the native name and
            // clip from it when the local mix cannot be used.
            Assert.Equal("DivineWar_Divinity_BattleMusic_Titans", scenario.GetBattleTrackNameData());
            sound.PlayBattleMusic(true, scenario.GetBattleTrackNameData());
            UnityHost.RunFrame();
            Assert.Equal("BattleMusic_Titans", sound.currentTrackName);
            Assert.Equal("titans", Assert.Single(audio.musicSources).clip.name);
            Assert.True(audio.musicSources[0].isPlaying);
            // The fallback registers no local boss track.
            Assert.Empty(sound.bossBattleMusicTracks);

            // The shipped bundle: clips of one rate, a second each.
            AssetBundle.registered.Clear();
            // With the bundle registration cleared, the shipped bundle is used. Its clips share a
            // rate, so the local mix registers and plays after the native source.
            sound.PlayBattleMusic(true, scenario.GetBattleTrackNameData());
            UnityHost.RunFrame();
            Assert.True(PluginHost.Logged("Registered local battle music: TheLastDivinityRearranged"));
            Assert.Equal(ClassicDivinityMusic.TrackTitleKey, Assert.Single(sound.bossBattleMusicTracks).publicTrackNameKey);
            Assert.Equal(new[] { "titans", "intro", "loop" }, audio.musicSources.Select(source => source.clip.name));
            Assert.All(audio.musicSources, source => Assert.True(source.isPlaying));
            // The intro was scheduled 0.15 s ahead, the loop after its 1 s.
            Assert.InRange((double)AccessTools.Field(typeof(ClassicDivinityMusic), "loopStart").GetValue(null) - AudioSettings.dspTime, 1.1, 1.15);
        }
    }

    // Mistakes: an idle picture that is no PNG and a missing cleanse picture: no artwork, and the
    // cleanse status keeps the damage shield icon.
    [Fact]
    public void DivinityPresentationWithBrokenArtKeepsTheNativeLook()
    {
        int logged = PluginHost.Log.Count;
        var game = DivinityRun(shards: 100);
        // The idle picture is bytes that are not a PNG, and a null entry stands for a missing
        // cleanse picture.
        using (PluginHost.DivinityArt(("DivinityArt/divinity-idle.png", new byte[64]), ("DivinityArt/divinity-cleanse.png", null)))
        {
            ScenarioData scenario = Finale(game);
            Assert.Contains(PluginHost.Log.Skip(logged), entry => entry.Text.Contains("Could not decode Divinity artwork."));
            var slot = IntroSlot(game);
            slot.Set(scenario.GetSpawnPattern().GetTrueFinalBosses()[0].characters[0]);
            Assert.Null(slot.instantiatedGameObject.transform.Find("Divinity original artwork"));
            // With no artwork, the mesh keeps rendering.
            Assert.False(slot.instantiatedGameObject.GetComponentInChildren<MeshRenderer>().forceRenderingOff);
            // The missing cleanse picture leaves the tag on the DamageShield icon registered by
            // DivinityRun.
            Assert.Equal("<sprite name=\"DamageShield\">", game.Managers.statusEffectManager.GetTMPSpriteTag("cleardebuff"));
        }
    }

    /// <summary>
    /// Scenario-data ID under which the host supplies the Savagery unit.
    /// </summary>
    private const string SavageryId = "f8c4fab5-c674-43f8-8ef5-e09047befa92";
    // The Savagery unit's trigger is read through its enemy profile; the embedded mode.json has none.
    private const string SavageryRow = ", \"classicBossStats\": { \"TitanSavagery\": {} }";

    /// <summary>
    /// The Classic Titan battle: P-C at the finale, the Titan frozen at ShowingAgility, in battle; the native scenario
    /// loops one wave holding the Savagery unit (a turn-start trigger), and the enemy side has the pattern set.
    /// </summary>
    private static HeroManager TitanBattle(Game game)
    {
        // The unit is named TitanSavagery to match the key in SavageryRow. Its OnTurnStart trigger
        // buffs damage on the heroes' team.
        var savagery = PluginHost.Data<CharacterData>(SavageryId);
        savagery.name = "TitanSavagery";
        savagery.health = 30;
        savagery.isMiniboss = true; // no Chosen variant takes its place in the waves
        savagery.triggers.Add(new CharacterTriggerData(CharacterTriggerData.Trigger.OnTurnStart,
            new CardEffectData("CardEffectBuffDamage", null, Team.Type.Heroes)));
        game.Data.characterDatas.Add(savagery);
        // The native finale is made a looping scenario with one wave that holds only the Savagery
        // unit.
        var finale = game.Data.FindScenarioDataByName("Level9TrueFinalBoss_V2");
        finale.spawnPattern.isLoopingScenario = true;
        var group = new SpawnGroupData();
        group.characterDataContainerList.Add(new SpawnGroupData.CharacterDataContainer { characterData = savagery });
        var pool = new SpawnGroupPoolData();
        pool.possibleGroups.Add(group);
        finale.spawnPattern.spawnGroupWaves.Add(pool);
        // ShowingAgility freezes the Titan identity with the Titan setting on, and InBattle then
        // puts the save in battle.
        game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
        game.Save.SetGameSequence(SaveData.GameSequence.InBattle, false);
        var hero = DivinityBattle(game, finale);
        // The combat manager and the game managers reference each other, so effects fired through
        // it reach the save and the HUD.
        game.Managers.combatManager = hero.combatManager;
        hero.combatManager.allGameManagers = game.Managers;
        return hero;
    }

    // The Savagery unit's turn-start trigger gains the shard loop; each turn it fires adds 5 cycle shards
    // (once per turn), the HUD shows the cycle's count, and the gain joins the run balance once, at battle end.
    [Fact]
    public void TitanSavageryLoopsAddShardsSettledAtBattleEnd()
    {
        var game = ClassicRun(shards: 100);
        using (TitanSetting(enabled: true, more: SavageryRow))
        {
            var hero = TitanBattle(game);
            // Builds a UI object with a RectTransform under a parent. With a null parent it
            // becomes a root.
            T Ui<T>(Component parent) where T : Component
            {
                var item = new GameObject(typeof(T).Name, typeof(RectTransform));
                item.transform.SetParent(parent?.transform, false);
                return item.AddComponent<T>();
            }
            var hud = Ui<Hud>(null);
            game.Objects.Add(hud.gameObject);
            hud.deckButton = Ui<DeckCountUI>(hud);
            hud.deckButton.countLabel = Ui<TMPro.TextMeshProUGUI>(hud.deckButton);
            hud.goldUI = Ui<GoldUI>(hud);
            // The HUD is set up from the save so it can find and update the shard badge.
            hud.Initialize(game.Save);
            PluginHost.Drain(hero.DoSpawning());
            var savagery = Assert.Single(hero.activeHeroes);
            var turnStart = savagery.triggers.Single(trigger => trigger.GetTriggerData().GetTrigger() == CharacterTriggerData.Trigger.OnTurnStart);
            // The shard loop is appended as the last effect of the turn-start trigger.
            var loop = turnStart.GetEffects(true).Last();
            Assert.IsType<ClassicTitanShardLoopEffect>(loop.GetCardEffect());
            // Turns 1 and 2 each add 5 cycle shards. The repeated turn 1 adds nothing, so the
            // cycle holds 10.
            foreach (int turn in new[] { 1, 1, 2 })
            {
                hero.combatManager.turnCount = turn;
                PluginHost.Drain(hero.combatManager.FireCardEffectInternal(loop, new CardEffectParams { selfTarget = savagery }, null));
            }
            PluginHost.Drain(hero.PostAscensionCharacterTriggers());
            UnityHost.RunFrame();
            var badge = hud.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Single(label => label.name == "Shard value");
            // The badge shows the balance with the cycle gain, 110, against the settled 100. The
            // balance itself is still 100.
            Assert.Equal("110/100", badge.text);
            Assert.Equal(100, DivineRunState.GetShards(game.Save));
            game.Save.BattleComplete(3, 3);
            Assert.Equal(110, DivineRunState.GetShards(game.Save));
            game.Save.SetGameSequence(SaveData.GameSequence.InBattle, false);
            // A defeat after the win adds nothing more, because the gain was settled once at
            // BattleComplete.
            game.Save.BattleLost(3, 3);
            Assert.Equal(110, DivineRunState.GetShards(game.Save));
        }
    }

    // Branches: no loop with shardsPerSavageryLoop 0; a defeat also settles the gain; the loop of a dead
    // Savagery adds nothing.
    [Fact]
    public void TitanSavageryLoopRules()
    {
        var game = ClassicRun(shards: 100);
        using (TitanSetting(enabled: true, loopShards: 0, more: SavageryRow))
        {
            var hero = TitanBattle(game);
            PluginHost.Drain(hero.DoSpawning());
            // With shardsPerSavageryLoop at 0, no loop is appended and the trigger keeps only its
            // own effect.
            Assert.Single(Assert.Single(hero.activeHeroes).triggers.Single().GetEffects(true));
        }
        game = ClassicRun(shards: 40);
        using (TitanSetting(enabled: true, more: SavageryRow))
        {
            var hero = TitanBattle(game);
            PluginHost.Drain(hero.DoSpawning());
            var savagery = hero.activeHeroes.Single();
            var loop = savagery.triggers.Single().GetEffects(true).Last();
            // The first fire adds 5. After the Sacrifice, the fire on turn 1 adds nothing, so
            // BattleLost settles 40 plus 5, or 45.
            PluginHost.Drain(hero.combatManager.FireCardEffectInternal(loop, new CardEffectParams { selfTarget = savagery }, null));
            PluginHost.Drain(savagery.Sacrifice(null, false, false, null));
            hero.combatManager.turnCount = 1;
            PluginHost.Drain(hero.combatManager.FireCardEffectInternal(loop, new CardEffectParams { selfTarget = savagery }, null));
            game.Save.BattleLost(1, 1);
            Assert.Equal(45, DivineRunState.GetShards(game.Save));
        }
    }

    // Rules of the finale profile: growth of health and attack, the default Relentless bonus, each check of Read
    // (naming its key), and the config file beside the DLL, which replaces the defaults or, if invalid, throws.
    [Fact]
    public void DivinityProfileRules()
    {
        // Every doc has one wave with unit A. Doc varies only the floors or the text after the
        // boss section.
        const string Waves = "\"waves\": [ { \"candidates\": [ { \"units\": [ \"A\" ] } ] } ]";
        string Doc(string floors = "{ \"attack\": 1 }, { \"attack\": 2 }, { \"attack\": 3 }", string rest = Waves) =>
            "{ \"boss\": { \"health\": 1000, \"covenant4Health\": 100, \"covenant8Health\": 200, \"healthGrowthStartsAtShards\": 10, "
            + "\"healthPerShardStep\": 50, \"shardsPerHealthStep\": 4, \"maximumHealthSteps\": 3, \"pyreAttack\": 20, "
            + "\"attackGrowthStartsAtShards\": 10, \"shardsPerPyreAttackStep\": 5, \"maximumPyreAttackBonus\": 4, "
            + "\"lowerAttackBonusAtShards\": 30, \"lowerAttackBonus\": 6, \"floors\": [ " + floors + " ] }, " + rest + " }";
        var profile = ClassicDivinitySettings.Read(Doc());
        // The doc sets no relentlessAttackBonus, so the default of 7 applies.
        Assert.Equal(7, profile.RelentlessAttackBonus);
        // At 13 shards, (13-10)/4 is 0 steps, and covenant 3 is below 4, so the health stays 1000.
        Assert.Equal(1000, profile.SharedHealth(13, 3));
        // Covenant 4 adds covenant4Health: 1000 plus 100.
        Assert.Equal(1100, profile.SharedHealth(0, 4));
        // At 100 shards, (100-10)/4 is 22 steps, capped at 3, for 150. Covenant 8 adds both 100
        // and 200, so 1000+150+300 gives 1450.
        Assert.Equal(1450, profile.SharedHealth(100, 8));
        // At 15 shards, (15-10)/5 is 1 step, giving 21. At 100 shards the bonus is capped at
        // maximumPyreAttackBonus 4, giving 24.
        Assert.Equal((21, 24), (profile.AttackAtPyre(15), profile.AttackAtPyre(100)));
        // From 30 shards only floor 0 gains lowerAttackBonus 6 (1 becomes 7). Floor 1 keeps 2.
        Assert.Equal((1, 7, 2), (profile.FloorAttack(0, 29), profile.FloorAttack(0, 30), profile.FloorAttack(1, 30)));
        const string Returning = "{ \"source\": \"R\", \"attack\": 1, \"health\": 1, \"size\": 1 }";
        // Each document breaks one rule, and the InvalidDataException message must name it.
        foreach (var (doc, message) in new[]
        {
            (Doc(floors: "{ \"attack\": 1 }"), "three floor profiles"),
            (Doc(rest: "\"waves\": [ { \"candidates\": [ { \"units\": [ \"A\", \"B\", \"C\", \"D\" ], \"covenant2\": [ \"E\", \"F\", \"G\", \"H\" ] } ] } ]"), "at most seven"),
            (Doc(rest: "\"waves\": [ { \"candidates\": [ { \"units\": [ \"A\" ], \"covenant10Chosen\": [ \"B\" ] } ] } ]"), "must occur in its group"),
            (Doc(rest: "\"returningBosses\": [ " + Returning + ", " + Returning + " ], " + Waves), "Duplicate returning boss"),
            (Doc(rest: "\"waves\": [ ]"), "waves must be an array"),
            (Doc(rest: "\"waves\": [ { \"candidates\": [ { \"units\": [ \" \" ] } ] } ]"), "units must be a nonempty string"),
            (Doc().Replace("\"covenant4Health\": 100, ", ""), "covenant4Health must be an integer"),
            (Doc().Replace("\"pyreAttack\": 20", "\"pyreAttack\": 0"), "pyreAttack must be an integer between 1"),
        })
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => ClassicDivinitySettings.Read(doc)).Message);

        string path = Path.Combine(PluginDir, "config", "classic-divinity.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        try
        {
            // With no file, the defaults load and contain no returning bosses.
            Assert.Empty(ClassicDivinitySettings.Load().ReturningBosses);
            File.WriteAllText(path, Doc(rest: "\"returningBosses\": [ " + Returning + " ], " + Waves));
            Assert.Single(ClassicDivinitySettings.Load().ReturningBosses);
            // An empty floors array is invalid, so Load throws instead of falling back to the
            // defaults.
            File.WriteAllText(path, Doc(floors: ""));
            Assert.Throws<InvalidDataException>(() => ClassicDivinitySettings.Load());
        }
        finally { File.Delete(path); }
    }

    // Rules of the finale identity: the Divinity music roll (0 never, 100 always) is stored once and not made while
    // the story shows; a frozen identity without the started marker holds only while retrying the battle start.
    [Fact]
    public void FinaleIdentityRules()
    {
        // Chance 0 must store native and chance 100 must store divinity.
        foreach (var (chance, music) in new[] { (0, "native"), (100, "divinity") })
        {
            Game game;
            using (TitanSetting(enabled: true, musicChance: chance))
            {
                game = ClassicRun(shards: 100);
                // While the story shows, fetching the scenario stores no music roll. The roll is
                // made at the later fetch in NodeSelection.
                game.Save.SetGameSequence(SaveData.GameSequence.ShowingStory, false);
                game.Save.GetScenarioData(FinalDistance);
                Assert.DoesNotContain(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.titanMusic="));
                game.Save.SetGameSequence(SaveData.GameSequence.NodeSelection, false);
                game.Save.GetScenarioData(FinalDistance);
            }
            // A fetch with the opposite chance leaves the stored roll unchanged.
            using (TitanSetting(enabled: true, musicChance: 100 - chance)) game.Save.GetScenarioData(FinalDistance);
            Assert.Equal("tch.divinewar.classic.titanMusic=" + music,
                Assert.Single(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.titanMusic=")));
            Assert.Equal(chance == 100, ClassicDivineFinale.UsesDivinityMusic(game.Save));
        }
        using (TitanSetting(enabled: false))
        {
            var game = ClassicRun(shards: 100);
            // A titan marker without the started marker counts as the custom Titan only while the
            // battle start is being retried.
            Markers(game).Add("tch.divinewar.classic.finale=titan");
            game.Save.SetGameSequence(SaveData.GameSequence.BeginNewBattle, false);
            Assert.False(ClassicDivineFinale.IsCustomTitan(game.Save));
            game.Save.IsInRestartBattleMode = true;
            Assert.True(ClassicDivineFinale.IsCustomTitan(game.Save));
        }
    }
}
