/*
 * A modal in-game editor for the JSON settings of a non-native run mode. Open builds a full-screen
 * overlay and loads two documents: the bundled defaults and a cloned draft of the current
 * settings. Render clears the scrollable content and redraws it through Draw, which walks the
 * draft recursively and lays out one row per node. Each row's controls change the draft in place,
 * and most of them then call Render again. Apply turns a clone of the draft into live settings and
 * can also write it to disk. Update closes the editor when the mode or run changes, runs deferred
 * rebuilds, and scales the panel to fit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using I2.Loc.SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar;

internal sealed class DivineModeConfigUI : MonoBehaviour
{
    /// <summary>
    /// Paths of the container rows that are shown open, using Draw's dotted and bracketed path
    /// format. Rows are rebuilt on every Render, so open or closed state lives here and not in the
    /// rows. enemyBalance starts open.
    /// </summary>
    private readonly HashSet<string> expanded = new() { "enemyBalance" };
    private RectTransform panel;
    private RectTransform content;
    private RectTransform overlay;
    private ScrollRect scroll;
    private TextMeshProUGUI status;
    private TMP_FontAsset font;
    /// <summary>
    /// The working copy that every row edits. It reaches the game only through Apply.
    /// </summary>
    private JSONClass draft;
    /// <summary>
    /// The parsed bundled settings. They serve as the baseline for each row's default button and
    /// for the reset-all button.
    /// </summary>
    private JSONClass defaults;
    /// <summary>
    /// Running vertical offset for the next row. Render resets it and each row in Draw advances it
    /// by 54.
    /// </summary>
    private float y;
    /// <summary>
    /// Set by the unit-rename handler so the rebuild waits for the next Update. This keeps Render
    /// from destroying the input's row while that input's end-edit event is still running.
    /// </summary>
    private bool rebuildRequested;
    /// <summary>
    /// Run id and mode captured at Open. Update compares them each frame and closes the editor when
    /// either one changes.
    /// </summary>
    private string openedRunId;
    private DivineRunMode openedMode;

    internal bool IsOpen => panel != null;
    /// <summary>
    /// Moves the overlay to the end of its parent's children so it draws above the other siblings.
    /// </summary>
    internal void BringToFront()
    {
        if (overlay != null)
        {
            overlay.SetAsLastSibling();
        }
    }
    private bool IsClassic => openedMode == DivineRunMode.DivineClassic;

    /// <summary>
    /// Does nothing in Native mode. If the editor is already open, it only raises the panel.
    /// Otherwise it captures the mode, font and documents, then builds the controls and renders
    /// once.
    /// </summary>
    internal void Open()
    {
        DivineRunMode mode = SaveSlot.CurrentMode;
        if (mode == DivineRunMode.Native)
        {
            return;
        }
        if (panel != null)
        {
            panel.SetAsLastSibling();
            return;
        }
        openedMode = mode;
        font = DivineFont.Get(null);
        defaults = ModeSettings.Parse(ModeSettings.DefaultJson()).Document;
        // Clones the live settings document, or the defaults when there is none, so edits leave
        // the running settings alone until Apply.
        draft = ModeConfigDocument.Clone(Plugin.Settings.Document ?? defaults) as JSONClass;
        SaveManager save = AllGameManagers.Instance?.GetSaveManager();
        // Both documents receive the same missing editor rows. This lets the added draft rows find
        // a matching baseline path in defaults, which gives them a default button.
        ChosenBaseStats.AddMissingEditorRows(defaults, save?.GetAllGameData(), IsClassic);
        ChosenBaseStats.AddMissingEditorRows(draft, save?.GetAllGameData(), IsClassic);
        openedRunId = Plugin.RunId(save);

        // The overlay stretches over the whole parent with zero offsets. ignoreLayout stops a
        // parent layout group from moving or resizing it.
        overlay = Rect("Divine settings overlay", transform, Vector2.zero, Vector2.zero);
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = Vector2.zero;
        overlay.offsetMax = Vector2.zero;
        overlay.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        Fill(overlay, new Color(0f, 0f, 0f, 0.65f));

        // The 870 by 690 panel is centred on the overlay. Update scales it against an 890 by 710
        // reference, which leaves a margin.
        panel = Rect("Divine mode configuration", overlay, new Vector2(870f, 690f), Vector2.zero);
        panel.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        Fill(panel, new Color(.075f, .06f, .115f, .99f));

        Label(panel, IsClassic ? DivineText.Get("settings.classicTitle") : DivineText.Get("settings.regionTitle"), new Vector2(0f, 312f), new Vector2(800f, 38f), 27f);
        Label(panel, DivineText.Get("settings.help"), new Vector2(0f, 263f), new Vector2(824f, 58f), 18f);

        Button(panel, DivineText.Get("settings.defaults"), new Vector2(-310f, 207f), new Vector2(180f, 34f), () =>
        {
            // Resets only the sections visible in this mode, and only in the draft. Nothing
            // reaches the game until Apply.
            draft = ModeConfigDocument.ResetVisible(draft, defaults, IsClassic);
            Render();
            status.text = DivineText.Get("settings.defaultsDraft");
        });
        Label(panel, DivineText.Get("settings.tableHelp"), new Vector2(115f, 207f), new Vector2(600f, 32f), 17f);

        // The masked viewport clips rows to the scroll area. Scrolling is vertical only and
        // clamped at the ends.
        RectTransform viewport = Rect("Viewport", panel, new Vector2(830f, 438f), new Vector2(0f, -36f));
        Fill(viewport, new Color(.12f, .10f, .17f));
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 36f;
        content = Rect("Content", viewport, Vector2.zero, Vector2.zero);
        // Content is anchored and pivoted at the top, so the height Render sets in sizeDelta
        // extends downward from the viewport's top edge.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(.5f, 1f);
        scroll.content = content;
        status = Label(panel, DivineText.Get("settings.editing"), new Vector2(0f, -280f), new Vector2(822f, 36f), 17f);
        Button(panel, DivineText.Get("settings.apply"), new Vector2(-245f, -321f), new Vector2(135f, 37f), () => Apply(false));
        Button(panel, DivineText.Get("settings.saveAndApply"), new Vector2(-65f, -321f), new Vector2(185f, 37f), () => Apply(true));
        Button(panel, DivineText.Get("settings.close"), new Vector2(245f, -321f), new Vector2(135f, 37f), Close);
        Render();
    }

    /// <summary>
    /// Runs every frame while the panel exists.
    /// </summary>
    private void Update()
    {
        if (panel == null)
        {
            return;
        }
        SaveManager save = AllGameManagers.Instance?.GetSaveManager();
        // Closes when the mode switches or the save's run id differs from the one captured at
        // Open, so a draft built for one run is never applied to another.
        if (SaveSlot.CurrentMode != openedMode || openedRunId != Plugin.RunId(save))
        {
            Close();
            return;
        }
        if (rebuildRequested)
        {
            // Clears the flag before rendering, so one rename request produces exactly one
            // rebuild.
            rebuildRequested = false;
            Render();
        }
        // Raises the panel each frame to keep it above anything added to the overlay later.
        panel.SetAsLastSibling();
        if (panel.parent is RectTransform viewport)
        {
            // Shrinks the panel to fit its parent and never enlarges it. For example, a parent 445
            // wide and 710 high gives min(1, 0.5, 1) = 0.5.
            float scale = Mathf.Min(1, viewport.rect.width / 890, viewport.rect.height / 710);
            panel.localScale = new(scale, scale, 1);
        }
    }

    /// <summary>
    /// Parses a clone of the draft, so the object handed to the runtime is not the one the rows
    /// keep editing. When save is true the file is written before the runtime apply. If parsing,
    /// saving or applying throws, the status line shows the rejection message and the draft stays
    /// as it is.
    /// </summary>
    private void Apply(bool save)
    {
        try
        {
            ModeSettings parsed = ModeSettings.FromDocument(ModeConfigDocument.Clone(draft) as JSONClass);
            if (save)
            {
                ModeConfigDocument.Save(ModeSettings.ConfigPath, parsed.Document);
            }
            ModeSettingsRuntime.Apply(parsed);
            // The status is built from the saved or applied text, plus the pending text when enemy
            // changes have not yet taken effect, plus the map-unchanged text.
            status.text = (save ? DivineText.Get("settings.saved") : DivineText.Get("settings.applied")) + (ModeSettingsRuntime.EnemyPending ? DivineText.Get("settings.pending") : "") + DivineText.Get("settings.mapUnchanged");
        }
        catch (Exception exception)
        {
            status.text = DivineText.Format("settings.rejected", exception.Message);
        }
    }

    /// <summary>
    /// Clearing panel makes IsOpen false and makes Update return early. The draft object is kept
    /// but is replaced on the next Open.
    /// </summary>
    internal void Close()
    {
        if (overlay != null)
        {
            // Destroy takes effect at the end of the frame, so deactivating first hides the
            // overlay immediately.
            overlay.gameObject.SetActive(false);
            Destroy(overlay.gameObject);
        }
        overlay = null;
        panel = null;
    }

    /// <summary>
    /// Redraws every row from the draft while keeping the scroll position.
    /// </summary>
    private void Render()
    {
        float previousScroll = scroll.verticalNormalizedPosition;
        foreach (Transform child in content)
        {
            // Deactivated first because the destroyed rows would otherwise still show and count
            // for the rest of this frame.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
        y = 0;
        foreach (KeyValuePair<string, JSONNode> pair in draft)
        {
            // Only top-level sections that ModeConfigDocument.Shows allows for this mode get rows.
            // Hidden sections stay in the draft unchanged.
            if (ModeConfigDocument.Shows(pair.Key, IsClassic))
            {
                Draw(draft, pair.Key, pair.Value, pair.Key, 0);
            }
        }
        // Content height is the accumulated row offset plus 12 units of bottom padding.
        content.sizeDelta = new Vector2(0, y + 12);
        // Forces layout so the new content height applies before the old normalized position is
        // restored. Otherwise the old position would map onto the previous height.
        Canvas.ForceUpdateCanvases();
        scroll.verticalNormalizedPosition = previousScroll;
    }

    /// <summary>
    /// Maps JSON keys to localization keys for row labels. A key missing here is shown as its raw
    /// name.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["shardsPerFusion"] = "settings.field.shardsPerFusion",
        ["shardsPerSpellStitch"] = "settings.field.shardsPerSpellStitch",
        ["spellStitchCanAffectBosses"] = "settings.field.spellStitchCanAffectBosses",
        ["spellStitchBossBlockedStatuses"] = "settings.field.spellStitchBossBlockedStatuses",
        ["shardStep"] = "settings.field.shardStep",
        ["maxShardTier"] = "settings.field.maxShardTier",
        ["enemyAttackPerTier"] = "settings.field.enemyAttackPerTier",
        ["enemyHealthPerTier"] = "settings.field.enemyHealthPerTier",
        ["finalBossShardThreshold"] = "settings.field.finalBossShardThreshold",
        ["allowChampionRecipients"] = "settings.field.allowChampionRecipients",
        ["enableServiceTesting"] = "settings.field.enableServiceTesting",
        ["extraArtifactMerchantFromEntry"] = "settings.field.extraArtifactMerchantFromEntry",
        ["essenceDefaultStatRatio"] = "settings.field.essenceDefaultStatRatio",
        ["essenceOneSizeStatRatio"] = "settings.field.essenceOneSizeStatRatio",
        ["essenceMechanicStatPenalty"] = "settings.field.essenceMechanicStatPenalty",
        ["essenceMinimumStatRatio"] = "settings.field.essenceMinimumStatRatio",
        ["enemyBalance"] = "settings.field.enemyBalance",
        ["useNativeDifficultyBonuses"] = "settings.field.useNativeDifficultyBonuses",
        ["classicChosenCosts"] = "settings.field.classicChosenCosts",
        ["small"] = "settings.field.small",
        ["support"] = "settings.field.support",
        ["classicChosenRules"] = "settings.field.classicChosenRules",
        ["preferLaterWaves"] = "settings.field.preferLaterWaves",
        ["rules"] = "settings.field.chosenRules",
        ["weight"] = "settings.field.chosenCandidateWeight",
        ["nativeCovenantChosen"] = "settings.field.nativeCovenantChosen",
        ["maxPerWave"] = "settings.field.chosenMaxPerWave",
        ["tiers"] = "settings.field.shardTiers",
        ["value"] = "settings.field.shardTierValue",
        ["frontline"] = "settings.field.frontline",
        ["classicChosenStats"] = "settings.field.classicChosenStats",
        ["regionChosenStats"] = "settings.field.regionChosenStats",
        ["classicBossStats"] = "settings.field.classicBossStats",
        ["classicBossRelics"] = "settings.field.classicBossRelics",
        ["classicTitanFinale"] = "settings.field.classicTitanFinale",
        ["divinityMusicChancePercent"] = "settings.field.divinityMusicChancePercent",
        ["shardsPerSavageryLoop"] = "settings.field.shardsPerSavageryLoop",
        ["spellShield"] = "settings.field.spellShield",
        ["corruption"] = "settings.field.corruption",
        ["startingStatuses"] = "settings.field.startingStatuses",
        ["triggers"] = "settings.field.triggers",
        ["effects"] = "settings.field.effects",
        ["values"] = "settings.field.values",
        ["statuses"] = "settings.field.statuses",
        ["cardUpgrade"] = "settings.field.cardUpgrade",
        ["kind"] = "settings.field.kind",
        ["index"] = "settings.field.index",
        ["threshold"] = "settings.field.threshold",
        ["bossActionGroups"] = "settings.field.bossActionGroups",
        ["repeats"] = "settings.field.repeats",
        ["bossStatGrowth"] = "settings.field.bossStatGrowth",
        ["base"] = "settings.field.base",
        ["shardsPerStep"] = "settings.field.shardsPerStep",
        ["perStep"] = "settings.field.perStep",
        ["max"] = "settings.field.max",
        ["interpolate"] = "settings.field.interpolate",
        ["extension"] = "settings.field.extension",
        ["fromShards"] = "settings.field.fromShards",
        ["toShards"] = "settings.field.toShards",
        ["correctionPercent"] = "settings.field.correctionPercent",
        ["baseShards"] = "settings.field.baseShards",
        ["covenant4Shards"] = "settings.field.covenant4Shards",
        ["covenant8Shards"] = "settings.field.covenant8Shards",
        ["silenceAuraEnabled"] = "settings.field.silenceAuraEnabled",
        ["useNativeProgressionStatusBonuses"] = "settings.field.useNativeProgressionStatusBonuses",
        ["pactShards"] = "settings.field.pactShards",
        ["enabled"] = "settings.field.enabled",
        ["variants"] = "settings.field.variants",
        ["bossUpgrades"] = "settings.field.bossUpgrades",
        ["bossBaseStats"] = "settings.field.bossBaseStats",
        ["bossProgression"] = "settings.field.bossProgression",
        ["bossAttackPerShardTier"] = "settings.field.bossAttackPerShardTier",
        ["bossHealthPerShardTier"] = "settings.field.bossHealthPerShardTier",
        ["waveBalance"] = "settings.field.waveBalance",
        ["shardsPerStatStep"] = "settings.field.shardsPerStatStep",
        ["ordinaryStats"] = "settings.field.ordinaryStats",
        ["eliteStats"] = "settings.field.eliteStats",
        ["fixedSlots"] = "settings.field.fixedSlots",
        ["costOverrides"] = "settings.field.costOverrides",
        ["units"] = "settings.field.units",
        ["fromBattle"] = "settings.field.fromBattle",
        ["unit"] = "settings.field.unit",
        ["variant"] = "settings.field.variant",
        ["cost"] = "settings.field.cost",
        ["shards"] = "settings.field.shards",
        ["repeat"] = "settings.field.repeat",
        ["attack"] = "settings.field.attack",
        ["health"] = "settings.field.health",
        ["status"] = "settings.field.status",
        ["stacks"] = "settings.field.stacks",
        ["attackPercent"] = "settings.field.attackPercent",
        ["healthPercent"] = "settings.field.healthPercent",
        ["attackPerStep"] = "settings.field.attackPerStep",
        ["healthPerStep"] = "settings.field.healthPerStep",
        ["maxAttackPercent"] = "settings.field.maxAttackPercent",
        ["maxHealthPercent"] = "settings.field.maxHealthPercent",
        ["scenario"] = "settings.field.scenario",
        ["entry"] = "settings.field.entry",
        ["wave"] = "settings.field.wave",
        ["group"] = "settings.field.group",
        ["slot"] = "settings.field.slot",
        ["firstBattleAttackDelta"] = "settings.field.firstBattleAttackDelta",
        ["firstBattleHealthDelta"] = "settings.field.firstBattleHealthDelta",
        ["attackPerShardTier"] = "settings.field.attackPerShardTier",
        ["healthPerShardTier"] = "settings.field.healthPerShardTier",
    };

    /// <summary>
    /// Draws one row for value and, when that value is an expanded container, recurses into its
    /// children. owner is the containing object or array and key is the member name, which is empty
    /// for array items. path is the node's address, such as enemyBalance.units.X or rules[0]. index
    /// is 0 or more only for array items.
    /// </summary>
    private void Draw(JSONNode owner, string key, JSONNode value, string path, int depth, int index = -1)
    {
        // Indent is 17 units per level, capped at 6 levels, so it never exceeds 102.
        float indent = Mathf.Min(depth, 6) * 17f;
        // Rows are 51 high, and y grows by 54, leaving a 3-unit gap. The first row is centred at
        // -26 and the second at -80.
        RectTransform row = Rect("Setting " + path, content, new Vector2(810f, 51f), new Vector2(0f, -y - 26f));
        row.anchorMin = row.anchorMax = new Vector2(.5f, 1f);
        y += 54f;
        // Writes a replacement node back into the owner, by index for arrays and by key for
        // objects. Assigning to value alone would not change the parent.
        Action<JSONNode> set = replacement =>
        {
            if (owner is JSONArray)
            {
                owner[index] = replacement;
            }
            else
            {
                owner[key] = replacement;
            }
        };
        // The node at the same path in defaults. It is null when the path is absent, and then no
        // default button is drawn.
        JSONNode baseline = At(defaults, path);
        bool expandable = value is JSONClass || value is JSONArray;
        // Array items are labelled with a 1-based item number. Other rows use the localized name
        // from Names, or the raw key when none is found.
        string label = index >= 0 ? DivineText.Format("settings.item", index + 1) : Names.TryGetValue(key, out string resource) ? DivineText.Get(resource) : key;
        // At depth 2 inside these stats sections, attack and health get the base-attack and
        // base-health labels instead of their generic names.
        if (depth == 2 && path.StartsWith("classicChosenStats.", StringComparison.Ordinal) ||
            depth == 2 && path.StartsWith("regionChosenStats.", StringComparison.Ordinal) ||
            depth == 2 && path.StartsWith("classicBossStats.", StringComparison.Ordinal))
        {
            label = key == "attack" ? DivineText.Get("settings.baseAttack") : key == "health" ? DivineText.Get("settings.baseHealth") : label;
        }
        if (expandable)
        {
            // Toggle button that shows the child count. Add returns false when the path is already
            // open, and the path is then removed, which closes the row.
            Button(row, (expanded.Contains(path) ? "▼ " : "▶ ") + label + "（" + value.Count + "）", new Vector2(-125f + indent * .5f, 0f), new Vector2(530f - indent, 43f), () =>
            {
                if (!expanded.Add(path))
                {
                    expanded.Remove(path);
                }
                Render();
            });
            // Arrays get an add button except triggers, effects, bossActionGroups, and arrays
            // directly under classicBossRelics.
            if (value is JSONArray array && key != "triggers" && key != "effects" && key != "bossActionGroups" &&
                !(depth == 1 && path.StartsWith("classicBossRelics.", StringComparison.Ordinal)))
            {
                Button(row, "+", new Vector2(185f, 0f), new Vector2(42f, 34f), () =>
                {
                    JSONNode template;
                    // Status arrays get a fresh status and stacks template. Other arrays copy
                    // their last item, or else the first bundled default item, or else a string
                    // placeholder. The template is cloned so the new item shares no nodes with its
                    // source.
                    if (key == "startingStatuses" || key == "statuses")
                    {
                        template = new JSONClass
                        {
                            ["status"] = new JSONData("状态ID"),
                            ["stacks"] = EnemyUnitProfileEditor.Curve(1)
                        };
                    }
                    else
                    {
                        template = array.Count > 0 ? array[array.Count - 1]
                            : baseline is JSONArray bundled && bundled.Count > 0 ? bundled[0]
                            : new JSONData("状态ID");
                    }
                    array.Add(ModeConfigDocument.Clone(template));
                    // Opens the array so the new item is visible right away.
                    expanded.Add(path);
                    Render();
                });
            }
            if (path == "enemyBalance.units")
            {
                // Adds a unit entry under the first free NewUnit_ name. If NewUnit_1 and NewUnit_2
                // exist, it creates NewUnit_3 with both deltas set to 0.
                Button(row, "+", new Vector2(185f, 0f), new Vector2(42f, 34f), () =>
                {
                    int suffix = 1;
                    while (value["NewUnit_" + suffix] != null)
                    {
                        suffix++;
                    }
                    value["NewUnit_" + suffix] = new JSONClass { ["firstBattleAttackDelta"] = new JSONData(0), ["firstBattleHealthDelta"] = new JSONData(0) };
                    expanded.Add(path);
                    Render();
                });
            }
        }
        else
        {
            // Leaf rows show the localized label above the raw key.
            TextMeshProUGUI text = Label(row, label + "\n" + key, new Vector2(-155f + indent * .5f, 0f), new Vector2(470f - indent, 48f), 17f);
            text.alignment = TextAlignmentOptions.Left;
            // Values that parse as true or false get a toggle. It flips the node and relabels
            // itself in place without a full Render. The button variable is declared first so the
            // handler can reference it.
            if (bool.TryParse(value.Value, out bool on))
            {
                Button button = null;
                button = Button(row, on ? DivineText.Get("settings.on") : DivineText.Get("settings.off"), new Vector2(173f, 0f), new Vector2(153f, 37f), () =>
                {
                    value.AsBool = !value.AsBool;
                    button.GetComponentInChildren<TextMeshProUGUI>().text = value.AsBool ? DivineText.Get("settings.on") : DivineText.Get("settings.off");
                });
            }
            else
            {
                // Other leaves get a text input that writes every change straight into the node as
                // text. A bad value only shows up when Apply fails to parse it.
                Input(row, value.Value, new Vector2(173f, 0f), new Vector2(153f, 37f), text => value.Value = text);
            }
        }
        if (baseline != null)
        {
            // Replaces this node in its owner with a clone of the baseline, so later edits do not
            // alter defaults.
            Button(row, DivineText.Get("settings.default"), new Vector2(291f, 0f), new Vector2(64f, 34f), () =>
            {
                set(ModeConfigDocument.Clone(baseline));
                Render();
            });
        }
        if (index >= 0)
        {
            // Removes the item by index. Later items shift down, and their paths and open states
            // move with the index and not with the item.
            Button(row, "×", new Vector2(365f, 0f), new Vector2(42f, 34f), () =>
            {
                owner.Remove(index);
                Render();
            });
        }
        // Each unit entry directly under enemyBalance.units also gets a rename input and a delete
        // button.
        if (path.StartsWith("enemyBalance.units.", StringComparison.Ordinal) && depth == 2)
        {
            Input(row, key, new Vector2(-120f, 0f), new Vector2(450f, 39f), text =>
            {
                // Renaming fires only when editing ends. A blank or unchanged name is ignored, and
                // a name already in use is refused with a status message. Otherwise the node moves
                // to the new key and its open state moves with it.
                if (string.IsNullOrWhiteSpace(text) || text == key)
                {
                    return;
                }
                if (owner[text] != null)
                {
                    status.text = DivineText.Get("settings.duplicateUnit");
                    return;
                }
                owner.Remove(key);
                owner[text] = value;
                expanded.Remove(path);
                expanded.Add("enemyBalance.units." + text);
                rebuildRequested = true;
            }, true);
            Button(row, "×", new Vector2(365f, 0f), new Vector2(42f, 34f), () =>
            {
                owner.Remove(key);
                Render();
            });
        }
        // Children are drawn only for containers that are currently open.
        if (!expandable || !expanded.Contains(path))
        {
            return;
        }
        if (value is JSONClass obj)
        {
            foreach (KeyValuePair<string, JSONNode> child in obj)
            {
                Draw(obj, child.Key, child.Value, path + "." + child.Key, depth + 1);
            }
        }
        else if (value is JSONArray items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Array children use bracketed indices in their paths, which At converts back to
                // steps.
                Draw(items, "", items[i], path + "[" + i + "]", depth + 1, i);
            }
        }
    }

    /// <summary>
    /// Resolves a Draw path in another document. For example, a.b[2] becomes a.b.2 and is walked as
    /// a, b, 2. A numeric step on an array indexes into it and gives null when past the end. Any
    /// other step looks up a key.
    /// </summary>
    private static JSONNode At(JSONNode node, string path)
    {
        foreach (string step in path.Replace("[", ".").Replace("]", "").Split('.'))
        {
            if (node == null)
            {
                return null;
            }
            if (node is JSONArray array && int.TryParse(step, out int itemIndex))
            {
                node = itemIndex < array.Count ? array[itemIndex] : null;
            }
            else
            {
                node = node[step];
            }
        }
        return node == null ? null : node;
    }

    /// <summary>
    /// Creates a child with anchors and pivot at the centre. Passing false to SetParent keeps the
    /// local size and position instead of the world placement.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        RectTransform result = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        result.SetParent(parent, false);
        result.pivot = result.anchorMax = result.anchorMin = new Vector2(.5f, .5f);
        result.sizeDelta = size;
        result.anchoredPosition = position;
        return result;
    }

    private static Image Fill(RectTransform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>
    /// Labels have raycastTarget off so they do not catch clicks meant for the button or input
    /// beneath them.
    /// </summary>
    private TextMeshProUGUI Label(Transform parent, string text, Vector2 position, Vector2 size, float points)
    {
        TextMeshProUGUI label = Rect("Label", parent, size, position).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.fontSize = points;
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.text = text;
        return label;
    }

    /// <summary>
    /// The button's GameObject is named after its text, and its image is the graphic the button
    /// tints for hover and press.
    /// </summary>
    private Button Button(Transform parent, string text, Vector2 position, Vector2 size, Action action)
    {
        RectTransform rect = Rect(text, parent, size, position);
        Image image = Fill(rect, new Color(.29f, .21f, .37f));
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() => action());
        Label(rect, text, Vector2.zero, size, 18f);
        return button;
    }

    /// <summary>
    /// Builds an input field whose text sits in a masked area inset by 6 units left and right and 2
    /// top and bottom. endEdit chooses between firing on commit and firing on every change. The
    /// starting text is set before any listener is added, so it never triggers changed.
    /// </summary>
    private void Input(Transform parent, string text, Vector2 position, Vector2 size, Action<string> changed, bool endEdit = false)
    {
        RectTransform rect = Rect("Input", parent, size, position);
        Image image = Fill(rect, new Color(.20f, .17f, .26f));
        TMP_InputField field = rect.gameObject.AddComponent<TMP_InputField>();
        field.targetGraphic = image;
        RectTransform textArea = Rect("Text area", rect, size - new Vector2(12f, 4f), Vector2.zero);
        textArea.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI label = Label(textArea, "", Vector2.zero, textArea.sizeDelta, 18f);
        label.alignment = TextAlignmentOptions.Left;
        field.textViewport = textArea;
        field.textComponent = label;
        field.fontAsset = font;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.text = text;
        if (endEdit)
        {
            field.onEndEdit.AddListener(value => changed(value));
        }
        else
        {
            field.onValueChanged.AddListener(value => changed(value));
        }
    }
}
