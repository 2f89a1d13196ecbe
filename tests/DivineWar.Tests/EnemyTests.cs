// Enemies and difficulty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

/// <summary>
/// These tests share static state: Plugin.Settings, SubtypeManager.subtypes, DifficultyRuntime's
/// library, and the config files next to the plugin assembly. xUnit calls Dispose after each test,
/// and Dispose resets all of these so that settings written by one test do not reach the next.
/// </summary>
public class EnemyTests : IDisposable
{
    /// <summary>
    /// The folder sits beside the plugin's own assembly. Mode, the difficulty overlay and
    /// SelectCode all write their files here.
    /// </summary>
    private static string ConfigDir => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config");
    private static string ModePath => Path.Combine(ConfigDir, "mode.json");
    private static string ProfilesPath => Path.Combine(ConfigDir, "difficulty-profiles.json");
    public void Dispose()
    {
        // This removes only the boss subtype that RegionBoss registers. The null check skips empty
        // entries in the shared list.
        SubtypeManager.subtypes.RemoveAll(subtype => subtype != null && subtype.GetID() == "enemy-tests-boss");
        // Reloading after the delete sets Plugin.Settings to what ModeSettings.Load gives with no
        // mode file. A test that never called Mode skips both steps.
        if (File.Exists(ModePath)) { File.Delete(ModePath); Plugin.Settings = ModeSettings.Load(); }
        // Difficulty codes: the library file, its backup and the loaded library go; the selection is local again.
        File.Delete(ProfilesPath);
        File.Delete(ProfilesPath + ".panel.bak");
        // The private static field is set to null through reflection, so a library imported by one
        // test is not seen by the next.
        AccessTools.Field(typeof(DifficultyRuntime), "library").SetValue(null, null);
        Plugin.Settings.Difficulty = DifficultySelection.Local;
    }

    /// <summary>config/mode.json holds json, loaded as Awake loads it (Dispose restores the defaults).</summary>
    private static void Mode(string json)
    {
        // The config folder may not exist before the first write, so it is created here.
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ModePath, json);
        Plugin.Settings = ModeSettings.Load();
    }

    /// <summary>A new game bound to a Divine mode (P-C or P-R), with a run holding the shards marker.</summary>
    private static Game DivineGame(bool classic, int shards)
    {
        var game = PluginHost.NewGame();
        var run = classic ? RunType.Normal : RunType.RunRegion;
        // The callback is ignored. Opening the menu binds the save to the chosen Divine mode
        // before any run data exists.
        SaveSlot.OpenMenu(game.Save, classic ? DivineRunMode.DivineClassic : DivineRunMode.DivineRegion, run, (_, _) => { });
        game.Save.SetActiveRunType(run);
        var data = game.Save.CreateNewRunSaveData(run, new StartingConditions { Seed = 1 }, false);
        // The run markers are kept as strings in regionRunDefeatedBosses. The classic marker is
        // added only for P-C, and the shard count is stored in the text. For example, 60 shards
        // gives "tch.divinewar.shards=60".
        if (classic) data.regionRunDefeatedBosses.Add("tch.divinewar.classic.v1");
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        // A fresh BalanceData gives Battle an empty object on which to set runData or
        // regionRunData.
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        return game;
    }

    private static CharacterData Unit(string key, int attack, int health)
    {
        // The asset id is "id-" plus the key. Generated Chosen ids build on it: the Chosen for
        // HordeT1_Grunt is "tch.divinewar.classic.chosen.id-HordeT1_Grunt".
        var unit = PluginHost.Data<CharacterData>("id-" + key);
        unit.name = key;
        unit.attackDamage = attack;
        unit.health = health;
        return unit;
    }

    /// <summary>
    /// The battle at distance 0: one wave per array (null: the boss), registered in the run data and the game data;
    /// with titan, the native looping finale scenario at the run's last distance.
    /// </summary>
    private static ScenarioData Battle(Game game, bool classic, ScenarioDifficulty difficulty, params CharacterData[][] waves)
        => Battle(game, classic, difficulty, false, waves);

    private static ScenarioData Battle(Game game, bool classic, ScenarioDifficulty difficulty, bool titan, params CharacterData[][] waves)
    {
        // Each array becomes a pool with a single possible group, so the units a wave spawns are
        // fixed by the arrays.
        var pattern = new SpawnPatternData();
        foreach (var wave in waves)
        {
            var group = new SpawnGroupData();
            foreach (var unit in wave)
                group.characterDataContainerList.Add(new SpawnGroupData.CharacterDataContainer
                    { characterData = unit, useBossCharacter = unit == null });
            var pool = new SpawnGroupPoolData();
            pool.possibleGroups.Add(group);
            pattern.spawnGroupWaves.Add(pool);
        }
        // With titan set, the scenario takes the native finale id, and it is marked as looping two
        // lines below.
        var scenario = PluginHost.Data<ScenarioData>(titan ? ClassicDivineFinale.NativeScenarioId : "scenario-1");
        scenario.spawnPattern = pattern;
        pattern.isLoopingScenario = titan;
        scenario.difficulty = difficulty;
        var run = ScriptableObject.CreateInstance<RunData>();
        run.hasTrueFinalBoss = titan;
        // The run has a single distance holding this scenario, which is why the battle is at
        // distance 0.
        run.distances.Add(new NodeDistanceData { scenario = scenario });
        // Classic modes read balanceData.runData and Region modes read regionRunData, so only the
        // matching field is set.
        if (classic) game.Data.balanceData.runData = run; else game.Data.balanceData.regionRunData = run;
        // Nulls are skipped and each unit is registered once, even when it fills several slots.
        foreach (var unit in waves.SelectMany(w => w).Where(u => u != null).Distinct())
            game.Data.characterDatas.Add(unit);
        game.Data.scenarioDatas.Add(scenario);
        return scenario;
    }

    /// <summary>Spawns every wave of the current battle the way the game does, and returns the units per wave.</summary>
    private static List<List<CharacterState>> Fight(Game game, ScenarioData scenario, CharacterData boss = null)
    {
        var room = game.Add<RoomState>();
        // The HeroManager is wired to the game's managers and save. The boss argument becomes
        // bossCharacter, which fills the null slots.
        var hero = new HeroManager
        {
            allGameManagers = game.Managers, saveManager = game.Save, roomManager = new RoomManager(),
            combatManager = new CombatManager(), bossCharacter = boss,
        };
        hero.roomManager.rooms.Add(room);
        game.Managers.heroManager = hero;
        // The spawn pattern must be set before DoSpawning, because each DoSpawning call spawns the
        // next wave of this pattern.
        hero.SetSpawnPattern(scenario.spawnPattern);
        var waves = new List<List<CharacterState>>();
        for (int i = 0; i < scenario.spawnPattern.spawnGroupWaves.Count; i++)
        {
            // The count taken before each call marks where the new wave starts. For three waves of
            // three units, the counts are 0, 3 and 6, and each Skip takes the three units just
            // added.
            int before = hero.GetCharactersReadOnly().Count;
            hero.DoSpawning();
            waves.Add(hero.GetCharactersReadOnly().Skip(before).ToList());
        }
        return waves;
    }

    // Classic Chosen wave budget: Horde waves get Chosen units within shards x chosenBudgetPercent / 100;
    // below the cheapest cost the native waves stay.
    [Theory]
    [InlineData(60)]
    [InlineData(9)]
    public void ClassicChosenWaveBudget(int shards)
    {
        // The Chosen costs are 10 for small units, 15 for support and 20 for frontline. Grunts
        // count as small and Sparks as support, as the cost sum below assumes.
        Mode("{\"classicChosenCosts\":{\"small\":10,\"support\":15,\"frontline\":20}}");
        var game = DivineGame(true, shards);
        var horde = Unit("HordeT1_Grunt", 2, 6);
        var mage = Unit("MageT1_Spark", 1, 4);
        var scenario = Battle(game, true, ScenarioDifficulty.Normal,
            new[] { horde, horde, mage }, new[] { horde, mage, horde }, new[] { horde, horde, horde });

        // The waves are flattened into one list of spawned unit data.
        var units = Fight(game, scenario).SelectMany(w => w).Select(s => s.characterData).ToList();

        // All nine slots still spawn exactly one unit each, so a Chosen takes a unit's place
        // rather than being added.
        Assert.Equal(9, units.Count);
        var chosen = units.Where(u => u.IsChosenVariant()).ToList();
        Assert.All(chosen, u => Assert.StartsWith("tch.divinewar.classic.chosen.", u.GetID()));
        Assert.All(chosen, u => Assert.EndsWith("_Chosen", u.name));
        // This adds up the shards spent: 10 per Horde Chosen and 15 per Mage Chosen.
        int cost = chosen.Sum(u => u.name.StartsWith("Horde") ? 10 : 15);
        // With 9 shards the budget is below the cheapest cost of 10, so nothing is swapped. With
        // 60 shards, the spend must land between 50 and 60, which means less than one Horde
        // Chosen's cost is left unspent.
        if (shards < 10) Assert.Empty(chosen);
        else Assert.InRange(cost, 50, shards);
    }

    // At covenant 10 and 0 shards a slot that the covenant turns into its native Chosen keeps it in a normal
    // battle; in a boss battle it is re-rolled: its cost (frontline 20) is credited and buys two Horde Chosen.
    [Theory]
    [InlineData(ScenarioDifficulty.Normal)]
    [InlineData(ScenarioDifficulty.Boss)]
    public void ClassicChosenCovenantRerollInBossBattles(ScenarioDifficulty difficulty)
    {
        Mode("{\"classicChosenCosts\":{\"small\":10,\"support\":15,\"frontline\":20}}");
        var game = DivineGame(true, 0);
        // A native Chosen unit is registered in the game data so the covenant replacement can
        // resolve to it.
        var axeChosen = Unit("CleaverT2_Axe_Chosen", 9, 30);
        axeChosen.chosenVariant = true;
        game.Data.characterDatas.Add(axeChosen);
        var covenant = new CovenantState();
        // The covenant is set up from this CovenantData id and added to the relics. Its id then
        // keys the slot's covenantReplacements.
        covenant.Setup(PluginHost.Data<CovenantData>("871bec39-7863-4fdd-9919-929d05c92697"));
        game.Relics.relicStates.Add(covenant);
        var horde = Unit("HordeT1_Grunt", 2, 6);
        var scenario = Battle(game, true, difficulty, new[] { Unit("CleaverT2_Axe", 8, 20) }, new[] { horde, horde });
        // Only the first slot of wave 0, the Cleaver, has a covenant replacement: axeChosen.
        scenario.spawnPattern.spawnGroupWaves[0].possibleGroups[0].characterDataContainerList[0]
            .covenantReplacements[covenant.GetRelicDataID()] = axeChosen;

        var waves = Fight(game, scenario).Select(w => string.Join(",", w.Select(s => s.characterData.name))).ToList();

        // In the boss battle the Cleaver slot is re-rolled back to the native unit. Its frontline
        // cost of 20 is credited and buys two Horde Chosen at 10 each. In the normal battle, the
        // covenant's Chosen stays, and with 0 shards the Grunts stay native.
        Assert.Equal(difficulty == ScenarioDifficulty.Boss
            ? new[] { "CleaverT2_Axe", "HordeT1_Grunt_Chosen,HordeT1_Grunt_Chosen" }
            : new[] { "CleaverT2_Axe_Chosen", "HordeT1_Grunt,HordeT1_Grunt" }, waves);
    }

    // Generated Chosen units: found by id, +1 attack and more HP, named by enemy.chosenName, and listed
    // (discovered) in the logbook right after their base unit.
    [Fact]
    public void GeneratedChosenUnitsAndLogbook()
    {
        // No Mode call is made here, so the default settings and 0 shards apply. The Chosen are
        // generated anyway.
        var game = DivineGame(true, 0);
        var grunt = Unit("HordeT1_Grunt", 2, 6);
        grunt.nameEnglish = "Grunt";
        var mage = Unit("MageT1_Spark", 0, 13);
        var nativeChosen = Unit("CleaverT2_Axe_Chosen", 9, 30);
        nativeChosen.chosenVariant = true;
        var boss = Unit("BossT1_Big", 10, 100);
        boss.isMiniboss = true;
        Battle(game, true, ScenarioDifficulty.Normal, new[] { grunt, mage, Unit("CleaverT2_Axe", 8, 20), boss });
        game.Data.characterDatas.Add(nativeChosen);

        // The Chosen is found only by its id. No Chosen unit was added to characterDatas for the
        // Grunt.
        var chosen = game.Data.FindCharacterData("tch.divinewar.classic.chosen.id-HordeT1_Grunt");
        Assert.Equal("HordeT1_Grunt_Chosen", chosen.name);
        Assert.True(chosen.IsChosenVariant());
        // The Grunt goes from 2 attack and 6 health to 3 and 8.
        Assert.Equal((3, 8), (chosen.GetAttackDamage(), chosen.GetHealth()));
        var mageChosen = game.Data.FindCharacterData("tch.divinewar.classic.chosen.id-MageT1_Spark");
        // The Spark goes from 0 attack and 13 health to 0 and 17. Its attack stays 0.
        Assert.Equal((0, 17), (mageChosen.GetAttackDamage(), mageChosen.GetHealth()));
        // No Chosen is generated for the Cleaver, which has the native Chosen nativeChosen, or for
        // the miniboss. An unknown id gives null.
        Assert.Null(game.Data.FindCharacterData("tch.divinewar.classic.chosen.id-CleaverT2_Axe"));
        Assert.Null(game.Data.FindCharacterData("tch.divinewar.classic.chosen.id-BossT1_Big"));
        Assert.Null(game.Data.FindCharacterData("tch.divinewar.classic.chosen.unknown"));
        // The English name is "Chosen" followed by nameEnglish.
        Assert.Equal("Chosen Grunt", chosen.GetName());
        // Languages[1] is the second language column of the name term the plugin registered.
        Assert.Equal("神选Grunt", LocalizationManager.Sources[0].GetTermData(chosen.GetNameKey()).Languages[1]);

        var sort = ScriptableObject.CreateInstance<EnemyLogbookSortData>();
        foreach (var unit in new[] { grunt, mage })
            sort.enemyCharacterDatas.Add(new EnemyLogbookSortData.LogbookEnemyEntry { CharacterData = unit, Scale = 2f });
        var section = game.Add<CompendiumSectionEnemies>();
        section.discoveredCharacters.Add(grunt);
        // There are five buttons for two logbook entries, so only a button past the generated rows
        // stays empty.
        for (int i = 0; i < 5; i++) section.baseGameCharacterButtons.Add(game.Add<CharacterButtonUI>());
        section.Initialize(sort, game.Managers);

        var buttons = section.baseGameCharacterButtons;
        // Each Chosen is listed right after its base unit. The fifth button has no entry.
        Assert.Equal(new[] { grunt, chosen, mage, mageChosen, null },
            buttons.Select(b => b.CharacterEntry?.CharacterData));
        // The Spark's Chosen shows as discovered even though the Spark itself was not added to
        // discoveredCharacters.
        Assert.Equal(new[] { true, true, false, true, false }, buttons.Select(b => b.isDiscovered));
        // The Chosen entry takes its base unit's Scale of 2.
        Assert.Equal(2f, buttons[1].CharacterEntry.Scale);
    }

    /// <summary>Registers status effect data by id with a new status effect manager.</summary>
    private static void Statuses(Game game, params string[] ids)
    {
        // A new manager replaces any earlier one. Only the ids listed here can be found, so
        // statuses missing from the list, such as "nosuch", do not resolve.
        game.Managers.statusEffectManager = new StatusEffectManager();
        foreach (var id in ids)
            game.Managers.statusEffectManager.allStatusEffectsData.statusEffectDatas.Add(new StatusEffectData { statusId = id });
    }

    // Chosen unit profiles: starting statuses (spawn and tooltip), a trigger upgrade override, an added
    // trigger with its text, the silence aura switched off, and boss action repeats.
    [Fact]
    public void ChosenUnitProfiles()
    {
        // The Grunt Chosen gets multistrike 1 and "nosuch" 2, and its trigger 0, effect 0 has a
        // card upgrade with bonusDamage 7. The Silence Chosen's aura is off. The boss's action
        // group 1 repeats 3 times. The Grunt Chosen also gets an OnTurnStart-style trigger of
        // CardEffectBuffDamage with amount 2 and texts in two languages.
        Mode(@"{""classicChosenStats"":{
            ""HordeT1_Grunt_Chosen"":{""startingStatuses"":[{""status"":""multistrike"",""stacks"":1},{""status"":""nosuch"",""stacks"":2}],
              ""triggers"":[{""index"":0,""effects"":[{""index"":0,""cardUpgrade"":{""values"":{""bonusDamage"":7}}}]}]},
            ""EnchanterT3_Silence_Chosen"":{""silenceAuraEnabled"":false}},
          ""classicBossStats"":{""BossT1_Big"":{""bossActionGroups"":[{""index"":1,""repeats"":3}]}},
          ""classicChosenAddedTriggers"":{""HordeT1_Grunt_Chosen"":[{""trigger"":1,""target"":0,""team"":1,
            ""effect"":""CardEffectBuffDamage"",""amount"":2,""zh"":""获得{0}攻击"",""en"":""Gain {0} attack""}]}}");
        var game = DivineGame(true, 0);
        Statuses(game, "multistrike", "stealth", "silenced");
        var grunt = Unit("HordeT1_Grunt", 2, 6);
        // The native Grunt's OnSpawned trigger holds a shared CardUpgradeData. It lets the test
        // check that the override changes only the Chosen's copy.
        grunt.triggers.Add(new CharacterTriggerData(CharacterTriggerData.Trigger.OnSpawned,
            new CardEffectData { effectStateName = "CardEffectAddCardUpgradeToUnits", paramCardUpgradeData = PluginHost.Data<CardUpgradeData>("up") }));
        var silence = Unit("EnchanterT3_Silence_Chosen", 0, 10);
        silence.chosenVariant = true;
        // This is the Silence Chosen's native trigger. With silenceAuraEnabled false, it is
        // expected to be gone after spawning.
        silence.triggers.Add(new CharacterTriggerData(CharacterTriggerData.Trigger.OnTurnStart,
            new CardEffectData("CardEffectEnchant", null, Team.Type.Heroes, new StatusEffectStackData { statusId = "silenced", count = 1 })));
        var boss = Unit("BossT1_Big", 10, 100);
        boss.isMiniboss = true;
        // The boss gets two action groups, so the profile's index 1 has a second group to change.
        boss.bossActionGroups.AddRange(new[] { new ActionGroupData(), new ActionGroupData() });
        // Wave 0 holds the native Grunt and the Silence Chosen. Wave 1 is the boss slot.
        var scenario = Battle(game, true, ScenarioDifficulty.Boss, new[] { grunt, silence }, new CharacterData[] { null });
        var chosen = game.Data.FindCharacterData("tch.divinewar.classic.chosen.id-HordeT1_Grunt");
        // The generated Grunt Chosen is added as a third unit in wave 0, so it spawns next to its
        // native base.
        scenario.spawnPattern.spawnGroupWaves[0].possibleGroups[0].characterDataContainerList.Add(
            new SpawnGroupData.CharacterDataContainer { characterData = chosen });

        // ToDictionary needs every spawned name to be unique. That holds here: the two Grunt
        // forms, the Silence Chosen and the boss.
        var units = Fight(game, scenario, boss).SelectMany(w => w).ToDictionary(s => s.characterData.name);

        var state = units["HordeT1_Grunt_Chosen"];
        // Multistrike arrives at spawn with 1 stack. The unregistered "nosuch" is left off, and
        // the native Grunt gets no statuses.
        Assert.Equal(1, state.GetStatusEffectStacks("multistrike"));
        Assert.False(state.HasStatusEffect("nosuch"));
        Assert.Empty(units["HordeT1_Grunt"].statusEffects);
        Assert.Equal("multistrike 1", chosen.GetStartingStatusEffectText());
        // The override gives 7 on the Chosen's trigger, while the native Grunt's trigger still
        // reads 0.
        Assert.Equal(7, state.triggers[0].GetTriggerData().GetEffects()[0].paramCardUpgradeData.bonusDamage);
        Assert.Equal(0, units["HordeT1_Grunt"].triggers[0].GetTriggerData().GetEffects()[0].paramCardUpgradeData.bonusDamage);
        var added = state.triggers[1].GetTriggerData();
        // The Chosen has two triggers: its copy of the native one plus the added trigger at index
        // 1.
        Assert.Equal(2, state.triggers.Count);
        Assert.Equal(CharacterTriggerData.Trigger.OnTurnStart, added.GetTrigger());
        Assert.Equal(2, added.GetEffects()[0].paramInt);
        // The {0} in the English text is filled with the amount, 2.
        Assert.Equal("Gain 2 attack", added.descriptionKey.Localize());
        Assert.Equal("获得2攻击", LocalizationManager.Sources[0].GetTermData(added.descriptionKey).Languages[1]);
        Assert.Single(units["HordeT1_Grunt"].triggers);
        Assert.Empty(units["EnchanterT3_Silence_Chosen"].triggers);
        // The Silence Chosen has no triggers left, and it carries 1 stack of stealth.
        Assert.Equal(1, units["EnchanterT3_Silence_Chosen"].GetStatusEffectStacks("stealth"));
        // Only action group 1 repeats 3 times on the spawned boss. The boss data's own groups
        // still repeat once each.
        Assert.Equal(new[] { 1, 3 }, units["BossT1_Big"].GetBossState().actionGroups.Select(g => g.GetNumRepeats()));
        Assert.Equal(new[] { 1, 1 }, boss.bossActionGroups.Select(g => g.GetNumRepeats()));
    }

    /// <summary>
    /// This builds a relic effect that gives the Heroes team the listed status and stacks when a
    /// unit spawns.
    /// </summary>
    private static RelicEffectData StatusOnSpawn(string status, int stacks) => new RelicEffectData
    {
        relicEffectClassName = nameof(RelicEffectAddStatusEffectOnSpawn), paramSourceTeam = Team.Type.Heroes,
        paramStatusEffects = new[] { new StatusEffectStackData { statusId = status, count = stacks } },
    };

    // Classic boss relic and covenant tuning by shards: the boss relic handed to the enemy side and its
    // preview are rescaled, Stronger Bosses adds the tuned stacks from ascension 4 on, and the logbook sin shows the tuned values.
    [Theory]
    [InlineData(4, 5)]
    [InlineData(3, 2)]
    public void ClassicBossRelicAndCovenantTuning(int ascension, int covenantArmor)
    {
        // Rage's effect 0 gets paramInt base 2 plus 1 per 10 shards, up to 9, and armor base 1
        // plus 2 per 25 shards, up to 10. Stronger Bosses gets armor base 0 plus 1 per 10 shards,
        // up to 50.
        Mode(@"{""classicBossRelics"":{
            ""BossRelic_Rage"":[{""index"":0,""values"":{""paramInt"":{""base"":2,""shardsPerStep"":10,""perStep"":1,""max"":9}},
              ""statuses"":[{""status"":""armor"",""stacks"":{""base"":1,""shardsPerStep"":25,""perStep"":2,""max"":10}}]}],
            ""Covenant04_StrongerBosses"":[{""index"":0,""kind"":""RelicEffectAddStatusEffectOnSpawn"",
              ""statuses"":[{""status"":""armor"",""stacks"":{""base"":0,""shardsPerStep"":10,""perStep"":1,""max"":50}}]}]}}");
        // At 50 shards, Rage gives paramInt 2 + 5×1 = 7 and armor 1 + 2×2 = 5. Stronger Bosses
        // gives 0 + 5×1 = 5 armor.
        var game = DivineGame(true, 50);
        // At ascension 4 the boss spawns with the tuned 5 armor. At ascension 3 it keeps the
        // native 2.
        game.Save.SetAscensionLevel(ascension);
        Statuses(game, "armor");
        var rage = PluginHost.Data<RelicData>("rage");
        rage.name = "BossRelic_Rage";
        var effect = StatusOnSpawn("armor", 3);
        effect.paramInt = 4;
        rage.effects.Add(effect);
        var covenant = PluginHost.Data<CovenantData>("covenant4");
        covenant.name = "Covenant04_StrongerBosses";
        covenant.effects.Add(StatusOnSpawn("armor", 2));
        var covenantState = new CovenantState();
        covenantState.Setup(covenant);
        game.Relics.relicStates.Add(covenantState);
        var boss = Unit("BossT1_Big", 10, 100);
        boss.isMiniboss = true;
        var scenario = Battle(game, true, ScenarioDifficulty.Boss, new CharacterData[] { null });
        // The null slot checks that missing relics pass through as null.
        scenario.enemyRelicData = new RelicData[] { rage, null };
        scenario.titanTrialSin = rage;

        // The HeroManager needs only the save for this step. SetHeroBlessings is where the tuned
        // copy is made.
        var hero = new HeroManager { saveManager = game.Save };
        hero.SetHeroBlessings(scenario.enemyRelicData);
        var tuned = hero.heroBlessings[0];
        Assert.NotSame(rage, tuned);
        Assert.Null(hero.heroBlessings[1]);
        Assert.Equal((7, 5), (tuned.GetEffects()[0].paramInt, tuned.GetEffects()[0].paramStatusEffects[0].count));
        Assert.Equal((4, 3), (effect.paramInt, effect.paramStatusEffects[0].count));
        // After tuning, this scenario's getters return the copy. A different scenario using the
        // same Rage still returns the native relic.
        Assert.Same(tuned, scenario.GetEnemyRelicData()[0]);
        Assert.Same(tuned, scenario.GetTitanTrialSin());
        var other = PluginHost.Data<ScenarioData>("other");
        other.enemyRelicData = new RelicData[] { rage };
        Assert.Same(rage, other.GetEnemyRelicData()[0]);

        var state = Fight(game, scenario, boss)[0].Single();
        // The covenant's spawn effects run only when the CharacterAdded enumerator is drained.
        PluginHost.Drain(game.Relics.CharacterAdded(state, null, true));
        Assert.Equal(covenantArmor, state.GetStatusEffectStacks("armor"));

        // The logbook's Classic shard preview shows the sin with the tuned numbers; elsewhere it keeps the native ones.
        rage.descriptionKey = "Attack +[effect0.power], armor [effect0.status0.power]";
        boss.enemyRelicData = rage;
        var sort = ScriptableObject.CreateInstance<EnemyLogbookSortData>();
        sort.enemyCharacterDatas.Add(new EnemyLogbookSortData.LogbookEnemyEntry { CharacterData = boss });
        var section = game.Add<CompendiumSectionEnemies>();
        section.discoveredCharacters.Add(boss);
        section.baseGameCharacterButtons.Add(game.Add<CharacterButtonUI>());
        // The filter, the details UI and its stats container are the parts of the section that
        // Initialize and SelectEntry use here.
        section.covenantRankFilterUI = game.Add<DropdownFilterUI>();
        var details = section.characterDataUI = game.Add<RectTransform>("Details").gameObject.AddComponent<CompendiumEnemyDetailsUI>();
        details.statsContainer = new GameObject("Stats", typeof(RectTransform));
        details.statsContainer.transform.SetParent(details.transform, false);
        section.Initialize(sort, game.Managers);
        section.SelectEntry(0);
        var shards = details.GetComponentInChildren<TMP_InputField>();
        // Typing 50 into the shard box and ending the edit makes the sin text show the tuned 7 and
        // 5.
        shards.onEndEdit.Invoke(shards.text = "50");
        Assert.Equal(rage.nameKey + Environment.NewLine + "Attack +7, armor 5" + Environment.NewLine, details.sinText);
        // The sin details for the spawned state still show the native 4 and 3.
        Assert.EndsWith("Attack +4, armor 3" + Environment.NewLine, details.GetCharacterSinDetails(state));
    }

    // Classic boss stats and the Shard Power status: the spawned boss carries the profile base, the shard
    // growth and an attack relic exactly as the logbook preview shows, plus Shard Power stacks (none at 0 shards).
    [Theory]
    [InlineData(40, 19, 142)]
    [InlineData(0, 18, 135)]
    public void ClassicBossStatsAndShardPower(int shards, int attack, int health)
    {
        // The boss profile sets base attack 12 and health 150, in place of the unit's own 10 and
        // 100.
        Mode(@"{""classicBossStats"":{""BossT1_Big"":{""attack"":12,""health"":150}}}");
        var game = DivineGame(true, shards);
        Statuses(game);
        var boss = Unit("BossT1_Big", 10, 100);
        boss.isMiniboss = true;
        var fury = PluginHost.Data<RelicData>("fury");
        // This Heroes-team relic changes attack or health by a percentage, with paramFloat 1.5.
        fury.effects.Add(new RelicEffectData
        {
            relicEffectClassName = nameof(RelicEffectModifyCharacterAttackOrHealthPercentage),
            paramSourceTeam = Team.Type.Heroes, paramBool = true, paramFloat = 1.5f,
        });
        game.Relics.relicStates.Add(new RelicState(fury));
        var scenario = Battle(game, true, ScenarioDifficulty.Boss, new CharacterData[] { null });

        // The preview is taken from the unit data before anything spawns. It must match the
        // spawned stats exactly.
        var preview = game.Relics.GetEnemyStatAdjustmentsFromAllRelics(boss);
        var state = Fight(game, scenario, boss)[0].Single();
        PluginHost.Drain(game.Relics.CharacterAdded(state, null, false));
        // CharacterAdded is drained once with false and once with true, so the relic effects for
        // both flag values are applied before the stats are read.
        PluginHost.Drain(game.Relics.CharacterAdded(state, null, true));

        // The spawned boss has 18 attack and 135 health at 0 shards, and 19 and 142 at 40 shards.
        Assert.Equal((attack, health), (state.GetAttackDamage(), state.GetMaxHP()));
        Assert.Equal((attack, health), (boss.GetAttackDamage() + preview.attackAdjustment, boss.GetHealth() + preview.healthAdjustment));
        const string power = "tch.divinewar.shardpower";
        // The Shard Power stacks equal the shard count. At 0 shards there are none, and the checks
        // on the status data are skipped.
        Assert.Equal(shards, state.GetStatusEffectStacks(power));
        if (shards == 0) return;
        var manager = game.Managers.statusEffectManager;
        Assert.Equal("PactShards.png", manager.GetStatusEffectDataById(power).GetIcon().texture.name);
        Assert.Equal("<sprite name=\"PactShards\">", manager.GetTMPSpriteTag(power));
        Assert.True(StatusEffectManager.TryGetLocalizedName(power, out var name));
        Assert.Equal("Shard Power", name);
        Assert.Equal(DivineText.Get("shardStatus.name"), LocalizationManager.Sources[0].GetTermData("DivineWar/Status/ShardPower_CardText").Languages[1]);
    }

    // In a Classic Titan cycle, an enemy that spawns outside the covenant pass still gets its Shard Power.
    [Fact]
    public void TitanCycleSpawnGetsShardPower()
    {
        // No Mode call is made here, so the default settings apply at 30 shards.
        var game = DivineGame(true, 30);
        Statuses(game);
        var boss = Unit("BossT1_Big", 10, 100);
        boss.isMiniboss = true;
        // The titan flag makes this the looping finale scenario at the run's last distance.
        var scenario = Battle(game, true, ScenarioDifficulty.Boss, true, new CharacterData[] { null });

        // No CharacterAdded call is made, so the stacks must come from spawning alone.
        var state = Fight(game, scenario, boss)[0].Single();

        Assert.Equal(30, state.GetStatusEffectStacks("tch.divinewar.shardpower"));
        // The boss comes out at 11 attack, one more than its data's 10.
        Assert.Equal(11, state.GetAttackDamage());
    }

    /// <summary>A Region boss: a unit with the boss subtype (registered for this test).</summary>
    private static CharacterData RegionBoss(string key, int attack, int health)
    {
        // The boss subtype is registered once and shared by later calls. Dispose removes it by its
        // id.
        if (SubtypeManager.GetSubtypeData("SubtypesData_Boss") == null)
        {
            var subtype = PluginHost.Data<SubtypeData>("enemy-tests-boss");
            subtype.key = "SubtypesData_Boss";
            SubtypeManager.subtypes.Add(subtype);
        }
        var boss = Unit(key, attack, health);
        boss.subtypeKeys.Add("SubtypesData_Boss");
        return boss;
    }

    private static RelicState Relic(string key, Type effect, int amount)
    {
        // Each relic gets a single Heroes-team effect, named after the given class, with paramInt
        // set to the amount.
        var relic = PluginHost.Data<RelicData>(key);
        relic.name = key;
        relic.effects.Add(new RelicEffectData { relicEffectClassName = effect.Name, paramSourceTeam = Team.Type.Heroes, paramInt = amount });
        return new RelicState(relic);
    }

    // Region enemy balance: the native run-distance and (when switched off) difficulty-tier relic bonuses are
    // suppressed, enemies get the mod's shard-tier or pact-shard bonus and the boss progression, and the boss its
    // pact-shard statuses; the preview shows the same stats.
    [Theory]
    [InlineData(false, 4, 12, 17, 156, 0)]
    [InlineData(true, 2, 6, 17, 170, 4)]
    public void RegionEnemyBalance(bool pact, int gruntAttack, int gruntHealth, int bossAttack, int bossHealth, int armor)
    {
        // Native difficulty bonuses are off. Bosses gain 5 attack and 50 health from battle 1 on.
        // When pact shards are on, every 25 shards gives the boss 1 attack, 10 health and 2 armor,
        // repeating.
        Mode(@"{""enemyBalance"":{""useNativeDifficultyBonuses"":false,""bossProgression"":[{""fromBattle"":1,""attack"":5,""health"":50}],
            ""pactShards"":{""enabled"":" + (pact ? "true" : "false") + @",""bossUpgrades"":[{""shards"":25,""repeat"":true,""attack"":1,""health"":10,""status"":""armor"",""stacks"":2}]}}}");
        var game = DivineGame(false, 50);
        Statuses(game, "armor");
        // Both run-distance relics and the difficulty-tier relic are suppressed. OtherRelic's +1
        // attack still applies, which is the +1 in the expected stats.
        game.Relics.relicStates.Add(Relic("SoulSavior_RunDistance1", typeof(RelicEffectModifyCharacterAttackDamage), 2));
        game.Relics.relicStates.Add(Relic("SoulSavior_RunDistance2", typeof(RelicEffectModifyCharacterMaxHealth), 40));
        // The difficulty-tier bonus is suppressed because useNativeDifficultyBonuses is false in
        // this config.
        game.Relics.relicStates.Add(Relic("SoulSavior_DifficultyTier2", typeof(RelicEffectModifyCharacterAttackDamage), 3));
        game.Relics.relicStates.Add(Relic("OtherRelic", typeof(RelicEffectModifyCharacterAttackDamage), 1));
        var grunt = Unit("HordeT1_Grunt", 2, 6);
        var boss = RegionBoss("BossT1_Big", 10, 100);
        // Wave 0 is one Grunt and wave 1 is the boss slot.
        var scenario = Battle(game, false, ScenarioDifficulty.Boss, new[] { grunt }, new CharacterData[] { null });

        // The previews are taken from the unit data before spawning, and they must match the
        // spawned stats.
        var previews = new[] { grunt, boss }.Select(unit => game.Relics.GetEnemyStatAdjustmentsFromAllRelics(unit)).ToList();
        var units = Fight(game, scenario, boss).SelectMany(w => w).ToList();
        foreach (var unit in units) PluginHost.Drain(game.Relics.CharacterAdded(unit, null, false));

        // With pact shards on at 50 shards, two upgrades apply. The boss gets 10 + 5 + 2 = 17
        // attack, 100 + 50 + 20 = 170 health and 4 armor, while the Grunt keeps 2 and 6. With pact
        // shards off, the Grunt gets 4 and 12 and the boss 17 and 156.
        Assert.Equal(new[] { (gruntAttack + 1, gruntHealth), (bossAttack + 1, bossHealth) },
            units.Select(unit => (unit.GetAttackDamage(), unit.GetMaxHP())));
        Assert.Equal(new[] { (gruntAttack + 1, gruntHealth), (bossAttack + 1, bossHealth) },
            new[] { grunt, boss }.Select((unit, i) => (unit.GetAttackDamage() + previews[i].attackAdjustment, unit.GetHealth() + previews[i].healthAdjustment)));
        // Armor goes only to the boss, and only when pact shards are on.
        Assert.Equal(armor, units[1].GetStatusEffectStacks("armor"));
        Assert.Equal(0, units[0].GetStatusEffectStacks("armor"));
    }

    // Region pact-shard wave variants: the battle's waves swap in the variant for as many units as the
    // snapshot shards pay for (none below the cost), the variant is preloaded, and the battle is recorded.
    [Theory]
    [InlineData(50, 4)]
    [InlineData(9, 0)]
    public void RegionPactShardWaveVariants(int shards, int variants)
    {
        // The Grunt swaps to its variant at cost 10 from battle 1. The Spark's variant starts only
        // at battle 3, so in this first battle the Spark is neither swapped nor preloaded.
        Mode(@"{""enemyBalance"":{""pactShards"":{""enabled"":true,""variants"":[
            {""unit"":""HordeT1_Grunt"",""variant"":""HordeT1_Grunt2"",""cost"":10,""fromBattle"":1},
            {""unit"":""MageT1_Spark"",""variant"":""MageT1_Spark2"",""cost"":10,""fromBattle"":3}]}}}");
        var game = DivineGame(false, shards);
        var grunt = Unit("HordeT1_Grunt", 2, 6);
        var mage = Unit("MageT1_Spark", 1, 4);
        var grunt2 = Unit("HordeT1_Grunt2", 4, 12);
        // The variants must be in the game data so they can be found by name.
        game.Data.characterDatas.AddRange(new[] { grunt2, Unit("MageT1_Spark2", 2, 8) });
        var scenario = Battle(game, false, ScenarioDifficulty.Normal, new[] { grunt, grunt, mage }, new[] { grunt, grunt });

        var collected = new List<CharacterData>();
        // CollectReferencedCharacters is the preload list. It gains the Grunt variant but not the
        // Spark variant.
        scenario.spawnPattern.CollectReferencedCharacters(collected);
        var waves = Fight(game, scenario);
        // Shards added after the battle starts must not change its plan. GetBattleShards still
        // reports the entrance snapshot.
        DivineRunState.AddShards(game.Save, 100);

        Assert.Contains(grunt2, collected);
        Assert.DoesNotContain(collected, unit => unit.name == "MageT1_Spark2");
        var names = waves.SelectMany(w => w).Select(u => u.characterData.name).ToList();
        Assert.Equal(5, names.Count);
        // At 50 shards, 5 swaps could be paid for, but there are only 4 Grunts, so all 4 swap. At
        // 9 shards, less than the cost of 10, none swap.
        Assert.Equal(variants, names.Count(n => n == "HordeT1_Grunt2"));
        Assert.Equal(4 - variants, names.Count(n => n == "HordeT1_Grunt"));
        Assert.Equal(1, names.Count(n => n == "MageT1_Spark"));
        var battle = DivineHistoryStorage.Read(DivineRunState.ActiveData(game.Save)).battles.Single();
        // The history records battle 1 with the shards it started with and the scenario's id.
        Assert.Equal((1, shards, "scenario-1"), (battle.ordinal, battle.entranceShards, battle.scenarioId));
        Assert.Equal(shards, PactShardWavePlan.GetBattleShards(game.Save));
    }

    /// <summary>
    /// The true argument includes inactive objects, so text on hidden panels is read too.
    /// </summary>
    private static string[] Texts(GameObject root) =>
        root.GetComponentsInChildren<TextMeshProUGUI>(true).Select(text => text.text).ToArray();

    /// <summary>Presses the button the plugin built under root whose label reads label.</summary>
    private static void Press(GameObject root, string label) =>
        root.GetComponentsInChildren<Button>(true)
            .Single(button => button.GetComponentInChildren<TextMeshProUGUI>(true)?.text == label).onClick.Invoke();

    /// <summary>
    /// This is a Region code that raises base health to 200% for battles 1 to 10.
    /// </summary>
    private const string RegionCode =
        "{\"schemaVersion\":1,\"name\":\"t\",\"mode\":\"region\",\"overall\":[{\"fromBattle\":1,\"toBattle\":10,\"baseHealthPercent\":200}]}";

    // Difficulty-code overlay: the assistant panel's button opens it; a bad clipboard is rejected, the code
    // is imported into config/difficulty-profiles.json, previewed, then selected for Region and made active.
    [Fact]
    public void DifficultyCodeImportAndSelect()
    {
        var game = DivineGame(false, 0);
        var hud = game.Add<Hud>();
        hud.Initialize(game.Save);
        // Pressing the assistant panel's difficulty title button opens the overlay. It shows the
        // Region heading because this game is in Region mode.
        Press(hud.gameObject, DivineText.Get("difficulty.title"));
        Assert.Contains(DivineText.Get("difficulty.region"), Texts(hud.gameObject));

        // The clipboard is made into a classic-mode code covering battles 1 to 8. The Region
        // overlay rejects it as the wrong mode.
        GUIUtility.systemCopyBuffer = RegionCode.Replace("region", "classic").Replace("10", "8");
        Press(hud.gameObject, DivineText.Get("difficulty.import"));
        Assert.Contains(DivineText.Format("settings.rejected", DivineText.Get("difficulty.wrongMode")), Texts(hud.gameObject));
        // The rejected code writes no library file.
        Assert.False(File.Exists(ProfilesPath));

        GUIUtility.systemCopyBuffer = RegionCode;
        Press(hud.gameObject, DivineText.Get("difficulty.import"));
        // The library's profiles object has exactly one entry, and its key is the new profile's
        // id.
        var id = Assert.Single(((I2.Loc.SimpleJSON.JSONClass)ModeConfigDocument.Read(File.ReadAllText(ProfilesPath))["profiles"]).Cast<KeyValuePair<string, I2.Loc.SimpleJSON.JSONNode>>()).Key;
        Assert.Matches("^profile-[0-9a-f]{32}$", id);
        var texts = Texts(hud.gameObject);
        Assert.Contains(DivineText.Get("difficulty.imported"), texts);
        // The preview shows the code's battle range, and the active profile is still the local
        // one.
        Assert.Contains(texts, text => text.Contains(DivineText.Get("difficulty.battles") + " 1–10"));
        Assert.Contains(DivineText.Format("difficulty.active", DivineText.Get("difficulty.local")), texts);

        // Selecting the profile stores its id under "region", writes the .panel.bak backup, and
        // makes profile "t" the Region difficulty. Classic stays without one.
        Press(hud.gameObject, DivineText.Get("difficulty.select"));
        Assert.Equal(id, ModeConfigDocument.Read(File.ReadAllText(ProfilesPath))["region"].Value);
        Assert.True(File.Exists(ProfilesPath + ".panel.bak"));
        Assert.Equal("t", Plugin.Settings.Difficulty.For(false).Name);
        Assert.Null(Plugin.Settings.Difficulty.For(true));
        texts = Texts(hud.gameObject);
        Assert.Contains(DivineText.Format("difficulty.active", "t"), texts);
        Assert.Contains(DivineText.Get("difficulty.saved"), texts);
    }

    /// <summary>Imports and selects a difficulty code the way the overlay's Import and Select do.</summary>
    private static void SelectCode(string code, bool classic)
    {
        // Import, then Select, then ApplyDifficulty. Without the last step, Plugin.Settings would
        // not see the selection.
        var library = DifficultyRuntime.Library;
        library.Select(classic, library.Import(code, classic));
        ModeSettingsRuntime.ApplyDifficulty(library.Selection);
    }

    // The selected Region code doubles ordinary enemy HP in battle 2; bosses and Chosen keep theirs.
    [Fact]
    public void RegionDifficultyCodeChangesOrdinaryEnemies()
    {
        var game = DivineGame(false, 0);
        SelectCode(RegionCode, false);
        // One completed battle makes this battle 2, which is inside the code's range of 1 to 10.
        game.Save.GetRunState().IncrementBattlesCompleted();
        var chosen = Unit("HordeT1_Grunt_Chosen", 3, 9);
        chosen.chosenVariant = true;
        // The ordinary Grunt and a native Chosen share wave 0. Wave 1 is the boss slot.
        var scenario = Battle(game, false, ScenarioDifficulty.Boss,
            new[] { Unit("HordeT1_Grunt", 2, 6), chosen }, new CharacterData[] { null });

        var units = Fight(game, scenario, RegionBoss("BossT1_Big", 10, 100)).SelectMany(w => w).ToList();
        foreach (var unit in units) PluginHost.Drain(game.Relics.CharacterAdded(unit, null, false));

        // Only the Grunt's health doubles, from 6 to 12. The Chosen keeps 9 and the boss keeps
        // 100.
        Assert.Equal(new[] { (2, 12), (3, 9), (10, 100) }, units.Select(unit => (unit.GetAttackDamage(), unit.GetMaxHP())));
    }

    // A Classic code halves the Chosen budget and doubles ordinary HP up to battle 8; from battle 9 on, and
    // in the finale scenario, nothing is scaled.
    [Theory]
    [InlineData(0, false, 1, 12)]
    [InlineData(8, false, 2, 6)]
    [InlineData(0, true, 2, 6)]
    public void ClassicDifficultyCodeScalesUntilBattle8(int completed, bool finale, int chosenCount, int gruntHealth)
    {
        // Only the small cost of 10 is given. That is the cost of a Grunt Chosen.
        Mode("{\"classicChosenCosts\":{\"small\":10}}");
        var game = DivineGame(true, 20);
        // This classic code sets base health to 200% and the Chosen budget to 50%. At 20 shards
        // the budget is 20 × 50 / 100 = 10, which buys one Chosen. Unscaled, 20 buys two.
        SelectCode("{\"schemaVersion\":1,\"name\":\"c\",\"mode\":\"classic\",\"overall\":[{\"baseHealthPercent\":200,\"chosenBudgetPercent\":50}]}", true);
        // With 0 battles completed, this is battle 1, where scaling applies. With 8 completed, it
        // is battle 9, where nothing is scaled. The finale scenario is unscaled in any battle.
        for (int i = 0; i < completed; i++) game.Save.GetRunState().IncrementBattlesCompleted();
        var grunt = Unit("HordeT1_Grunt", 2, 6);
        var scenario = Battle(game, true, ScenarioDifficulty.Normal, finale, new[] { grunt, grunt, grunt });

        var units = Fight(game, scenario)[0];
        foreach (var unit in units) PluginHost.Drain(game.Relics.CharacterAdded(unit, null, true));

        Assert.Equal(chosenCount, units.Count(unit => unit.characterData.IsChosenVariant()));
        // Only the Grunts that stayed native are checked. Their health is 12 when scaled and 6
        // when not.
        Assert.All(units.Where(unit => unit.characterData == grunt), unit => Assert.Equal(gruntHealth, unit.GetMaxHP()));
    }

    // Rule: shard values: flat, stepped (clamped to max), interpolated, tiers and the linear extension.
    [Theory]
    [InlineData("7", 50, 7)]
    [InlineData("{\"base\":10,\"shardsPerStep\":4,\"perStep\":3,\"max\":99}", 10, 16)]
    [InlineData("{\"base\":10,\"shardsPerStep\":4,\"perStep\":3,\"max\":12}", 10, 12)]
    [InlineData("{\"base\":10,\"shardsPerStep\":4,\"perStep\":3,\"max\":99,\"interpolate\":true}", 10, 17)]
    [InlineData("{\"base\":2,\"tiers\":[{\"fromShards\":3,\"value\":5},{\"fromShards\":6,\"value\":9}]}", 4, 5)]
    [InlineData("{\"base\":2,\"tiers\":[{\"fromShards\":3,\"value\":5},{\"fromShards\":6,\"value\":9}]}", 0, 2)]
    [InlineData("{\"base\":0,\"shardsPerStep\":1,\"perStep\":2,\"max\":20,\"extension\":{\"fromShards\":10,\"toShards\":15,\"max\":30}}", 12, 24)]
    [InlineData("{\"base\":0,\"shardsPerStep\":1,\"perStep\":2,\"max\":20,\"extension\":{\"fromShards\":10,\"toShards\":15,\"max\":30}}", 40, 30)]
    public void ShardValueForms(string json, int shards, double value) =>
        Assert.Equal(value, ShardValue.Read(ModeConfigDocument.Read("{\"v\":" + json + "}")["v"], "v", 0).Value.At(shards));

    // Rule: difficulty codes: the most specific matching row wins (unit, then scenario or its asset name, then
    // overall), within its battle range; invalid codes are rejected.
    [Fact]
    public void DifficultyCodeRows()
    {
        // The unit row for scenario s and unit u sets 250%. The scenario s row sets 200% up to
        // battle 3. The overall row sets 150% health and 0% attack from battle 2 on.
        var rules = DifficultyRules.Parse("{\"schemaVersion\":1,\"name\":\"n\",\"mode\":\"region\",\"encounters\":[" +
            "{\"scenario\":\"s\",\"unit\":\"u\",\"baseHealthPercent\":250},{\"scenario\":\"s\",\"toBattle\":3,\"baseHealthPercent\":200}]," +
            "\"overall\":[{\"fromBattle\":2,\"baseHealthPercent\":150,\"baseAttackPercent\":0}]}");
        // Find's arguments are the field, the battle, the scenario id, the asset name and the
        // unit. Battle 5 with unit u gives 250, since the unit row has no range. Battle 2 with
        // scenario s gives 200, and so does asset name s. Battle 4 falls past the scenario row's
        // end to 150. Unit u in scenario t gets 150, because its row needs scenario s. Battle 1 is
        // before the overall row, so it gives null. Attack at 0 is accepted.
        Assert.Equal(new int?[] { 250, 200, 200, 150, 150, null, 0 }, new[]
        {
            rules.Find(DifficultyField.BaseHealth, 5, "s", "a", "u"), rules.Find(DifficultyField.BaseHealth, 2, "s", "a", "x"),
            rules.Find(DifficultyField.BaseHealth, 2, "id", "s", null), rules.Find(DifficultyField.BaseHealth, 4, "s", "a", "x"),
            rules.Find(DifficultyField.BaseHealth, 2, "t", "a", "u"), rules.Find(DifficultyField.BaseHealth, 1, "t", "a", null),
            rules.Find(DifficultyField.BaseAttack, 2, "t", "a", null),
        });
        // Each of these is rejected: health 0, 301 (though 250 passes), a fraction, a battle range
        // running backwards, an unknown field, a Chosen budget on a unit row, and an unknown
        // top-level key.
        foreach (var bad in new[]
        {
            "\"overall\":[{\"baseHealthPercent\":0}]", "\"overall\":[{\"baseHealthPercent\":301}]",
            "\"overall\":[{\"baseHealthPercent\":1.5}]", "\"overall\":[{\"fromBattle\":3,\"toBattle\":2,\"baseHealthPercent\":90}]",
            "\"overall\":[{\"nosuchPercent\":90}]", "\"encounters\":[{\"scenario\":\"s\",\"unit\":\"u\",\"chosenBudgetPercent\":90}]",
            "\"extra\":1",
        })
            Assert.Throws<InvalidDataException>(() => DifficultyRules.Parse("{\"schemaVersion\":1,\"name\":\"n\",\"mode\":\"region\"," + bad + "}"));
        // This classic code with heavyHealthShardGrowthPercent at 90 is rejected as well.
        Assert.Throws<InvalidDataException>(() => DifficultyRules.Parse(
            "{\"schemaVersion\":1,\"name\":\"n\",\"mode\":\"classic\",\"overall\":[{\"heavyHealthShardGrowthPercent\":90}]}"));
    }
}
