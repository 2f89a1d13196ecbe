/*
 * Turns JSON nodes into essence effect and trigger specs, in which absent or empty keys become
 * null or empty lists. It also defines three card effects. One grants a unit attack and health
 * and, for a non-clone outside preview mode, copies the same bonus onto the card that spawned it.
 * One converts status stacks into attack, and one grafts random equipment. Harmony hooks keep the
 * card being filtered in a thread-static slot so that CharacterData.GetSubtypes can add fused
 * subtypes for that card's own character. Description text is rewritten with sprite tags and a
 * standard healing wording. A toggle controller on deck, draft and compendium screens flips an
 * essence view and re-renders the cards under it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using I2.Loc;
using I2.Loc.SimpleJSON;
using UnityEngine;

namespace DivineWar
{
    /// <summary>
    /// Flat, nullable view of one effect entry. Nullable fields let callers tell a key that was
    /// missing or empty apart from an explicit zero or false.
    /// </summary>
    internal sealed class EssenceEffectSpec
    {
        internal int index;
        internal string effect;
        internal int? targetMode;
        internal int? team;
        internal int? amount;
        internal int? additionalAmount;
        internal float? multiplier;
        internal string status;
        internal int? statusCount;
        internal int? upgradeAttack;
        internal int? upgradeHealth;
        internal string upgradeStatus;
        internal int? upgradeStatusCount;
        internal string characterId;
        internal string cardId;
        internal string upgradeId;
        internal bool? paramBool;
        /// <summary>
        /// Both list fields start empty, so a spec made by Parse never holds a null list, even when
        /// the JSON has no array.
        /// </summary>
        internal List<EssenceStatusSpec> statuses = new List<EssenceStatusSpec>();
        internal List<string> poolCardIds = new List<string>();

        /// <summary>
        /// Every optional numeric or boolean key goes through an empty-value check, so for example
        /// "amount":"" or a missing amount yields null rather than 0. Index is read without that
        /// check and is never null. String fields keep the raw Value, so absence shows up as
        /// whatever Value returns, not null.
        /// </summary>
        internal static EssenceEffectSpec Parse(JSONNode node)
        {
            return new EssenceEffectSpec
            {
                index = node["index"].AsInt,
                effect = node["effect"].Value,
                targetMode = OptionalInt(node, "targetMode"),
                team = OptionalInt(node, "team"),
                amount = OptionalInt(node, "amount"),
                additionalAmount = OptionalInt(node, "additionalAmount"),
                multiplier = string.IsNullOrEmpty(node["multiplier"].Value)
                    ? (float?)null
                    : node["multiplier"].AsFloat,
                status = node["status"].Value,
                statusCount = OptionalInt(node, "statusCount"),
                statuses = (node["statuses"].AsArray?.Childs.Select(item => new EssenceStatusSpec
                {
                    id = item["id"].Value,
                    count = item["count"].AsInt
                }).ToList() ?? new List<EssenceStatusSpec>()),
                upgradeAttack = OptionalInt(node, "upgradeAttack"),
                upgradeHealth = OptionalInt(node, "upgradeHealth"),
                upgradeStatus = node["upgradeStatus"].Value,
                upgradeStatusCount = OptionalInt(node, "upgradeStatusCount"),
                characterId = node["characterId"].Value,
                cardId = node["cardId"].Value,
                upgradeId = node["upgradeId"].Value,
                poolCardIds = node["poolCardIds"].AsArray?.Childs.Select(item => item.Value).ToList()
                    ?? new List<string>(),
                paramBool = string.IsNullOrEmpty(node["paramBool"].Value)
                    ? (bool?)null
                    : node["paramBool"].AsBool
            };
        }

        /// <summary>
        /// Reads key twice: once to test for an empty value, then again for the integer conversion.
        /// An empty value returns null instead of letting AsInt produce a number.
        /// </summary>
        private static int? OptionalInt(JSONNode node, string key)
        {
            return string.IsNullOrEmpty(node[key].Value) ? (int?)null : node[key].AsInt;
        }
    }

    /// <summary>
    /// Groups a trigger with the effects it runs. The nullable header fields follow the same
    /// empty-means-null rule as the effect spec.
    /// </summary>
    internal sealed class EssenceTriggerSpec
    {
        internal int? sourceIndex;
        internal int? sourceAbilityEffect;
        internal int? trigger;
        internal List<int> keepEffects = new List<int>();
        internal List<EssenceEffectSpec> effects = new List<EssenceEffectSpec>();

        internal static EssenceTriggerSpec Parse(JSONNode node)
        {
            EssenceTriggerSpec spec = new EssenceTriggerSpec();
            spec.sourceIndex = string.IsNullOrEmpty(node["sourceIndex"].Value)
                ? (int?)null : node["sourceIndex"].AsInt;
            spec.sourceAbilityEffect = string.IsNullOrEmpty(node["sourceAbilityEffect"].Value)
                ? (int?)null : node["sourceAbilityEffect"].AsInt;
            spec.trigger = string.IsNullOrEmpty(node["trigger"].Value)
                ? (int?)null : node["trigger"].AsInt;
            // Missing arrays become empty lists, so callers can iterate keepEffects and effects
            // without null checks.
            spec.keepEffects = node["keepEffects"].AsArray?.Childs.Select(item => item.AsInt).ToList()
                ?? new List<int>();
            // Each child node is parsed independently through EssenceEffectSpec.Parse, and the
            // list keeps the JSON order.
            spec.effects = node["effects"].AsArray?.Childs.Select(EssenceEffectSpec.Parse).ToList()
                ?? new List<EssenceEffectSpec>();
            return spec;
        }
    }

    public sealed class EssencePostCombatStatsEffect : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions()
        {
            return new PropDescriptions();
        }

        /// <summary>
        /// Uses the self target when present, otherwise the character that triggered the card. The
        /// effect's main int parameter is the attack bonus and the additional int is the health
        /// bonus.
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState effect, CardEffectParams parameters,
            ICoreGameManagers managers, ISystemManagers systems)
        {
            return ApplyBattleStats(
                parameters.selfTarget ?? parameters.cardTriggeredCharacter,
                effect.GetParamInt(),
                effect.GetAdditionalParamInt(),
                managers.GetSaveManager());
        }

        /// <summary>
        /// Shared by other effects in this file. The bonus is first applied to the live unit. It is
        /// mirrored into the spawning card's temporary modifiers only when the unit is real (not
        /// preview, not a clone) and still carries the card's own spawn character data. Each stat
        /// is applied only when positive: attack 3 with health -2 buffs damage by 3, skips HP, then
        /// adds 3 additional damage to the card.
        /// </summary>
        internal static IEnumerator ApplyBattleStats(CharacterState unit, int attack, int health,
            SaveManager save)
        {
            // Dead or missing units, and calls where neither stat is positive, end the coroutine
            // before anything is touched.
            if (unit == null || !unit.IsAlive || (attack <= 0 && health <= 0))
            {
                yield break;
            }
            if (attack > 0)
            {
                unit.BuffDamage(attack, null, false);
            }
            if (health > 0)
            {
                // Yielding the HP buff lets that coroutine finish before the card modifiers are
                // written.
                yield return unit.BuffMaxHP(health, false, null, true);
            }
            if (save.PreviewMode || unit.GetIsClone())
            {
                yield break;
            }
            CardState card = unit.GetSpawnerCard();
            // A unit whose source character differs from the card's spawn character, such as a
            // transformed unit, is skipped. Otherwise its bonus would land on an unrelated card.
            if (card == null || unit.GetSourceCharacterData() != card.GetSpawnCharacterData())
            {
                yield break;
            }
            CardStateModifiers modifiers = card.GetTemporaryCardStateModifiers();
            if (attack > 0)
            {
                modifiers.IncrementAdditionalDamage(attack);
            }
            if (health > 0)
            {
                modifiers.IncrementAdditionalHP(health);
            }
            // Refreshes the card text so the stored bonus shows up on the card.
            card.UpdateCardBodyText(null);
        }
    }

    public sealed class EssencePyregelGrowthEffect : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions()
        {
            return new PropDescriptions();
        }

        /// <summary>
        /// Counts stacks across every room, not just the unit's own, so the attack bonus can come
        /// from anywhere on the board.
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState effect, CardEffectParams parameters,
            ICoreGameManagers managers, ISystemManagers systems)
        {
            CharacterState unit = parameters.selfTarget ?? parameters.cardTriggeredCharacter;
            if (unit == null || !unit.IsAlive)
            {
                yield break;
            }
            RoomManager rooms = managers.GetRoomManager();
            int total = 0;
            for (int location = 0; location < rooms.GetNumRooms(); location++)
            {
                RoomState room = rooms.GetRoom(location);
                if (room == null)
                {
                    continue;
                }
                // Only characters on the Monsters team are searched. The acting unit is counted
                // too if it carries the status.
                room.GetCharactersWithStatus(Team.Type.Monsters, "pyregel", out List<CharacterState> matches);
                foreach (CharacterState match in matches)
                {
                    total += match.GetStatusEffectStacks("pyregel");
                }
            }
            // Stacks become attack only, with health fixed at 0. For example, two matching
            // monsters with 2 and 3 stacks give +5 attack. A total of 0 makes ApplyBattleStats do
            // nothing.
            yield return EssencePostCombatStatsEffect.ApplyBattleStats(unit, total, 0,
                managers.GetSaveManager());
        }
    }

    public sealed class EssenceRandomGraftEffect : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions()
        {
            return new PropDescriptions();
        }

        public override IEnumerator ApplyEffect(CardEffectState effect, CardEffectParams parameters,
            ICoreGameManagers managers, ISystemManagers systems)
        {
            CharacterState unit = parameters.selfTarget ?? parameters.cardTriggeredCharacter;
            CardState host = unit?.GetSpawnerCard();
            CardPool pool = effect.GetParamCardPool();
            // The graft is skipped when the pool is empty or the host card already has grafted
            // equipment, either through its modifiers or through its spawn character data. This
            // keeps a second graft from being stacked on.
            if (unit == null || host == null || pool == null || pool.GetNumCards() == 0 ||
                host.GetCardStateModifiers().GraftedEquipmentCardState != null ||
                host.GetSpawnCharacterData()?.GetGraftedEquipment() != null)
            {
                yield break;
            }
            // The index is drawn with the battle RNG stream, so the choice comes from the battle's
            // random sequence rather than a fresh source.
            CardData data = pool.GetCardAtIndex(RandomManager.Range(0, pool.GetNumCards(), RngId.Battle));
            SaveManager save = managers.GetSaveManager();
            CardState grafted = new CardState(data, save, true, false);
            // The storage index returned by the save manager is what the host's modifiers record.
            // The card must be registered before GraftEquipment can refer to it.
            int storageIndex = save.AddGraftedCardState(grafted);
            host.GetCardStateModifiers().GraftEquipment(storageIndex, save);
            CardTraitData graftedTrait = new CardTraitData();
            graftedTrait.Setup("CardTraitGraftedEquipment");
            // The trait goes onto the newly created equipment card, not onto the host.
            managers.GetCardManager().AddTemporaryTraitToCard(grafted, graftedTrait, true, false, true);
            yield return unit.AddEquipment(grafted, managers, true);
        }
    }

    /// <summary>
    /// Keeps the card being filtered in a thread-static field while patched filter methods run.
    /// During that window the GetSubtypes postfix can see which card is being asked about.
    /// </summary>
    internal static class EssenceSubtypeFilters
    {
        [ThreadStatic]
        private static CardState currentCard;

        /// <summary>
        /// The relic hook is required, and its absence throws. The generic FilterCard hook is
        /// optional, and any failure closing or patching it is logged and ignored.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            var relicMethod = HarmonyLib.AccessTools.Method(
                typeof(RelicManager), "ApplyCardStateModifiers",
                new[] { typeof(CardState), typeof(bool) });
            if (relicMethod == null)
            {
                throw new System.MissingMethodException(
                    "RelicManager.ApplyCardStateModifiers(CardState, bool)");
            }
            harmony.Patch(
                relicMethod,
                prefix: new HarmonyLib.HarmonyMethod(typeof(EssenceSubtypeFilters),
                    nameof(BeginRelicFilter)),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(EssenceSubtypeFilters),
                    nameof(EndFilter)));
            try
            {
                var method = HarmonyLib.AccessTools.Method(typeof(CardUpgradeMaskData), "FilterCard");
                if (method == null || !method.IsGenericMethodDefinition)
                {
                    throw new System.MissingMethodException("CardUpgradeMaskData.FilterCard<T>");
                }
                // FilterCard is a generic definition. Only the closed CardState form is patched,
                // so other type arguments are left alone.
                var cardFilter = method.MakeGenericMethod(typeof(CardState));
                harmony.Patch(
                    cardFilter,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(EssenceSubtypeFilters), nameof(BeginFilter)),
                    finalizer: new HarmonyLib.HarmonyMethod(typeof(EssenceSubtypeFilters), nameof(EndFilter)));
            }
            catch (Exception exception)
            {
                Plugin.Log("Generic subtype filter hook unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the matching finalizer. Saving the previous
        /// value lets nested filter calls restore the outer card instead of clearing it. Arguments
        /// that are not CardState set the slot to null.
        /// </summary>
        private static void BeginFilter(object card, ref CardState __state)
        {
            __state = currentCard;
            currentCard = Plugin.IsDivine ? card as CardState : null;
        }

        private static void BeginRelicFilter(CardState cardState, ref CardState __state)
        {
            __state = currentCard;
            currentCard = Plugin.IsDivine ? cardState : null;
        }

        /// <summary>
        /// As a finalizer this also runs when the patched method throws, so the slot cannot be left
        /// pointing at a stale card.
        /// </summary>
        private static void EndFilter(CardState __state)
        {
            currentCard = __state;
        }

        /// <summary>
        /// Adds a card's fused subtypes only while that card is being filtered and only for its own
        /// spawn character. A subtype whose Key is already in the list is not added again, so
        /// repeated calls cannot duplicate entries.
        /// </summary>
        internal static void Extend(CharacterData character, List<SubtypeData> subtypes)
        {
            CardState card = currentCard;
            if (!Plugin.IsDivine || card == null || character == null ||
                character != card.GetSpawnCharacterData())
            {
                return;
            }
            foreach (SubtypeData subtype in EssenceFusion.AddedSubtypes(card, false))
            {
                if (!subtypes.Exists(item => item.Key == subtype.Key))
                {
                    subtypes.Add(subtype);
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterData), nameof(CharacterData.GetSubtypes))]
    internal static class FusedSubtypesDuringCardFiltering
    {
        /// <summary>
        /// Changes the returned list in place rather than replacing it. Null results are left
        /// untouched.
        /// </summary>
        private static void Postfix(CharacterData __instance, ref List<SubtypeData> __result)
        {
            if (__result != null)
            {
                EssenceSubtypeFilters.Extend(__instance, __result);
            }
        }
    }

    internal static class EssenceTextFormatter
    {
        internal static string Format(string text)
        {
            // A one-character placeholder value maps to an empty string. Any other text goes
            // through the full description formatter.
            return text == "无" ? "" : GameDescriptionText.Format(text);
        }
    }

    internal static class GameDescriptionText
    {
        /// <summary>
        /// Matches the health words and the Health sprite tag. The bare one-character form counts
        /// only right after a digit, through the lookbehind.
        /// </summary>
        private const string HealingUnit =
            "(?:生命值|生命|血量|(?<=[0-9])血|<sprite name=\"Health\">)";
        /// <summary>
        /// Captures either a whole markup tag or a healing phrase. A healing phrase starts with one
        /// of two verbs not followed by a time word, and lazily spans text up to a health unit
        /// without crossing sentence punctuation or a line break. Inline tags other than br are
        /// allowed inside the phrase.
        /// </summary>
        private static readonly Regex DescriptionParts = new Regex(
            "(<[^>]+>|(?:恢复|回复)(?!时|后)" +
            "(?:<(?!br\\b)[^>]+>|[^<，。！？；、\\r\\n])*?" +
            HealingUnit + ")");
        /// <summary>
        /// Anchored at the end of the phrase. It captures the amount (a digit, bracket, question
        /// mark or X, plus any closing tags) and absorbs optional spaces and the measure word
        /// before the health unit.
        /// </summary>
        private static readonly Regex HealingAmount = new Regex(
            "([0-9\\]}?？X](?:</[^>]+>)*)[ \\t]*(?:点[ \\t]*)?" + HealingUnit + "\\z");

        internal static string Format(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            // Because the pattern has one capturing group, Split places the text between matches
            // at even indices and the captured tags or phrases at odd indices. Tags are therefore
            // never passed to FormatPlain.
            string[] parts = DescriptionParts.Split(text);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    parts[i] = FormatPlain(parts[i]);
                }
                else if (parts[i][0] != '<')
                {
                    parts[i] = FormatHealing(parts[i]);
                }
            }
            return string.Concat(parts);
        }

        /// <summary>
        /// Normalises a healing phrase to one verb and one unit. For example, "回复5血" becomes
        /// "恢复5血", then "恢复 5血", and then HealingAmount turns it into "恢复 5 点生命值". The output stays
        /// plain text because FormatPlain is not run on it.
        /// </summary>
        private static string FormatHealing(string text)
        {
            if (text.StartsWith("回复", StringComparison.Ordinal))
            {
                text = "恢复" + text.Substring(2);
            }
            text = Regex.Replace(text, "^恢复(?=[0-9])", "恢复 ");
            if (HealingAmount.IsMatch(text))
            {
                return HealingAmount.Replace(text, "$1 点生命值");
            }
            // Used when no amount sits right before the unit. Only the trailing unit is rewritten.
            return Regex.Replace(text, HealingUnit + "\\z", "生命值");
        }

        /// <summary>
        /// Replaces keywords with sprite tags. Fixed words are replaced first. Number-suffixed
        /// units follow, matched only after a digit, question mark or closing bracket, with
        /// lookaheads that leave longer compound words alone.
        /// </summary>
        private static string FormatPlain(string text)
        {
            text = text
                .Replace("龙蛋", "<sprite name=\"DragonsHoard\">")
                .Replace("金币", "<sprite name=\"Gold\">")
                .Replace("攻击力", "<sprite name=\"Attack\">")
                .Replace("生命值", "<sprite name=\"Health\">");
            text = Regex.Replace(text, "(?<=[0-9?？\\]])\\s*(?:攻击|攻)(?!击|者|时|后|前|次数)",
                "<sprite name=\"Attack\">");
            // Keeps an optional max prefix in front of the Health sprite through the $1 group.
            text = Regex.Replace(text, "(?<=[0-9?？\\]])\\s*(最大)?(?:生命|血量|血)",
                "$1<sprite name=\"Health\">");
            text = Regex.Replace(text, "(?<=[0-9?？\\]])\\s*(?:费用|费)(?!用)",
                "<sprite name=\"Ember\">");
            text = Regex.Replace(text, "(?<=[0-9?？\\]])\\s*(?:容量|格)(?!挡)",
                "<sprite name=\"Capacity\">");
            text = Regex.Replace(text, "(?<=[0-9?？\\]])\\s*薪火", "<sprite name=\"Ember\">");
            text = Regex.Replace(text, "(?<=[0-9?？\\]])\\s*碎片", "<sprite name=\"PactShards\">");
            // Runs after the plain cost rule. That rule needs a digit before the cost word, so an
            // X-cost is still intact here.
            text = Regex.Replace(text, "\\bX\\s*费", "<sprite name=\"Xcost\">");
            text = Regex.Replace(text, "(的(?:永久)?)攻击和生命",
                "$1<sprite name=\"Attack\">和<sprite name=\"Health\">");
            text = text.Replace("permanent Attack and Health",
                "permanent <sprite name=\"Attack\"> and <sprite name=\"Health\">");
            text = text.Replace("获得 攻击", "获得 <sprite name=\"Attack\">");
            return text;
        }
    }

    /// <summary>
    /// Adds a toggle button to a card screen and stores whether essence effects are shown. Cards
    /// under the screen ask Shows to decide what to render.
    /// </summary>
    internal sealed class EssenceViewController : MonoBehaviour
    {
        internal const string OverlayName = "DivineEssenceEffectOverlay";
        internal bool Showing;
        private TMPro.TMP_Text label;
        private bool inCompendium;
        private RectTransform draftHeading;
        private RectTransform draftButton;
        private Vector2 draftOffset;

        /// <summary>
        /// Deck screens get a toggle only when Plugin.IsDivine is set, while a compendium search
        /// row always gets one. Draft screens bail out if their header path is missing. A repeat
        /// call reuses the existing component and button, and resets Showing to off.
        /// </summary>
        internal static void Attach(UnityEngine.Component screen, RectTransform searchRow = null)
        {
            if (searchRow == null && !Plugin.IsDivine)
            {
                return;
            }
            bool draft = screen is CardDraftScreen;
            Transform content = screen is CardDraftScreen
                ? screen.transform.Find("Screen content")?.Find("Draft Container") : null;
            RectTransform heading =
                content?.Find("Header")?.Find("Bg subheader") as RectTransform;
            if (draft && heading == null)
            {
                return;
            }
            EssenceViewController controller = screen.GetComponent<EssenceViewController>();
            if (controller == null)
            {
                controller = screen.gameObject.AddComponent<EssenceViewController>();
            }
            controller.inCompendium = searchRow != null;
            controller.draftHeading = heading;
            controller.Showing = false;
            controller.MakeButton(screen, searchRow != null ? searchRow : content);
            controller.Refresh();
        }

        /// <summary>
        /// Finds an existing toggle under the anchor by name before building one. This keeps
        /// repeated Setup calls from stacking buttons. With no anchor, the button is placed under
        /// the controller's own transform.
        /// </summary>
        private void MakeButton(Component screen, Transform anchor)
        {
            Transform parent = anchor != null ? anchor : transform;
            RectTransform button = parent.Find("DivineEssenceViewToggle") as RectTransform;
            if (button == null)
            {
                GameObject buttonObject = new GameObject("DivineEssenceViewToggle",
                    typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
                buttonObject.layer = parent.gameObject.layer;
                button = (RectTransform)buttonObject.transform;
                button.SetParent(parent, false);
                if (inCompendium || draftHeading != null)
                {
                    // Compendium and draft buttons are positioned by hand, so they opt out of the
                    // parent's layout group.
                    buttonObject.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
                }
                UnityEngine.UI.Image background = buttonObject.GetComponent<UnityEngine.UI.Image>();
                background.color = inCompendium
                    ? new Color(0.44f, 0.30f, 0.19f, 1f)
                    : new Color(0.29f, 0.17f, 0.37f, 0.96f);
                UnityEngine.UI.Button control = buttonObject.GetComponent<UnityEngine.UI.Button>();
                control.targetGraphic = background;
                // The click flips Showing, then re-renders cards so their text matches the new
                // state.
                control.onClick.AddListener(() =>
                {
                    Showing = !Showing;
                    UpdateLabel();
                    Refresh();
                });
                GameObject labelObject = new GameObject("Label", typeof(RectTransform),
                    typeof(TMPro.TextMeshProUGUI));
                labelObject.layer = buttonObject.layer;
                RectTransform labelRectTransform = (RectTransform)labelObject.transform;
                labelRectTransform.SetParent(button, false);
                labelRectTransform.anchorMin = Vector2.zero;
                labelRectTransform.anchorMax = Vector2.one;
                labelRectTransform.offsetMin = labelRectTransform.offsetMax = Vector2.zero;
                label = labelObject.GetComponent<TMPro.TextMeshProUGUI>();
                label.alignment = TMPro.TextAlignmentOptions.Center;
                label.color = Color.white;
                label.raycastTarget = false;
                TMPro.TMP_Text template = screen.GetComponentsInChildren<TMPro.TMP_Text>(true)
                    .FirstOrDefault(item => item != label && item.font != null);
                label.font = DivineFont.Get(template?.font);
            }
            else
            {
                label = button.GetComponentInChildren<TMPro.TMP_Text>();
            }
            if (draftHeading != null)
            {
                draftButton = button;
                // Moving the button to the last sibling draws it above the header content it
                // overlaps.
                button.SetAsLastSibling();
            }
            ApplyLayout(button);
            button.gameObject.SetActive(true);
            UpdateLabel();
        }

        /// <summary>
        /// The placement is looked up by role. Compendium buttons stretch across the bottom edge of
        /// the anchor and hang below it from a top pivot. Their width shrinks by the inset on each
        /// side, so an inset of 80 makes them 160 units narrower than the row. Draft buttons are
        /// right-pivoted and follow the heading. Deck buttons are pinned top-left.
        /// </summary>
        private void ApplyLayout(RectTransform button)
        {
            string role = inCompendium
                ? "compendiumEssenceToggle"
                : draftHeading != null
                    ? "draftEssenceToggle"
                    : "deckEssenceToggle";
            DivineUiLayoutSettings settings = Plugin.UiLayout;
            DivineUiLayoutSettings.Placement placement = settings.Get(role, inCompendium);
            if (inCompendium)
            {
                button.anchorMin = Vector2.zero;
                button.anchorMax = new Vector2(1f, 0f);
                button.pivot = new Vector2(.5f, 1f);
                float inset = settings.Value(role, "sideInset", 0f, 80f);
                button.sizeDelta = new Vector2(-2f * inset, placement.Height);
            }
            else
            {
                if (draftHeading != null)
                {
                    button.anchorMin = button.anchorMax = new Vector2(.5f, .5f);
                    button.pivot = new Vector2(1f, .5f);
                    button.sizeDelta = new Vector2(placement.Width, placement.Height);
                    draftOffset = new Vector2(placement.X, placement.Y);
                    FollowDraftHeading();
                }
                else
                {
                    button.anchorMin = button.anchorMax = button.pivot = new Vector2(0f, 1f);
                    button.sizeDelta = new Vector2(placement.Width, placement.Height);
                }
            }
            // Draft buttons skip anchoredPosition because FollowDraftHeading sets their world
            // position directly.
            if (draftHeading == null)
            {
                button.anchoredPosition = new Vector2(placement.X, placement.Y);
            }
            if (label == null)
            {
                return;
            }
            label.enableWordWrapping = false;
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            label.enableAutoSizing = true;
            // Auto-sizing shrinks the text between MinFontSize and FontSize, and anything still
            // too long is cut off with an ellipsis.
            label.fontSize = placement.FontSize;
            label.fontSizeMin = placement.MinFontSize;
            label.fontSizeMax = placement.FontSize;
        }

        private void UpdateLabel()
        {
            if (label != null)
            {
                label.text = DivineText.Format(Showing
                    ? "essence.on"
                    : "essence.off",
                    inCompendium ? DivineText.Get("essence.preview") : DivineText.Get("essence.effects"));
            }
        }

        private void LateUpdate()
        {
            FollowDraftHeading();
        }

        /// <summary>
        /// Places the button's right-middle pivot at the heading's left edge plus the stored
        /// offset, converted to world space. Writing only on change avoids dirtying the layout
        /// every frame.
        /// </summary>
        private void FollowDraftHeading()
        {
            if (draftButton == null || draftHeading == null)
            {
                return;
            }
            Rect bounds = draftHeading.rect;
            Vector3 position = draftHeading.TransformPoint(
                new Vector3(bounds.xMin + draftOffset.x, bounds.center.y + draftOffset.y, 0f));
            if (draftButton.position != position)
            {
                draftButton.position = position;
            }
        }

        private void Refresh()
        {
            // Inactive cards are included except in the compendium. Pooled cards are skipped. Each
            // card is re-rendered with its current statistics, read from a private field.
            foreach (CardUI ui in GetComponentsInChildren<CardUI>(!inCompendium))
            {
                if (ui.IsInPool())
                {
                    continue;
                }
                CardState card = ui.GetCardState();
                if (card == null)
                {
                    continue;
                }
                CardStatistics stats = Plugin.Field<CardStatistics>(ui, "currentCardStats");
                ui.UpdateTextContent(card, stats, false);
            }
        }

        /// <summary>
        /// True only for unpooled, non-champion monster cards whose nearest parent controller is
        /// active and showing. Outside the compendium, Plugin.IsDivine must also be set.
        /// </summary>
        internal static bool Shows(CardUI ui, CardState card)
        {
            if (ui.IsInPool() || card == null || !card.IsMonsterCard() || card.IsChampionCard())
            {
                return false;
            }
            EssenceViewController controller = ui.GetComponentInParent<EssenceViewController>();
            return controller != null && controller.isActiveAndEnabled &&
                controller.Showing &&
                (controller.inCompendium || Plugin.IsDivine);
        }

        private void OnEnable()
        {
            UpdateLabel();
            Refresh();
        }

        private void OnDisable()
        {
            // Showing is cleared when the controller is disabled, so a re-enabled screen starts
            // with essence effects hidden.
            Showing = false;
            UpdateLabel();
            Refresh();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CardUI), "SetInPool")]
    internal static class HideReleasedEssencePreview
    {
        /// <summary>
        /// Hides the overlay when a card UI goes into the pool, so a recycled card does not show a
        /// leftover preview.
        /// </summary>
        private static void Postfix(CardUI __instance, bool set)
        {
            if (set)
            {
                __instance.transform.Find(EssenceViewController.OverlayName)?.gameObject
                    .SetActive(false);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.Setup))]
    internal static class DeckEssenceViewToggle
    {
        /// <summary>
        /// Runs after every deck Setup, so the toggle is rebuilt or reused and reset to off each
        /// time the screen is set up.
        /// </summary>
        private static void Postfix(DeckScreen __instance)
        {
            EssenceViewController.Attach(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CardDraftScreen), nameof(CardDraftScreen.Setup))]
    internal static class DraftEssenceViewToggle
    {
        /// <summary>
        /// Same as the deck hook, for the draft screen. Attach checks that the header exists before
        /// adding anything.
        /// </summary>
        private static void Postfix(CardDraftScreen __instance)
        {
            EssenceViewController.Attach(__instance);
        }
    }
}
