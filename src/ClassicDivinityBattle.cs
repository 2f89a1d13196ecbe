/*
 * Builds a replacement finale for classic divine runs by cloning the native true final boss
 * scenario and swapping in a new spawn pattern. The new pattern holds three copied floor parts
 * that share one health value, copied boarding minibosses, and seeded boarding waves in which some
 * slots are upgraded to Chosen variants within a shard budget. A Harmony postfix on
 * SaveManager.GetScenarioData swaps in the built scenario, keeps one battle per save, and rebuilds
 * when the run id or seed changes. Weak tables map saves, patterns and copied parts back to their
 * battle, and a second postfix resolves the copies' ids. A cleanse status, its sprite icon and an
 * enemy-clearing card effect are also defined here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using I2.Loc;
using Malee;
using UnityEngine;

namespace DivineWar
{
    /// <summary>
    /// Each instance owns every object it instantiated for one run and seed, and Release undoes its
    /// table registrations and destroys those objects.
    /// </summary>
    internal sealed class ClassicDivinityBattle
    {
        /// <summary>
        /// Each copied unit's name and id begin with this prefix, and ReadSceneCharacter only
        /// searches the battle when a requested id carries it.
        /// </summary>
        private const string IdPrefix = "tch.divinewar.classic.divinity.";
        private const string BattleName = "tch.divinewar.classic.divinity.title";
        private const string BattleDescription = "tch.divinewar.classic.divinity.description";
        internal const string RelentlessMessage = "tch.divinewar.classic.divinity.relentless";
        /// <summary>
        /// The array index is the floor index: it sizes Parts, selects Profile.Floors entries and
        /// lines up with the feet, arms and head text keys in BuildScene.
        /// </summary>
        private static readonly string[] FloorAssets = new[]
        {
            "Boss_Level9_Entropy_Bot_V2",
            "Boss_Level9_Entropy_Mid_V2",
            "Boss_Level9_Entropy_Top_V2"
        };
        /// <summary>
        /// Settings are read at most once per process; a failed read is logged and replaced by
        /// defaults. CreateTest calls Load directly, so it rereads them each time.
        /// </summary>
        private static readonly Lazy<ClassicDivinitySettings> Settings =
            new Lazy<ClassicDivinitySettings>(Load);
        /// <summary>
        /// ConditionalWeakTable keys are weak, so an entry disappears with its save, pattern or
        /// part without being released explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<SaveManager, ClassicDivinityBattle> BySave =
            new ConditionalWeakTable<SaveManager, ClassicDivinityBattle>();
        private static readonly ConditionalWeakTable<SpawnPatternData, ClassicDivinityBattle> ByPattern =
            new ConditionalWeakTable<SpawnPatternData, ClassicDivinityBattle>();
        private static readonly ConditionalWeakTable<CharacterData, ClassicDivinityBattle> BossParts =
            new ConditionalWeakTable<CharacterData, ClassicDivinityBattle>();
        /// <summary>
        /// Both refs reach private game fields by name, so Pool can fill a pool's group list and a
        /// container's unit without public setters.
        /// </summary>
        private static readonly AccessTools.FieldRef<SpawnGroupPoolData, SpawnGroupPoolData.SpawnGroupDataList> Groups =
            AccessTools.FieldRefAccess<SpawnGroupPoolData, SpawnGroupPoolData.SpawnGroupDataList>(
                "possibleGroups");
        private static readonly AccessTools.FieldRef<SpawnGroupData.CharacterDataContainer, CharacterData> Unit =
            AccessTools.FieldRefAccess<SpawnGroupData.CharacterDataContainer, CharacterData>(
                "characterData");

        internal readonly ClassicDivinitySettings Profile;
        /// <summary>
        /// Fixed at construction from the run's shard count; nothing here recomputes it when shards
        /// change later.
        /// </summary>
        internal readonly int PyreAttack;
        internal readonly CharacterData[] Parts;
        /// <summary>
        /// Keys are the modified copies and values are the settings entries they were built from;
        /// ReadSceneCharacter also searches these keys.
        /// </summary>
        internal readonly Dictionary<CharacterData, ClassicDivinitySettings.ReturningBoss> Returning =
            new Dictionary<CharacterData, ClassicDivinitySettings.ReturningBoss>();
        /// <summary>
        /// runId and seed record the run this battle was built for, and LoadScene compares them to
        /// decide whether a cached battle is still valid.
        /// </summary>
        private readonly string runId;
        private readonly int seed;
        private ScenarioData scenario;
        /// <summary>
        /// Everything instantiated for this battle goes here so Release can destroy it.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Only captures run data and sizes Parts. LoadScene also uses it directly to make a
        /// scene-less placeholder after both builds fail.
        /// </summary>
        private ClassicDivinityBattle(SaveManager save, ClassicDivinitySettings profile)
        {
            Profile = profile;
            PyreAttack = profile.AttackAtPyre(DivineRunState.GetShards(save));
            runId = Plugin.RunId(save);
            seed = DivineRunState.ActiveData(save).GetSeed();
            Parts = new CharacterData[FloorAssets.Length];
        }

        internal static bool IsPart(CharacterData data) =>
            data != null && BossParts.TryGetValue(data, out _);
        internal ScenarioData Scenario => scenario;
        /// <summary>
        /// Builds a battle from the native finale without going through LoadScene, so it is not
        /// stored in BySave. It throws if the finale is missing or its id differs from the native
        /// finale id.
        /// </summary>
        internal static ClassicDivinityBattle CreateTest(SaveManager save)
        {
            ScenarioData finale = save.GetAllGameData().FindScenarioDataByName("Level9TrueFinalBoss_V2");
            if (finale == null || finale.GetID() != ClassicDivineFinale.NativeScenarioId)
                throw new InvalidDataException("The base scenario for the Divinity test is missing.");
            return Build(save, finale, Load());
        }
        internal static bool TryGet(SpawnPatternData pattern, out ClassicDivinityBattle battle)
        {
            battle = null;
            return pattern != null && ByPattern.TryGetValue(pattern, out battle);
        }

        private static ClassicDivinitySettings Load()
        {
            try { return ClassicDivinitySettings.Load(); }
            catch (Exception exception) { Plugin.Error(exception); return ClassicDivinitySettings.Defaults(); }
        }
        /// <summary>
        /// If BuildScene throws partway, Release removes whatever registrations and instances
        /// already exist before the exception continues to the caller.
        /// </summary>
        private static ClassicDivinityBattle Build(SaveManager save, ScenarioData native,
            ClassicDivinitySettings profile)
        {
            ClassicDivinityBattle battle = new ClassicDivinityBattle(save, profile);
            try { battle.BuildScene(save, native); return battle; }
            catch { battle.Release(); throw; }
        }
        private void BuildScene(SaveManager save, ScenarioData native)
        {
            RegisterCleanse(AllGameManagers.Instance.GetStatusEffectManager());
            AllGameData catalog = save.GetAllGameData();
            // Indexes units by asset key and skips nulls. When two entries share a key, the first
            // one wins, so duplicates cannot make ToDictionary throw.
            Dictionary<string, CharacterData> assets = catalog.GetAllCharacterData()
                .Where(data => data != null)
                .GroupBy(data => data.GetAssetKey(), StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(), StringComparer.Ordinal);
            Dictionary<string, CharacterData> chosen = ClassicChosenCatalog.For(catalog).ByOrdinaryKey;
            int shards = DivineRunState.GetShards(save);
            int covenant = save.GetAscensionLevel();
            // One health figure is computed from shards and covenant level and given to all three
            // parts.
            int health = Profile.SharedHealth(shards, covenant);
            string[] textKeys = { "divinity.feet", "divinity.arms", "divinity.head" };
            string[] englishNames = { "Divinity's Feet", "Divinity's Arms", "Divinity's Head" };
            for (int floor = 0; floor < Parts.Length; floor++)
            {
                (string Status, int Stacks)[] floorStatuses = Profile.Floors[floor].Statuses;
                // Appends immobile and cleardebuff at one stack unless the floor already lists
                // that status id. For example, [("armor",5),("immobile",2)] becomes armor 5,
                // immobile 2, cleardebuff 1.
                var statuses = floorStatuses.Concat(new (string Status, int Stacks)[]
                {
                    ("immobile", 1),
                    ("cleardebuff", 1)
                }.Where(required => !floorStatuses.Any(status => status.Status == required.Status)));
                // A key of "floor.0" gives the copy the id
                // "tch.divinewar.classic.divinity.floor.0" and the name key with ".name" appended.
                CharacterData part = Copy(RequireUnit(assets, FloorAssets[floor]), "floor." + floor,
                    Profile.FloorAttack(floor, shards), health, statuses);
                var deathVfx = new VfxAtLoc(part.GetBossSpellCastVfx(), VfxAtLoc.Location.None);
                Set(typeof(CharacterData), part, "deathVFX", deathVfx);
                // When no portrait is available, the sprite cache field is left as it was cloned.
                Sprite portrait = ClassicDivinityArt.Portrait();
                if (portrait != null)
                    Set(typeof(CharacterData), part, "characterSpriteCache", portrait);
                RegisterLocalizedText(part.GetNameKey(), textKeys[floor], englishNames[floor]);
                Parts[floor] = part;
                // Each part maps back to this battle so IsPart can recognise it; Release removes
                // these entries.
                BossParts.Add(part, this);
            }

            foreach (ClassicDivinitySettings.ReturningBoss boss in Profile.ReturningBosses)
            {
                CharacterData source = RequireUnit(assets, boss.Source);
                // A returning boss must be a boarding miniboss. Outer train bosses and units that
                // are not minibosses are rejected before anything is copied.
                if (source.IsOuterTrainBoss() || !source.IsMiniboss())
                    throw new InvalidDataException(boss.Source + " must be a boarding miniboss.");
                CharacterData copy = Copy(source, "returning." + boss.Source,
                    boss.Attack, boss.Health, boss.Statuses);
                // Clearing the miniboss and companion flags lets the copy pass the wave check
                // below, because replacing assets[boss.Source] makes rosters that name the source
                // resolve to this copy.
                Set(typeof(CharacterData), copy, "isMiniboss", false);
                Set(typeof(CharacterData), copy, "isCompanionBoss", false);
                Set(typeof(CharacterData), copy, "size", boss.Size);
                // Keeps every subtype of the source except the two boss subtype keys.
                Set(typeof(CharacterData), copy, "subtypeKeys",
                    source.GetSubtypes().Select(type => type.Key)
                        .Where(key => key != "SubtypesData_Boss" &&
                                      key != "SubtypesData_FinalBoss").ToList());
                // The English fallback is "Chosen" plus the source's English name, and the
                // source's localized name is passed as a format argument to the translated text.
                RegisterLocalizedText(copy.GetNameKey(), "divinity.returningChosen",
                    "Chosen " + source.Cheat_GetNameEnglish(), source.GetName());
                Returning.Add(copy, boss);
                assets[boss.Source] = copy;
            }

            // Checks every configured group in every wave, not only the ones picked for this seed,
            // using the fixed arguments 2 and 10 rather than the run's covenant. A bad entry
            // therefore fails the whole build.
            foreach (ClassicDivinitySettings.Group group in Profile.Waves.SelectMany(wave => wave))
            {
                foreach (string name in group.Roster(2))
                {
                    CharacterData unit = RequireUnit(assets, name);
                    if (unit.IsOuterTrainBoss() || unit.IsMiniboss() || unit.IsCompanionBoss())
                        throw new InvalidDataException(name + " cannot enter a normal finale wave.");
                }
                foreach (string name in group.EligibleChosen(10))
                {
                    // A Chosen candidate needs a variant in the catalog and must not already have
                    // become a returning boss copy. A name missing from assets throws
                    // KeyNotFoundException through the indexer.
                    if (!chosen.ContainsKey(name) || Returning.ContainsKey(assets[name]))
                        throw new InvalidDataException("No eligible Chosen variant for " + name);
                }
            }

            // One group per wave is picked from the wave index and the run seed.
            ClassicDivinitySettings.Group[] selected =
                Enumerable.Range(0, Profile.Waves.Length)
                    .Select(i => Profile.PickWave(i, seed)).ToArray();
            // Names resolve through assets, so rosters pick up returning boss copies in place of
            // their sources.
            CharacterData[][] rosters = selected.Select(group =>
                group.Roster(covenant).Select(name => assets[name]).ToArray()).ToArray();
            (int Index, CharacterData Unit)[][] chosenSlots = selected.Select((group, wave) =>
                rosters[wave].Select((unit, index) => (Unit: unit, Index: index))
                    .Where(slot => group.EligibleChosen(covenant)
                        .Contains(slot.Unit.GetAssetKey(), StringComparer.Ordinal))
                    .Select(slot => (Index: slot.Index, Unit: chosen[slot.Unit.GetAssetKey()])).ToArray()).ToArray();
            // Each cost lines up with a candidate in chosenSlots, not with a roster position.
            int[][] chosenCosts = chosenSlots.Select(wave => wave.Select(slot =>
                ClassicWaveBudget.Cost(slot.Unit.GetAssetKey(), Plugin.Settings.Chosen)).ToArray()).ToArray();
            // Allocate yields a wave and a candidate index into chosenSlots. If a roster is
            // [A,B,C] and only B and C are eligible, the candidates are [(1,B'),(2,C')], and the
            // pair (wave, 1) puts C's Chosen variant at roster position 2. The seed expression
            // evaluates as (seed*397)^5070108, with unchecked int wrap-around.
            foreach ((int Wave, int Slot) add in ClassicWaveBudget.Allocate(chosenCosts, shards, 0L,
                seed * 397 ^ 5070108, 1, true, null))
            {
                (int Index, CharacterData Unit) replacement = chosenSlots[add.Wave][add.Slot];
                rosters[add.Wave][replacement.Index] = replacement.Unit;
            }
            SpawnPatternData pattern = new SpawnPatternData();
            Set(typeof(SpawnPatternData), pattern, "bossType",
                SpawnPatternData.BossType.TrueFinalBossV2);
            // All three parts go into a single true final boss entry, in floor order.
            pattern.GetTrueFinalBosses().Add(new SpawnPatternData.TrueFinalBoss
            {
                characters = Parts.ToList()
            });
            SpawnPatternData.SpawnGroupPoolsDataList pools = PactShardWavePlan.WaveFields.Pools(pattern);
            // One pool per wave, in wave order, followed by one empty pool, so the pattern holds
            // Waves.Length + 1 pools.
            foreach (CharacterData[] roster in rosters)
                pools.Add(Pool(roster));
            pools.Add(Pool(Array.Empty<CharacterData>()));

            RegisterLocalizedText(BattleName, "divinity.trial", "Divinity Trial");
            RegisterMusicTitle();
            RegisterLocalizedText(RelentlessMessage, "divinity.relentless", "It’s not over yet!");
            RegisterLocalizedText(BattleDescription, "divinity.description",
                "All three floors share one boss health bar. Stop the boarding waves and defeat the Divinity before it reaches the Pyre.");

            // The native scenario is cloned rather than edited, so the game's own asset keeps its
            // settings; the clone is kept from unloading and is owned by this battle.
            scenario = UnityEngine.Object.Instantiate(native);
            scenario.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            owned.Add(scenario);
            scenario.name = "DivineWar_ClassicDivinity";
            Set(typeof(ScenarioData), scenario, "spawnPattern", pattern);
            Set(typeof(ScenarioData), scenario, "battleNameKey", BattleName);
            Set(typeof(ScenarioData), scenario, "battleDescriptionKey", BattleDescription);
            // Only the first part is listed as a displayed enemy.
            Set(typeof(ScenarioData), scenario, "displayedEnemies", new List<CharacterData> { Parts[0] });
            Set(typeof(ScenarioData), scenario, "bossSpawnSFXCue", string.Empty);
            Set(typeof(ScenarioData), scenario, "battleTrackNameData",
                ClassicDivinityMusic.WithLocalMix(native.GetBattleTrackNameData()));
            // Registered last and keyed by the pattern object, so TryGet and ReadSceneCharacter
            // find the battle through the current scenario's spawn pattern.
            ByPattern.Add(pattern, this);
        }
        /// <summary>
        /// Takes units front to back and stores them reversed: [A,B,C] becomes slots C, B, A. Each
        /// pool holds exactly one group.
        /// </summary>
        private static SpawnGroupPoolData Pool(IEnumerable<CharacterData> frontToBack)
        {
            SpawnGroupPoolData pool = new SpawnGroupPoolData();
            SpawnGroupData group = new SpawnGroupData();
            SpawnGroupData.CharacterDataContainerList slots = PactShardWavePlan.WaveFields.Slots(group);
            foreach (CharacterData unit in frontToBack.Reverse())
            {
                SpawnGroupData.CharacterDataContainer container =
                    new SpawnGroupData.CharacterDataContainer();
                Unit(container) = unit;
                slots.Add(container);
            }
            Groups(pool).Add(group);
            return pool;
        }

        /// <summary>
        /// Clones the unit and gives it a new id, a name key of id plus ".name", the given attack
        /// and health, and the given starting statuses. It clears immunities, triggers and boss
        /// action groups, and the battle then owns the clone.
        /// </summary>
        private CharacterData Copy(CharacterData original, string key, int attack, int health,
            IEnumerable<(string Status, int Stacks)> statuses)
        {
            CharacterData instance = UnityEngine.Object.Instantiate(original);
            instance.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            owned.Add(instance);
            instance.name = IdPrefix + key;
            // The id field is declared on GameData, which is why Set takes the declaring type
            // explicitly.
            Set(typeof(GameData), instance, "id", instance.name);
            Set(typeof(CharacterData), instance, "nameKey", instance.name + ".name");
            Set(typeof(CharacterData), instance, "attackDamage", attack);
            Set(typeof(CharacterData), instance, "health", health);
            Set(typeof(CharacterData), instance, "startingStatusEffects",
                statuses.Select(status => new StatusEffectStackData
                {
                    statusId = status.Status,
                    count = status.Stacks
                }).ToArray());
            Set(typeof(CharacterData), instance, "statusEffectImmunities", Array.Empty<string>());
            Set(typeof(CharacterData), instance, "triggers", new List<CharacterTriggerData>());
            Set(typeof(CharacterData), instance, "bossActionGroups", new List<ActionGroupData>());
            return instance;
        }

        private static CharacterData RequireUnit(Dictionary<string, CharacterData> assets, string key)
        {
            if (!assets.TryGetValue(key, out CharacterData data))
                throw new InvalidDataException("Unknown finale enemy " + key);
            return data;
        }
        /// <summary>
        /// Sets a field by reflection on the named declaring type. It works for private fields and
        /// for fields that live on a base class.
        /// </summary>
        private static void Set(Type type, object target, string key, object value) =>
            AccessTools.Field(type, key).SetValue(target, value);

        /// <summary>
        /// Adds the cleardebuff status to the manager only if it is not already present, so
        /// repeated builds do not register it twice.
        /// </summary>
        private static void RegisterCleanse(StatusEffectManager manager)
        {
            if (manager.GetStatusEffectDataById("cleardebuff", false) != null) return;
            StatusEffectData cleanse = new StatusEffectData();
            Type type = typeof(StatusEffectData);
            Set(type, cleanse, "statusId", "cleardebuff");
            Set(type, cleanse, "statusEffectStateName", "StatusEffectClearDebuffState");
            Set(type, cleanse, "displayCategory", StatusEffectData.DisplayCategory.Positive);
            Set(type, cleanse, "triggerStage", StatusEffectData.TriggerStage.Start);
            Set(type, cleanse, "icon", ClassicDivinityCleanseArt.Icon(manager));
            Set(type, cleanse, "isStackable", false);
            Set(type, cleanse, "showNotificationsOnRemoval", false);
            manager.GetAllStatusEffectsData().GetStatusEffectData().Add(cleanse);
        }

        /// <summary>
        /// Any language code starting with "zh" gets the Chinese text; every other language gets
        /// the English text.
        /// </summary>
        internal static void RegisterText(string key, string chinese, string english)
        {
            RegisterText(key, language => UsesChineseFallback(language) ? chinese : english);
        }

        /// <summary>
        /// Uses DivineText's translation when there is one. Without it, non-Chinese languages get
        /// the English fallback and Chinese languages get DivineText.ForLanguage's text.
        /// string.Format runs only when arguments were passed.
        /// </summary>
        internal static void RegisterLocalizedText(string key, string textKey, string english,
            params object[] arguments)
        {
            RegisterText(key, language =>
            {
                string translation = DivineText.Translation(textKey, language);
                if (translation == null)
                {
                    if (!UsesChineseFallback(language)) return english;
                    translation = DivineText.ForLanguage(textKey, language, null);
                }
                return arguments.Length == 0 ? translation : string.Format(translation, arguments);
            });
        }

        private static bool UsesChineseFallback(string language) =>
            language?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Gets or creates the term in the main language source, sizes it to the source's language
        /// count and overwrites every slot. A null language code is passed to text as an empty
        /// string.
        /// </summary>
        internal static void RegisterText(string key, Func<string, string> text)
        {
            LanguageSourceData source = LocalizationUtil.GetMainLanguageSource();
            TermData term = source.GetTermData(key, false) ??
                source.AddTerm(key, eTermType.Text, true);
            term.SetNumLanguages(source.mLanguages.Count);
            for (int i = 0; i < source.mLanguages.Count; i++)
                term.Languages[i] = text(source.mLanguages[i].Code ?? "");
        }

        internal static void RegisterMusicTitle()
        {
            RegisterText("tch.divinewar.classic.divinity.music", "TheLastDivinityRearranged",
                "TheLastDivinityRearranged");
        }

        /// <summary>
        /// Removes this battle's pattern and part entries and destroys its instances. Removing the
        /// BySave entry is left to the caller, and localization terms and the cleanse status stay
        /// registered.
        /// </summary>
        internal void Release()
        {
            if (scenario != null) ByPattern.Remove(scenario.GetSpawnPattern());
            foreach (CharacterData part in Parts)
                if (part != null) BossParts.Remove(part);
            foreach (UnityEngine.Object item in owned) UnityEngine.Object.Destroy(item);
        }

        /// <summary>
        /// Swaps the native finale for the built battle only when the native finale id is requested
        /// for the current distance in a classic finale outside test scenarios, and SelectTitan did
        /// not take over.
        /// </summary>
        [HarmonyPatch(typeof(SaveManager), "GetScenarioData")]
        private static class LoadScene
        {
            private static void Postfix(SaveManager __instance, int distance,
                ref ScenarioData __result)
            {
                if (__result == null || __result.GetID() != ClassicDivineFinale.NativeScenarioId ||
                    __instance.InTestScenario || !ClassicDivineFinale.AtClassicFinale(__instance) ||
                    distance != __instance.GetCurrentDistance()) return;
                if (ClassicDivineFinale.SelectTitan(__instance)) return;
                // A cached battle built for the same run id and seed is reused. A placeholder has
                // no scenario, so the native result is returned unchanged.
                if (BySave.TryGetValue(__instance, out ClassicDivinityBattle previous))
                {
                    if (previous.runId == Plugin.RunId(__instance) &&
                        previous.seed == DivineRunState.ActiveData(__instance).GetSeed())
                    {
                        if (previous.scenario != null) __result = previous.scenario;
                        return;
                    }
                    // A stale battle from another run or seed is unregistered and released before
                    // a new one is built.
                    BySave.Remove(__instance);
                    previous.Release();
                }
                ClassicDivinitySettings profile = Settings.Value;
                ClassicDivinityBattle battle;
                // The build is tried first with the loaded settings, then with defaults.
                try { battle = Build(__instance, __result, profile); }
                catch (Exception exception)
                {
                    Plugin.Error(exception);
                    try { battle = Build(__instance, __result,
                        ClassicDivinitySettings.Defaults()); }
                    catch (Exception fallback)
                    {
                        Plugin.Error(fallback);
                        // If both builds fail, a scene-less placeholder is stored so later calls
                        // for this run return the native scenario without retrying.
                        BySave.Add(__instance, new ClassicDivinityBattle(__instance, profile));
                        return;
                    }
                }
                BySave.Add(__instance, battle);
                __result = battle.scenario;
                Plugin.Log("Classic Divinity finale ready. Planned waves: " +
                    battle.Profile.Waves.Length);
            }
        }

        /// <summary>
        /// Runs only when the game's lookup found nothing for a prefixed id in a classic divine
        /// save. It then searches the current scenario's battle parts and returning copies.
        /// </summary>
        [HarmonyPatch(typeof(AllGameData), "FindCharacterData")]
        private static class ReadSceneCharacter
        {
            private static void Postfix(string id, ref CharacterData __result)
            {
                if (__result != null || id == null || !id.StartsWith(IdPrefix,
                        StringComparison.Ordinal)) return;
                SaveManager save = AllGameManagers.Instance?.GetSaveManager();
                if (save == null || !SaveSlot.IsClassicDivine(save)) return;
                if (!TryGet(save.GetCurrentScenarioData()?.GetSpawnPattern(), out ClassicDivinityBattle battle))
                    return;
                __result = battle.Parts.Concat(battle.Returning.Keys)
                    .FirstOrDefault(unit => unit.GetID() == id);
            }
        }
    }

    /// <summary>
    /// Loads a custom cleanse icon at most once per process. When that fails, it uses the damage
    /// shield status icon instead.
    /// </summary>
    internal static class ClassicDivinityCleanseArt
    {
        private const string SpriteName = "DIVINEWARCLEANSE";
        private static Sprite original;
        private static bool attempted;
        internal static Sprite Icon(StatusEffectManager manager)
        {
            // attempted is set before loading, so a missing or broken file is not retried on later
            // calls.
            if (!attempted) { attempted = true; original = LoadOriginal(); }
            return original != null ? original :
                manager.GetStatusEffectDataById("damage shield", true).GetIcon();
        }
        private static Sprite LoadOriginal()
        {
            // The image is read from assets/DivinityArt beside the plugin assembly; a missing file
            // simply gives null.
            string file = Path.Combine(Path.GetDirectoryName(typeof(ClassicDivinityCleanseArt)
                .Assembly.Location), "assets", "DivinityArt", "divinity-cleanse.png");
            if (!File.Exists(file)) return null;
            Texture2D texture = null; Sprite sprite = null; Material material = null;
            try
            {
                // A material needs a TextMeshPro sprite shader, taken from the default sprite
                // asset or found by name; without one the load fails.
                Shader shader = TMPro.TMP_Settings.defaultSpriteAsset?.material?.shader ??
                    Shader.Find("TextMeshPro/Sprite");
                if (shader == null)
                    throw new InvalidOperationException("Missing TMP sprite shader for Cleanse.");
                // The 2x2 size only seeds the texture; LoadImage replaces it with the decoded
                // image's size.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = SpriteName
                };
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file), true))
                    throw new InvalidDataException("Could not decode " + file);
                // The sprite covers the whole texture, with a centred pivot at 100 pixels per
                // unit.
                sprite = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                sprite.name = SpriteName;
                material = new Material(shader) { name = SpriteName, mainTexture = texture };
                // Registers a standalone TMP sprite asset so text tags can find the sprite by its
                // name.
                TMPro.MaterialReferenceManager.AddSpriteAsset(
                    DivineTextIcons.CreateStandalone(sprite, material));
                return sprite;
            }
            catch (Exception exception)
            {
                // On any failure, whichever objects were already created are destroyed before the
                // error is logged.
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
                if (texture != null) UnityEngine.Object.Destroy(texture);
                if (material != null) UnityEngine.Object.Destroy(material);
                Plugin.Error(exception);
                return null;
            }
        }
        /// <summary>
        /// Only for cleardebuff and only when the custom sprite loaded, the tag is rewritten to
        /// name the sprite asset and select index 0.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffectManager), "GetTMPSpriteTag", typeof(string))]
        private static class CleanseTooltipIcon
        {
            private static void Postfix(string statusId, ref string __result)
            {
                if (statusId == "cleardebuff" && original != null)
                    __result = __result.Replace("<sprite name=\"DIVINEWARCLEANSE\"",
                        "<sprite=\"DIVINEWARCLEANSE\" index=0");
            }
        }
    }

    public sealed class ClassicDivinityClearEnemyEffect : CardEffectBase
    {
        /// <summary>
        /// This effect exposes no editor properties.
        /// </summary>
        public override PropDescriptions CreateEditorInspectorDescriptions() =>
            new PropDescriptions();
        /// <summary>
        /// Does nothing in preview mode or when the target is not clearable. Otherwise it removes
        /// every undying stack, then sacrifices the target.
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState effect,
            CardEffectParams parameters, ICoreGameManagers managers, ISystemManagers systems)
        {
            SaveManager save = managers.GetSaveManager();
            CharacterState target = parameters.selfTarget;
            if (save.PreviewMode || !ClassicDivinityTest.IsClearableEnemy(save, target)) yield break;
            int undying = target.GetStatusEffectStacks("undying");
            if (undying > 0) target.RemoveStatusEffect("undying", undying, true);
            yield return target.Sacrifice(null, true, false, null);
        }
    }
}
