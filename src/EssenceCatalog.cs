/*
 * Builds and queries a table of essence definitions keyed by card id plus character id.
 * LoadAdjacentConfig reads three JSON-with-comments files from a config folder next to the
 * assembly, in a fixed order where later files may replace earlier entries. Resolve picks a
 * definition for a monster card. Characters missing from the embedded official id list go to
 * external providers first. Otherwise it tries a stored entry, then for official characters any
 * entry with the same character id, and finally a definition computed from the character's stats.
 * The subtype helpers decide which subtypes a definition passes on.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
using I2.Loc.SimpleJSON;
using System.Reflection;

namespace DivineWar
{
    internal sealed class EssenceCatalog
    {
        internal int Count => entries.Count;
        /// <summary>
        /// Keys are built by Key as "cardId|characterId" and compared case-sensitively.
        /// </summary>
        private readonly Dictionary<string, EssenceDefinition> entries = new Dictionary<string, EssenceDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// The embedded id list is read once, on the first IsOfficialCharacter call. Splitting on
        /// both CR and LF with empty entries removed means CRLF line endings yield no blank ids.
        /// Matching ignores case, unlike the entries table.
        /// </summary>
        private static readonly Lazy<HashSet<string>> OfficialCharacters = new Lazy<HashSet<string>>(() =>
        {
            using (Stream stream = typeof(EssenceCatalog).Assembly.GetManifestResourceStream(
                "DivineWar.official-character-ids.txt"))
            using (StreamReader reader = new StreamReader(stream))
                return new HashSet<string>(reader.ReadToEnd().Split(
                    new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        });
        internal static bool IsOfficialCharacter(string characterId)
        {
            return OfficialCharacters.Value.Contains(characterId);
        }
        /// <summary>
        /// Order matters: the generated file loads with overwrite off, so duplicates inside it
        /// throw. The reviewed file and then the overrides file replace entries with the same key,
        /// so overrides win.
        /// </summary>
        internal void LoadAdjacentConfig()
        {
            string configDir=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"config");
            LoadFile(Path.Combine(configDir,"essences.generated.jsonc"),false);
            LoadFile(Path.Combine(configDir,"essences.reviewed.jsonc"),true);
            LoadFile(Path.Combine(configDir,"essences.overrides.json"),true);
            Plugin.Log("Loaded "+entries.Count+" essence definitions.");
        }
        private void LoadFile(string path,bool overwrite)
        {
            // A missing file is logged and skipped, so with no files at all the catalog stays
            // empty and Resolve always falls back.
            if(!File.Exists(path)){Plugin.Log("No essence catalog at "+path+"; dynamic fallback remains available.");return;}
            JSONNode root=JSON.Parse(StripJsonComments(File.ReadAllText(path)));
            JSONArray entryNodes=root?["entries"]?.AsArray;
            // The whole file is rejected before any of its entries are added, but entries from
            // files loaded earlier remain.
            if(root?.AsObject==null||root["schema"].Value!="divine-essence-1"||entryNodes==null)throw new InvalidDataException("Unsupported Divine War essence catalog schema.");
            Plugin.Log("Essence catalog "+path+": "+entryNodes.Count+" entries.");
            foreach(JSONNode node in entryNodes.Childs)
            {
                if(node?.AsObject==null)throw new InvalidDataException("Invalid essence entry in "+path);
                // nativeMechanics is true unless the field's text is exactly "false", unlike the
                // other flags, which go through AsBool.
                EssenceDefinition entry=new EssenceDefinition{cardId=node["cardId"].Value,characterId=node["characterId"].Value,sourceDigest=node["sourceDigest"].Value,definitionVersion=node["definitionVersion"].AsInt,origin=node["origin"].Value,reviewed=node["reviewed"].AsBool,bonusAttack=node["bonusAttack"].AsInt,bonusHealth=node["bonusHealth"].AsInt,bonusSize=node["bonusSize"].AsInt,costChange=node["costChange"].AsInt,mechanicText=node["mechanicText"].Value,cardText=node["cardText"].Value,notes=node["notes"].Value,nativeMechanics=node["nativeMechanics"].Value!="false",sourceAbility=node["sourceAbility"].AsBool,abilityTemplateId=node["abilityTemplateId"].Value,replaceAbility=node["replaceAbility"].AsBool,abilityName=node["abilityName"].Value,abilityText=node["abilityText"].Value};
                // An abilityEffects array takes precedence. A single abilityEffect object becomes
                // a one-item list, and neither gives an empty list. roomModifierParamInt stays
                // null when its text is empty. Every list gets a non-null default so callers can
                // iterate without checks.
                entry.abilityEffects=node["abilityEffects"].AsArray?.Childs.Select(EssenceEffectSpec.Parse).ToList()??(node["abilityEffect"].AsObject!=null?new List<EssenceEffectSpec>{EssenceEffectSpec.Parse(node["abilityEffect"])}:new List<EssenceEffectSpec>());entry.sourceGraft=node["sourceGraft"].AsBool;entry.requiresEmptyGraft=node["requiresEmptyGraft"].AsBool;entry.inheritDonorPermanentStats=node["inheritDonorPermanentStats"].AsBool;entry.statusEffects=node["statusEffects"].AsArray?.Childs.Select(item=>new EssenceStatusSpec{id=item["id"].Value,count=item["count"].AsInt}).ToList()??new List<EssenceStatusSpec>();entry.triggers=node["triggers"].AsArray?.Childs.Select(item=>EssenceTriggerSpec.Parse(item)).ToList()??new List<EssenceTriggerSpec>();entry.roomModifiers=node["roomModifiers"].AsArray?.Childs.Select(item=>item.AsInt).ToList()??new List<int>();entry.roomModifierParamInt=string.IsNullOrEmpty(node["roomModifierParamInt"].Value)?(int?)null:node["roomModifierParamInt"].AsInt;entry.sourceCardTraits=node["sourceCardTraits"].AsArray?.Childs.Select(item=>item.AsInt).ToList()??new List<int>();entry.traitNames=node["traitNames"].AsArray?.Childs.Select(item=>item.Value).ToList()??new List<string>();entry.grantsBanner=node["grantsBanner"].AsBool;entry.addedSubtypes=node["addedSubtypes"].AsArray?.Childs.Select(item=>item.Value).ToList()??new List<string>();
                // An invalid entry throws mid-loop, so entries from this file that were already
                // stored stay in the table.
                if(entry==null||string.IsNullOrEmpty(entry.cardId)||string.IsNullOrEmpty(entry.characterId)||entry.bonusSize<0)throw new InvalidDataException("Invalid essence entry in "+path);
                string key=Key(entry.cardId,entry.characterId);
                // With overwrite on, a repeated key silently replaces the stored definition.
                if(this.entries.ContainsKey(key)&&!overwrite)throw new InvalidDataException("Duplicate essence entry: "+key);
                entry.addedSubtypes=entry.addedSubtypes??new List<string>();
                this.entries[key]=entry;
            }
        }
        private static string StripJsonComments(string input)
        {
            StringBuilder output=new StringBuilder(input.Length); bool inString=false, escaped=false;
            for(int index=0;index<input.Length;index++) { char current=input[index];
                if(inString){output.Append(current);if(escaped)escaped=false;else if(current=='\\')escaped=true;else if(current=='"')inString=false;continue;}
                if(current=='"'){inString=true;output.Append(current);continue;}
                // A line comment is skipped up to the newline, which is appended here; the loop's
                // increment then steps past the original newline, keeping line structure.
                if(current=='/'&&index+1<input.Length&&input[index+1]=='/'){while(index<input.Length&&input[index]!='\n')index++;output.Append('\n');continue;}
                // The scan stops on "*", and index++ plus the loop increment move past the closing
                // "/". An unterminated block comment swallows the rest of the input.
                if(current=='/'&&index+1<input.Length&&input[index+1]=='*'){index+=2;while(index+1<input.Length&&!(input[index]=='*'&&input[index+1]=='/'))index++;index++;continue;}
                output.Append(current);
            }
            return output.ToString();
        }
        /// <summary>
        /// Returns null for a null card, a non-monster card, a champion card, or a card with no
        /// spawn character.
        /// </summary>
        internal EssenceDefinition Resolve(CardState card)
        {
            if(card==null||!card.IsMonsterCard()||card.IsChampionCard())return null;
            CharacterData character=card.GetSpawnCharacterData();
            if(character==null)return null;
            string key=Key(card.GetCardDataID(),character.GetID());
            bool official=IsOfficialCharacter(character.GetID());
            if(!official) {
                ExternalEssenceResult external=ExternalEssenceProviders.Query(character,card);
                // For non-official characters every path in this branch returns, so stored catalog
                // entries are consulted only for official characters.
                if(external.Status==ExternalEssenceStatus.NoDefinition) return GenerateFallback(card,character);
                {
                    string unavailable=ExternalEssenceUpgrade.Unavailable(external);
                    // The definition carries only the reason, with no card or character id.
                    if(unavailable!=null) return new EssenceDefinition{unavailableReason=unavailable};
                    CardUpgradeData upgrade=external.Upgrade;
                    var upgradeSubtypes=character.GetSubtypes();
                    // Stats come from the upgrade, and costChange is the negated reduction, so a
                    // reduction of 1 gives -1. Banner status comes from the BannerUnit subtype
                    // key.
                    return new EssenceDefinition{cardId=card.GetCardDataID(),characterId=character.GetID(),externalSource=new ExternalEssenceSource("tch.mt2.divinewar.conductoradapter",character.GetID(),external.UpgradeId),externalUpgrade=upgrade,nativeMechanics=false,bonusAttack=upgrade.GetBonusDamage(),bonusHealth=upgrade.GetBonusHP(),bonusSize=upgrade.GetBonusSize(),costChange=-upgrade.GetCostReduction(),grantsBanner=upgradeSubtypes.Any(s=>s.Key=="SubtypesData_BannerUnit"),addedSubtypes=TransferableConductorSubtypes(upgradeSubtypes).Select(s=>s.Key).Distinct().ToList()};
                }
            }
            if(entries.TryGetValue(key,out EssenceDefinition definition))return definition;
            if(official)
            {
                // Matches on character id regardless of card id. When several entries share a
                // character, the one returned follows dictionary enumeration order.
                EssenceDefinition sameCharacter=entries.Values.FirstOrDefault(entry=>entry.characterId==character.GetID());
                if(sameCharacter!=null)return sameCharacter;
            }
            return GenerateFallback(card,character);
        }
        internal EssenceDefinition Find(string cardId,string characterId)
        {
            entries.TryGetValue(Key(cardId,characterId),out EssenceDefinition found);return found;
        }
        /// <summary>
        /// For example, take size 2, attack 10, health 20, a default ratio of 0.5, a penalty of
        /// 0.1, a minimum of 0.2 and 2 mechanics. The ratio is max(0.2, 0.3) = 0.3, giving 3 attack
        /// and 6 health.
        /// </summary>
        private static EssenceDefinition GenerateFallback(CardState card,CharacterData character)
        {
            int attack=Math.Max(0,character.GetAttackDamage()),health=Math.Max(0,character.GetHealth()),size=character.GetSize();
            CardData sourceCard=GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSaveManager()?.GetAllGameData()?.FindCardData(card.GetCardDataID());
            // Counts status effects, character triggers, room modifiers and one for a unit
            // ability. Traits and triggers of the source card are added only when the card data is
            // found.
            int mechanics=(character.GetStartingStatusEffects()?.Count()??0)+character.GetTriggers().Count()+character.GetRoomModifiersData().Count()+(character.GetUnitAbilityCardData()!=null?1:0)
                +(sourceCard?.GetTraits()?.Count()??0)+(sourceCard?.GetCardTriggers()?.Count()??0)+(sourceCard?.GetEffectTriggers()?.Count()??0);
            double defaultRatio=size<=1?Plugin.Settings.essenceOneSizeStatRatio:Plugin.Settings.essenceDefaultStatRatio;
            double statRatio=Math.Max(Plugin.Settings.essenceMinimumStatRatio,defaultRatio-mechanics*Plugin.Settings.essenceMechanicStatPenalty);
            // Banker's rounding: 2.5 becomes 2 and 3.5 becomes 4.
            int generatedAttack=Math.Max(0,(int)Math.Round(attack*statRatio,MidpointRounding.ToEven));
            int generatedHealth=Math.Max(0,(int)Math.Round(health*statRatio,MidpointRounding.ToEven));
            // Ensures the essence grants at least something when both scaled stats round to zero.
            if(generatedAttack==0&&generatedHealth==0)generatedHealth=5;
            var subtypes=character.GetSubtypes();
            // Bonus size is 0 below size 3, 1 at size 3, and 2 above it.
            return new EssenceDefinition{cardId=card.GetCardDataID(),characterId=character.GetID(),sourceDigest="runtime-stats-v1:"+attack+":"+health+":"+string.Join(",",subtypes.Select(s=>s.Key)),definitionVersion=1,origin="generated_runtime",bonusAttack=generatedAttack,bonusHealth=generatedHealth,bonusSize=size>=3?(size==3?1:2):0,grantsBanner=subtypes.Any(s=>s.Key=="SubtypesData_BannerUnit"),addedSubtypes=TransferableSubtypes(character)};
        }
        private static List<string> TransferableSubtypes(CharacterData character)
        {
            return character.GetSubtypes().Select(s=>s.Key).Where(IsTransferableSubtype).Distinct().ToList();
        }
        internal static bool IsCustomSubtypeKey(string key)
        {
            // Custom means any non-blank key outside the "SubtypesData_" namespace.
            return !string.IsNullOrWhiteSpace(key)&&!key.StartsWith("SubtypesData_",StringComparison.Ordinal);
        }
        internal static IEnumerable<SubtypeData> TransferableConductorSubtypes(IEnumerable<SubtypeData> subtypes)
        {
            // Drops null, none, champion, pyre and treasure-collector subtypes, then keeps custom
            // keys and built-in keys that pass IsTransferableSubtype.
            return subtypes.Where(subtype=>subtype!=null&&!subtype.IsNone&&!subtype.IsChampion&&!subtype.IsPyre&&!subtype.IsTreasureCollector&&(IsCustomSubtypeKey(subtype.Key)||IsTransferableSubtype(subtype.Key)));
        }
        private static bool IsTransferableSubtype(string key)
        {
            // A built-in key containing any listed fragment, case-insensitively, is rejected; for
            // example "SubtypesData_BannerUnit" is excluded, since banner status travels through
            // grantsBanner instead.
            return key!=null&&key.StartsWith("SubtypesData_",StringComparison.Ordinal)&&key!="SubtypesData_None"
                &&!new[]{"BannerUnit","Champion","Boss","Pyre","Treasure","Collector"}.Any(part=>key.IndexOf(part,StringComparison.OrdinalIgnoreCase)>=0);
        }
        private static string Key(string cardId,string characterId){return cardId+"|"+characterId;}
    }
}
