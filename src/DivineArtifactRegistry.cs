/*
 * Adds extra relics to the game's data at runtime. It builds their data objects by reflection from
 * catalog entries, adds custom relic effect classes, and patches a few game methods. Harmony
 * postfixes on two AllGameData getters call DivineArtifactRegistry.Ensure, which waits until relic
 * data and localization are loaded, resolves each enabled catalog entry and appends it to the
 * game's relic list. Registration state is kept per AllGameData instance, so later getter calls do
 * nothing after a full pass and retry after a partial one. DivineArtifactPorts.Create builds each
 * port's effects and Describe reads them back by position, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using I2.Loc;
using ShinyShoe.Loading;
using UnityEngine;

namespace DivineWar
{
    /// <summary>
    /// Upgrades a Train Steward character when it is added, and hands card modifiers, tooltip and
    /// status icons to a wrapped stock temporary-upgrade effect.
    /// </summary>
    public sealed class DivineStewardPrototypeEffect : RelicEffectBase, ICardModifierRelicEffect, IRelicEffect, IStatusEffectRelicEffect
    {
        private readonly RelicEffectAddTempUpgrade inner = new RelicEffectAddTempUpgrade();
        private CardUpgradeData upgrade;
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
        public override void Initialize(RelicState s, RelicData d, RelicEffectData e)
        {
            // The wrapped effect gets the same relic data, so its card modifiers and tooltip use
            // the same upgrade parameter as this class.
            base.Initialize(s, d, e); inner.Initialize(s, d, e); upgrade = e.GetParamCardUpgradeData();
        }
        public bool ApplyCardStateModifiers(CardState c, RelicManager r, SaveManager s, CardManager m) => inner.ApplyCardStateModifiers(c, r, s, m);
        public bool GetTooltip(out string title, out string body) => inner.GetTooltip(out title, out body);
        public StatusEffectStackData[] GetStatusEffects() => inner.GetStatusEffects();
        public override System.Collections.IEnumerator OnCharacterAdded(CharacterState c, CardState card, ICoreGameManagers m)
        {
            // Both checks must pass: the shared eligibility test from DivineCardlessHealthEffect,
            // and a subtype key equal to SubtypesData_TrainSteward on the character's source data.
            if (DivineCardlessHealthEffect.Eligible(c, card) && c.GetSourceCharacterData().GetSubtypes().Any(s => s.Key == "SubtypesData_TrainSteward"))
            {
                // A new upgrade state is built on each call, so every qualifying character gets
                // its own instance made from the one stored upgrade.
                var upgradeState = new CardUpgradeState(); upgradeState.Setup(upgrade, false, false);
                yield return c.ApplyCardUpgrade(upgradeState, false, "", true, false);
            }
        }
    }

    /// <summary>
    /// Gives configured status stacks to a hero that is about to be moved by the conveyor while it
    /// stands in the room just below the pyre room.
    /// </summary>
    public sealed class DivineLightGiftEffect : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect, IStatusEffectRelicEffect
    {
        private StatusEffectStackData[] statuses;
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
        public override void Initialize(RelicState state, RelicData data, RelicEffectData effect)
        {
            base.Initialize(state, data, effect); statuses = effect.GetParamStatusEffects();
        }
        /// <summary>
        /// Example: if the pyre room index is 3, only heroes in room 2 qualify. Destroyed heroes
        /// and heroes with an untouchable status are skipped, and either conveyor-entry trigger
        /// counts.
        /// </summary>
        public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams p, ICoreGameManagers m) =>
            p.characterState != null && !p.characterState.IsDestroyed && p.characterState.GetTeamType() == Team.Type.Heroes && !p.characterState.HasStatusEffect("untouchable") &&
            (p.trigger == CharacterTriggerData.Trigger.OnWillEnterConveyorBelt || p.trigger == CharacterTriggerData.Trigger.OnWillEnterConveyorBeltViaAttack) &&
            p.characterState.GetCurrentRoomIndex() == m.GetRoomManager().GetPyreRoom().GetRoomIndex() - 1;
        public System.Collections.IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams p, ICoreGameManagers m)
        {
            // Every stack in the relic's status parameter is added in order, each tagged with this
            // relic as its source.
            foreach (var s in statuses) p.characterState.AddStatusEffect(s.statusId, s.count, new CharacterState.AddStatusEffectParams { sourceRelicState = _srcRelicState }, null);
            // All work is synchronous, so the coroutine ends right after the relic notification.
            NotifyRelicTriggered(m.GetRelicManager(), p.characterState); yield break;
        }
        public StatusEffectStackData[] GetStatusEffects() => statuses;
    }

    /// <summary>
    /// When a champion monster spawns, adds a random common banner-unit monster card with a
    /// temporary upgrade to the deck.
    /// </summary>
    public sealed class DivineConscriptEffect : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect
    {
        private CardUpgradeData upgrade;
        /// <summary>
        /// Set while a card is being loaded and added. A second champion spawn during the
        /// asynchronous wait fails the trigger test instead of adding another card.
        /// </summary>
        private bool busy;
        public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
        public override void Initialize(RelicState state, RelicData data, RelicEffectData effect)
        {
            base.Initialize(state, data, effect); upgrade = effect.GetParamCardUpgradeData();
        }
        /// <summary>
        /// Only OnSpawned triggers for champion characters on the Monsters team pass, and only
        /// while no earlier run of this effect is still in progress.
        /// </summary>
        public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams p, ICoreGameManagers m) =>
            !busy && p.trigger == CharacterTriggerData.Trigger.OnSpawned && p.characterState != null && p.characterState.GetTeamType() == Team.Type.Monsters && p.characterState.GetSourceCharacterData()?.IsChampion() == true;
        public System.Collections.IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams p, ICoreGameManagers m)
        {
            var save = m.GetSaveManager();
            // Candidates are common, non-archived monster cards whose spawned character is not a
            // champion, has the BannerUnit subtype and needs only DLC enabled for the run. Ordinal
            // ID ordering fixes the list order, so the same Relics random state always picks the
            // same card.
            var cards = save.GetAllGameData().GetAllCardData().Where(card =>
                card != null && !card.IsArchived && card.GetCardType() == CardType.Monster && card.GetRarity() == CollectableRarity.Common && card.GetSpawnCharacterData() != null &&
                !card.GetSpawnCharacterData().IsChampion() && card.GetSpawnCharacterData().GetSubtypes().Any(s => s.Key == "SubtypesData_BannerUnit") &&
                save.IsDlcEnabledForCurrentRun(card.GetRequiredDLC())).OrderBy(c => c.GetID(), StringComparer.Ordinal).ToList();
            // With no candidates the effect ends here: busy is never set and no trigger is
            // reported.
            if (cards.Count == 0) yield break;
            busy = true;
            try
            {
                // The pick draws from the Relics random stream across the whole sorted candidate
                // list.
                var chosen = cards[RandomManager.Range(0, cards.Count, RngId.Relics)]; var loaded = false;
                // The card's assets are queued on the loading screen. The coroutine waits for the
                // completion callback before it adds the card.
                LoadingScreen.AddTask(new LoadAdditionalCards(new List<CardData> { chosen }, true, LoadingScreen.DisplayStyle.Timer, () => loaded = true));
                yield return new WaitUntil(() => loaded);
                // The conscription upgrade is applied as a temporary upgrade to the added card.
                var added = new CardManager.AddCardUpgradingInfo { tempCardUpgrade = true, upgradeDatas = { upgrade } };
                m.GetCardManager().AddNewCardWithSpecialPlacement(chosen, CardPile.Deck, true, false, 0, 1, added);
                // busy is cleared in finally, so it is reset even when the coroutine stops early
                // or throws.
                NotifyRelicTriggered(m.GetRelicManager(), p.characterState);
            }
            finally { busy = false; }
        }
    }

    /// <summary>
    /// Makes damage piercing whenever its source relic maps to the InfusedMallet port. All other
    /// sources keep the game's own result.
    /// </summary>
    [HarmonyPatch(typeof(DamageHelper), "IsPiercingDamage")]
    internal static class DivineMalletPiercing
    {
        private static void Postfix(RelicState damageSourceRelic, ref bool __result)
        {
            if (DivineArtifacts.PortFor(damageSourceRelic?.GetRelicDataID()) == "InfusedMallet") __result = true;
        }
    }

    /// <summary>
    /// Narrows the stock ascend and descend damage relic effects for one registered relic. Other
    /// relics using these effect classes are not affected.
    /// </summary>
    [HarmonyPatch]
    internal static class DivineStairsEnemyOnly
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Both effect types are patched at their TestCharacterTriggerEffect method. The
            // postfix below runs after each one's own test.
            yield return AccessTools.Method(typeof(RelicEffectDamageEnemyOnAscend), "TestCharacterTriggerEffect");
            yield return AccessTools.Method(typeof(RelicEffectDamageEnemyOnDescend), "TestCharacterTriggerEffect");
        }
        private static void Postfix(RelicEffectBase __instance, CharacterTriggerRelicEffectParams relicEffectParams, ref bool __result)
        {
            // The result can only be narrowed: a test that already failed stays false, and a
            // passing one stays true only for characters on the Heroes team.
            if (DivineArtifacts.SourceFor(__instance.SourceRelicState?.GetRelicDataID()) == "269a6f43-9982-4683-ac39-1a862e481898")
                __result &= relicEffectParams.characterState?.GetTeamType() == Team.Type.Heroes;
        }
    }

    /// <summary>
    /// Builds relic data objects from catalog entries by writing their private fields through
    /// reflection. It also turns the built effects back into localized description text.
    /// </summary>
    internal static class DivineArtifactPorts
    {
        /// <summary>
        /// Looks up the field on the target's runtime type by name. A missing or misspelled field
        /// makes this call fail rather than silently skip.
        /// </summary>
        internal static void Set(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);
        /// <summary>
        /// Makes a ScriptableObject and replaces its null array and List fields with empty
        /// collections, so later reads find empty collections rather than null.
        /// </summary>
        internal static T New<T>() where T : ScriptableObject
        {
            var value = ScriptableObject.CreateInstance<T>();
            Collections(value);
            return value;
        }
        private static void Collections(object value)
        {
            // Walks from the runtime type up through base classes, stopping before
            // UnityEngine.Object. DeclaredOnly visits each field once at the class that declares
            // it. Null fields of any other type stay null.
            for (var type = value.GetType(); type != null && type != typeof(UnityEngine.Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(value) == null)
                    {
                        if (field.FieldType.IsArray) field.SetValue(value, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                        else if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>)) field.SetValue(value, Activator.CreateInstance(field.FieldType));
                    }
        }
        /// <summary>
        /// Fills in the effect class name, paramInt, source team, a None subtype, card type Any and
        /// the OnSpawned trigger. Ports then override only the fields they need.
        /// </summary>
        private static RelicEffectData Effect(string name, int amount = 0, Team.Type team = Team.Type.Monsters)
        {
            var data = new RelicEffectData(); Collections(data); Set(data, "relicEffectClassName", name); Set(data, "paramInt", amount);
            Set(data, "paramSourceTeam", team); Set(data, "paramCharacterSubtype", "SubtypesData_None"); Set(data, "paramCardType", CardType.Any);
            Set(data, "paramTrigger", CharacterTriggerData.Trigger.OnSpawned); return data;
        }
        /// <summary>
        /// The room argument goes into paramInt through Effect. The team is always Heroes. The
        /// effect carries one status stack, and paramBool takes the first flag.
        /// </summary>
        private static RelicEffectData Status(string name, string status, int count, int room = 0, bool first = false)
        {
            var data = Effect(name, room, Team.Type.Heroes); Set(data, "paramStatusEffects", new[] { new StatusEffectStackData { statusId = status, count = count } }); Set(data, "paramBool", first); return data;
        }
        /// <summary>
        /// Builds a unit-card statistic condition that passes at amount or more. perBattle switches
        /// the duration from campaign to battle and also sets trigger-count tracking.
        /// </summary>
        private static RelicEffectCondition Condition(CardStatistics.TrackedValueType tracked, int amount, bool perBattle = false)
        {
            var c = new RelicEffectCondition(); Set(c, "paramTrackedValue", tracked); Set(c, "paramCardType", CardStatistics.CardTypeTarget.Unit);
            Set(c, "paramEntryDuration", perBattle ? CardStatistics.EntryDuration.Battle : CardStatistics.EntryDuration.Campaign); Set(c, "paramTrackTriggerCount", perBattle);
            Set(c, "paramInt", amount); Set(c, "paramComparator", RelicEffectCondition.Comparator.GreaterEqual); Set(c, "allowMultipleTriggersPerDuration", false);
            Set(c, "paramSubtype", "SubtypesData_None"); return c;
        }
        /// <summary>
        /// Each upgrade is marked unique and carries one id. Attack, health, cost reduction and
        /// size default to zero.
        /// </summary>
        private static CardUpgradeData Upgrade(string id, int attack = 0, int health = 0, int cost = 0, int size = 0)
        {
            var u = New<CardUpgradeData>(); u.name = "DivineWarPortUpgrade"; Set(u,"id",id); Set(u,"bonusDamage",attack); Set(u,"bonusHP",health);
            Set(u,"costReduction",cost); Set(u,"bonusSize",size); Set(u,"isUnique",true); return u;
        }
        /// <summary>
        /// Builds a common-rarity relic whose id is entry.sourceId. The id argument only names the
        /// upgrade assets. Localization keys are left empty.
        /// </summary>
        internal static CollectableRelicData Create(DivineArtifactDefinition entry, string id)
        {
            var relic = New<CollectableRelicData>(); relic.name = entry.sourceAsset; Set(relic,"id",entry.sourceId); Set(relic,"rarity",CollectableRarity.Common);
            Set(relic,"nameKey",""); Set(relic,"descriptionKey",""); Set(relic,"relicActivatedKey","");
            // The order in which each case adds effects is part of its contract: Describe reads
            // parameters by index, for example PyrePackage expects attack, health, then armor at
            // positions 0, 1 and 2.
            var effects = new List<RelicEffectData>(); switch(entry.port) {
                case "GoldVault": effects.Add(Effect("RelicEffectCurrencyForPyreDamage",25)); break;
                case "CheatersHand": effects.Add(Effect("RelicEffectChangeStartingHandSize",1)); effects.Add(Effect("RelicEffectCardsFromHandToDeck")); break;
                case "UnitCost":
                    // Lowers the cost of monster cards by 1 through a mask filter, and sets the
                    // X-cost reduction to 1 as well.
                    var cost = Effect("RelicEffectAddTempUpgrade"); var costUpgrade=Upgrade(id+".upgrade.0",0,0,1,0); Set(costUpgrade,"xCostReduction",1);
                    var costMask=New<CardUpgradeMaskData>(); Set(costMask,"cardType",CardType.Monster); Set(costUpgrade,"filters",new List<CardUpgradeMaskData>{costMask}); Set(cost,"paramCardUpgradeData",costUpgrade); effects.Add(cost); break;
                case "Plating":
                    // Adds +5 health twice: once through the stock card-health effect for monster
                    // cards, and once through the custom DivineCardlessHealthEffect named by
                    // assembly-qualified type name.
                    var hp = Effect("RelicEffectModifyCardHealth",5); Set(hp,"paramCardType",CardType.Monster); effects.Add(hp); effects.Add(Effect(typeof(DivineCardlessHealthEffect).FullName+", DivineWar",5)); break;
                case "Grindstone":
                    var attack = Effect("RelicEffectModifyCardAttack",5); Set(attack,"paramCardType",CardType.Monster); effects.Add(attack); effects.Add(Effect(typeof(DivineCardlessAttackEffect).FullName+", DivineWar",5)); break;
                case "EnemyAttack": effects.Add(Effect("RelicEffectModifyCharacterAttackDamage",-1,Team.Type.Heroes)); break;
                case "HellBanner":
                    // Gives 3 energy when a unit spawns, under a campaign-long condition of at
                    // least 2 units killed by the pyre.
                    var banner=Effect("RelicEffectEnergyOnUnitSpawned",3); Set(banner,"effectConditions",new List<RelicEffectCondition>{Condition(CardStatistics.TrackedValueType.UnitsKilledByPyre,2)}); effects.Add(banner); break;
                case "IronCage": effects.Add(Status(typeof(DivineIronCageEffect).FullName+", DivineWar","dazed",2,0)); break;
                case "StunCoal": case "InfusedMallet":
                    // Both ports use a chance value of 50. InfusedMallet deals 10 damage to a
                    // random character, and StunCoal adds 1 dazed instead.
                    var chance=Effect("RelicEffectChanceAddEffectOnSpawn",entry.port=="InfusedMallet"?50:50,Team.Type.Heroes); var card=new CardEffectData(entry.port=="InfusedMallet"?"CardEffectDamage":"CardEffectAddStatusEffect",null,Team.Type.Heroes,entry.port=="InfusedMallet"?null:new StatusEffectStackData{statusId="dazed",count=1});
                    Set(card,"targetMode",TargetMode.RandomCharacter); Set(card,"paramInt",entry.port=="InfusedMallet"?10:0); Set(chance,"paramCardEffects",new List<CardEffectData>{card}); effects.Add(chance); break;
                // Adds two room-entry status effects, one dazed and one melee weakness, each with
                // room 0 and the first flag set.
                case "CarelessLoader": effects.Add(Status("RelicEffectAddStatusEffectOnEnterRoomIndex","dazed",1,0,true)); effects.Add(Status("RelicEffectAddStatusEffectOnEnterRoomIndex","melee weakness",1,0,true)); break;
                case "ImprovedFirebox": effects.Add(Effect("RelicEffectModifyEnergyStartOfCombat",7)); Set(relic,"disallowInDeploymentPhase",true); break;
                case "Conscription":
                    // The condition counts at least 1 pyre kill per battle and does not allow
                    // repeat triggers. The upgrade gives +10 attack, +10 health, cost -1 and size
                    // -1.
                    var conscription=Effect(typeof(DivineConscriptEffect).FullName+", DivineWar",1); Set(conscription,"effectConditions",new List<RelicEffectCondition>{Condition(CardStatistics.TrackedValueType.UnitsKilledByPyre,1,true)});
                    Set(conscription,"paramCardUpgradeData",Upgrade(id+".upgrade.0",10,10,1,-1)); effects.Add(conscription); break;
                case "StewardPrototype":
                    var prototype=Effect(typeof(DivineStewardPrototypeEffect).FullName+", DivineWar"); var prototypeUpgrade=Upgrade(id+".upgrade.0",5,5,0,0);
                    // The steward upgrade applies only to monster cards with the TrainSteward
                    // subtype, and adds 2 damage shield and 1 multistrike on top of +5/+5.
                    var mask=New<CardUpgradeMaskData>(); Set(mask,"cardType",CardType.Monster); Set(mask,"requiredSubtypes",new List<string>{"SubtypesData_TrainSteward"}); Set(prototypeUpgrade,"filters",new List<CardUpgradeMaskData>{mask});
                    Set(prototypeUpgrade,"statusEffectUpgrades",new List<StatusEffectStackData>{new StatusEffectStackData{statusId="damage shield",count=2},new StatusEffectStackData{statusId="multistrike",count=1}});
                    Set(prototype,"paramCardUpgradeData",prototypeUpgrade); Set(prototype,"paramBool",true); effects.Add(prototype); break;
                case "PyrePackage":
                    effects.Add(Effect("RelicEffectIncreasePyreAttackFlat",15)); effects.Add(Effect("RelicEffectIncreasePyreHealthFlat",40));
                    // The armor stack is aimed at Monsters-team spawns of the Pyre subtype rather
                    // than the Heroes default that Status sets.
                    var shield=Status("RelicEffectAddStatusEffectOnSpawn","armor",15); Set(shield,"paramSourceTeam",Team.Type.Monsters); Set(shield,"paramCharacterSubtype","SubtypesData_Pyre"); effects.Add(shield); break;
                case "LightGift": effects.Add(Status(typeof(DivineLightGiftEffect).FullName+", DivineWar","dazed",1)); break;
                // An unrecognized port throws, so a catalog typo shows up as an error instead of a
                // relic with no effects.
                default: throw new InvalidDataException("Unknown versioned MT1 artifact port: "+entry.port);
            }
            Set(relic,"effects",effects);
            // The icon is loaded from assets/Mt1Artifacts under the plugin directory, using the
            // asset's file name with .png added. If the file is missing, the relic simply has no
            // icon.
            var icon=Path.Combine(DivineArtifacts.DirectoryPath,"assets","Mt1Artifacts",Path.GetFileName(entry.sourceAsset)+".png");
            if (File.Exists(icon))
            {
                // The 2x2 texture is only a placeholder: LoadImage resizes it to the PNG's size.
                // One centered sprite is used for both icon fields.
                var texture=new Texture2D(2,2,TextureFormat.RGBA32,false); ImageConversion.LoadImage(texture,File.ReadAllBytes(icon));
                var sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f)); Set(relic,"icon",sprite); Set(relic,"iconSmall",sprite);
            }
            return relic;
        }
        /// <summary>
        /// Reads numbers back from the effects Create built and fills them into the port's
        /// localized template, so the text follows any change to the numbers there.
        /// </summary>
        internal static string Describe(string port, List<RelicEffectData> e, string language)
        {
            switch (port) {
                case "UnitCost": return DivineText.FormatForLanguage("artifact.port.UnitCost",language,U().GetCostReduction());
                case "GoldVault": return DivineText.FormatForLanguage("artifact.port.GoldVault",language,P());
                case "CheatersHand": return DivineText.FormatForLanguage("artifact.port.CheatersHand",language,P());
                case "Plating": return DivineText.FormatForLanguage("artifact.port.Plating",language,P());
                case "Grindstone": return DivineText.FormatForLanguage("artifact.port.Grindstone",language,P());
                case "EnemyAttack": return DivineText.FormatForLanguage("artifact.port.EnemyAttack",language,P());
                // HellBanner takes the kill threshold from the first condition's private paramInt,
                // then the energy amount.
                case "HellBanner": return DivineText.FormatForLanguage("artifact.port.HellBanner",language,AccessTools.Field(typeof(RelicEffectCondition),"paramInt").GetValue(e[0].GetEffectConditions()[0]),P());
                case "IronCage": return DivineText.FormatForLanguage("artifact.port.IronCage",language,S());
                case "InfusedMallet": return DivineText.FormatForLanguage("artifact.port.InfusedMallet",language,P(),e[0].GetParamCardEffectData()[0].GetParamInt());
                case "StunCoal": return DivineText.FormatForLanguage("artifact.port.StunCoal",language,P(),e[0].GetParamCardEffectData()[0].GetParamStatusEffectStackData()[0].count);
                case "CarelessLoader": return DivineText.FormatForLanguage("artifact.port.CarelessLoader",language,S(n:0),S(n:1));
                case "ImprovedFirebox": return DivineText.FormatForLanguage("artifact.port.ImprovedFirebox",language,P());
                case "Conscription": return DivineText.FormatForLanguage("artifact.port.Conscription",language,U().GetBonusDamage(),U().GetBonusHP(),U().GetCostReduction(),U().GetBonusSize());
                // Single throws if the upgrade does not hold exactly one damage shield entry and
                // exactly one multistrike entry.
                case "StewardPrototype": return DivineText.FormatForLanguage("artifact.port.StewardPrototype",language,U().GetBonusDamage(),U().GetBonusHP(),U().GetStatusEffectUpgrades().Single(x=>x.statusId=="damage shield").count,U().GetStatusEffectUpgrades().Single(x=>x.statusId=="multistrike").count);
                case "PyrePackage": return DivineText.FormatForLanguage("artifact.port.PyrePackage",language,P(),P(n:1),S(n:2));
                case "LightGift": return DivineText.FormatForLanguage("artifact.port.LightGift",language,S());
                default: throw new InvalidDataException("Unknown port description.");
            }
            // P reads paramInt, S reads the count of the first status stack, and U reads the first
            // effect's upgrade. Each takes an index into the effect list.
            int P(int n=0)=>e[n].GetParamInt(); int S(int n=0)=>e[n].GetParamStatusEffects()[0].count; CardUpgradeData U()=>e[0].GetParamCardUpgradeData();
        }
    }

    /// <summary>
    /// Publishes built relics into each AllGameData's relic list once that data and localization
    /// are ready, and tracks progress per data instance.
    /// </summary>
    internal static class DivineArtifactRegistry
    {
        private sealed class Registration
        {
            /// <summary>
            /// Building blocks re-entrant calls. Ready ends all work after a complete pass.
            /// ReportedFailure limits error logging to one message per data instance.
            /// </summary>
            internal bool Building, Ready, ReportedFailure;
            internal readonly List<CollectableRelicData> Published = new List<CollectableRelicData>();
        }
        /// <summary>
        /// The weak table ties each registration to its AllGameData without keeping that data
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<AllGameData,Registration> Registrations=new ConditionalWeakTable<AllGameData,Registration>();

        internal static void Ensure(AllGameData all)
        {
            if (all == null) return;
            // A nested call that reaches Ensure while this data is still building returns at once
            // here instead of recursing.
            var r = Registrations.GetValue(all, _ => new Registration());
            if (r.Building || r.Ready) return;
            r.Building = true; try {
                // Stops without setting Ready when the list is missing, holds only divine relics,
                // or localization has no sources or languages. The next getter call then tries
                // again. finally still clears Building.
                var list = Plugin.Field<List<CollectableRelicData>>(all, "collectableRelicDatas"); if (list==null || !list.Any(x=>x!=null && !DivineArtifactPolicy.IsDivine(x.GetID())) || LocalizationManager.Sources.Count==0 || LocalizationUtil.GetMainLanguageSource().mLanguages.Count==0) return;
                // The id set is taken once before the loop, so it holds whatever the list
                // contained before this pass, divine entries included.
                var vanillaIds=new HashSet<string>(list.Where(x=>x!=null).Select(x=>x.GetID()));
                bool ready = true;
                foreach (var entry in DivineArtifacts.Catalog.Where(e=>e.enabled))
                {
                    // Entries published on an earlier partial pass are skipped, so a retry only
                    // handles what is still missing.
                    var id = DivineArtifacts.Id(entry); if (r.Published.Any(x=>x.GetID()==id)) continue;
                    // An entry without a port refers to an existing game relic. Until that relic's
                    // id is in the list, the pass is marked incomplete.
                    if (string.IsNullOrEmpty(entry.port) && !vanillaIds.Contains(entry.sourceId)) { ready=false; continue; }
                    var relic = DivineArtifacts.Resolve(all,id); if (relic==null) { ready=false; continue; }
                    // The list check stops duplicates when the relic is already present, but the
                    // relic is still recorded as published.
                    if (!list.Any(x=>x!=null && x.GetID()==id)) list.Add(relic);
                    r.Published.Add(relic);
                }
                // An exception in the loop skips this line, so Ready stays false and the next call
                // resumes with the relics published so far.
                r.Ready = ready; if (ready) Plugin.Log("Published "+r.Published.Count+" divine artifacts to native metadata catalogs; reward pools unchanged.");
            }
            catch (Exception exception) { if (!r.ReportedFailure) { r.ReportedFailure=true; Plugin.Error(exception); } }
            finally { r.Building=false; }
        }
        /// <summary>
        /// Returns a copy of the given list with published relics appended. When all is null, the
        /// given list itself is returned.
        /// </summary>
        internal static List<CollectableRelicData> Accessible(AllGameData all, List<CollectableRelicData> original)
        {
            if (all==null) return original; Ensure(all);
            var result = new List<CollectableRelicData>(original);
            var seen = new HashSet<string>(result.Where(r=>r!=null).Select(r=>r.GetID()));
            // Published relics whose id is already in the copy are skipped, so no id is added
            // twice.
            foreach (var relic in Registrations.GetValue(all,_=>new Registration()).Published) if (seen.Add(relic.GetID())) result.Add(relic);
            return result;
        }
    }

    /// <summary>
    /// Runs registration after each call to the game's relic data getter.
    /// </summary>
    [HarmonyPatch(typeof(AllGameData), "GetAllCollectableRelicData")]
    internal static class RegisterDivineArtifactCatalog
    {
        private static void Postfix(AllGameData __instance) => DivineArtifactRegistry.Ensure(__instance);
    }

    /// <summary>
    /// Runs registration after the data-lists getter as well, so either access path publishes the
    /// relics.
    /// </summary>
    [HarmonyPatch(typeof(AllGameData), "GetDataLists")]
    internal static class RegisterDivineArtifactSearch
    {
        private static void Postfix(AllGameData __instance) => DivineArtifactRegistry.Ensure(__instance);
    }
}
