/*
 * Harmony patches and helpers that change the game's minimap, region map backdrops, region mutator
 * rewards, finale access and resource nodes, but only when SaveSlot.IsRegionDivine says the run is
 * a Divine region run. Most patches check that first and otherwise return so the game's own code
 * runs unchanged. The minimap patches share one rule for mapping a section index to a scroll
 * position, and DivineMinimapPosition uses the same rule to place the train marker. FinaleGate
 * holds the finale conditions, which three separate patches enforce at the selection screen, on
 * input and on the region move. RegionResourcePolicy applies a resource plan when a region is
 * first entered, and the game is saved after each region move.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShinyShoe;
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DivineWar
{
    /// <summary>
    /// Added to the minimap screen's object the first time RefreshDivineMinimap sees the screen
    /// shown. After each frame's updates it refreshes the labels and re-places the marker, which
    /// keeps them in line with the save while the screen is open.
    /// </summary>
    internal sealed class DivineMinimapLabelSync : MonoBehaviour
    {
        MinimapScreen screen;

        /// <summary>
        /// The component sits on the MinimapScreen's own GameObject, so GetComponent finds the
        /// screen it serves.
        /// </summary>
        void Awake() => screen = GetComponent<MinimapScreen>();
        void LateUpdate()
        {
            DivineMinimapData.UpdateLabels(screen);
            // A focus value of false only moves the marker. Chosen branches, scroll position and
            // the focused index are left to the UpdateMapPosition patch.
            DivineMinimapPosition.Sync(screen, false);
        }
    }
    /// <summary>
    /// A map node that shows a full-width question mark and the localized hidden-nodes text as its
    /// tooltip. Triggering it does nothing except invoke the callback, so the caller's continuation
    /// still runs. A null callback is skipped.
    /// </summary>
    internal sealed class UnknownDivineMapNode : MapNodeData
    {
        public override string GetTooltipTitle() => "？";
        public override string GetTooltipBody() => DivineText.Get("map.hiddenNodes");
        public override void TriggerNode(RewardState.Location location, SaveManager saveManager, ScreenManager screenManager, Action callback = null) => callback?.Invoke();
    }
    [HarmonyPatch(typeof(Hud), "RefreshBossTargetUIs")]
    internal static class EnableDivineMinimapButton
    {
        /// <summary>
        /// In Divine runs this forces the minimap button root visible after each boss target
        /// refresh. It also calls ApplyAlternativeDimensions(false, …) on the run-info background
        /// with zero duration. The null-conditional calls skip either step when Plugin.Field yields
        /// no object.
        /// </summary>
        static void Postfix(Hud __instance)
        {
            if (!SaveSlot.IsRegionDivine()) return;
            Plugin.Field<GameObject>(__instance, "minimapButtonRoot")?.SetActive(true);
            Plugin.Field<TransformResizer>(__instance, "runInfoBgResizer")?.ApplyAlternativeDimensions(false, 0, Ease.Unset, 0);
        }
    }
    [HarmonyPatch(typeof(MinimapScreen), "PreloadingInitialize")]
    internal static class SelectDivineMinimapLayout
    {
        /// <summary>
        /// As a prefix it lets DivineMinimapData pick its display data before PreloadingInitialize
        /// builds the screen from it.
        /// </summary>
        static void Prefix(MinimapScreen __instance) => DivineMinimapData.SelectDisplayData(__instance);
    }
    [HarmonyPatch(typeof(MinimapScreen), "ReverseSectionsOrder")]
    internal static class ReorderDivineMinimapSections
    {
        /// <summary>
        /// Runs after the game's own reversal, so OrderFromTop acts on the list as the game left
        /// it.
        /// </summary>
        static void Postfix(MinimapScreen __instance) => DivineMinimapData.OrderFromTop(__instance);
    }
    [HarmonyPatch(typeof(MinimapSection), "Set")]
    internal static class PopulateDivineMinimapSection
    {
        /// <summary>
        /// Called once per section after the game fills it, with that section's index in the list.
        /// </summary>
        static void Postfix(MinimapSection __instance, SaveManager saveManager, int index)
            => DivineMinimapData.Populate(__instance, saveManager, index);
    }
    [HarmonyPatch(typeof(MinimapScreen), "SetScreenActive")]
    internal static class RefreshDivineMinimap
    {
        static void Postfix(MinimapScreen __instance, bool active)
        {
            // Acts only on activation in a Divine run. The GetComponent check keeps repeated
            // openings from stacking sync components. Refresh errors are logged instead of
            // escaping into the screen's activation.
            if (!active || !SaveSlot.IsRegionDivine()) return;
            if (__instance.GetComponent<DivineMinimapLabelSync>() == null)
                __instance.gameObject.AddComponent<DivineMinimapLabelSync>();
            try { DivineMinimapData.Refresh(__instance); }
            catch (Exception error) { Plugin.Error(error); }
        }
    }
    [HarmonyPatch(typeof(MinimapScreen), "ScrollToSection")]
    internal static class ScrollDivineMinimapFromTop
    {
        /// <summary>
        /// Replaces ScrollToSection in Divine runs by setting the scroll position at once instead
        /// of animating it. It then sets focusedSectionIndex by reflection, invokes the callback
        /// and returns false so the original is skipped. With missing fields or no sections it
        /// returns true and the game scrolls as usual.
        /// </summary>
        static bool Prefix(MinimapScreen __instance, int section, Action callback)
        {
            if (!SaveSlot.IsRegionDivine()) return true;
            var sections = Plugin.Field<List<MinimapSection>>(__instance, "sections");
            var scroll = Plugin.Field<ScrollRect>(__instance, "scrollRect");
            if (sections == null || scroll == null || sections.Count == 0) return true;
            section = Mathf.Clamp(section, 0, sections.Count - 1);
            AccessTools.Field(typeof(MinimapScreen), "focusedSectionIndex").SetValue(__instance, section);
            // Example with 10 sections: section 3 gives 3/7 = 0.429, so the position is 0.571.
            // Section 0 gives 1, the top. Sections 7 to 9 clamp to 1 and give 0, the bottom.
            // Max(1, …) keeps the divisor positive with three or fewer sections.
            scroll.verticalNormalizedPosition = 1 - Mathf.Clamp01(section / (float)Math.Max(1, sections.Count - 3));
            callback?.Invoke();
            return false;
        }
    }
    [HarmonyPatch(typeof(MinimapScreen), "HandleManualScroll")]
    internal static class FocusDivineMinimapFromTop
    {
        /// <summary>
        /// After the player drags the list, this recomputes the focused section from where the
        /// scroll rect now sits.
        /// </summary>
        static void Postfix(MinimapScreen __instance)
        {
            if (!SaveSlot.IsRegionDivine()) return;
            var sections = Plugin.Field<List<MinimapSection>>(__instance, "sections");
            var scroll = Plugin.Field<ScrollRect>(__instance, "scrollRect");
            if (sections == null || scroll == null) return;
            // This is the inverse of the scroll formula. With 10 sections, 0.571 gives round(0.429
            // × 7) = 3. Max(1, …) matches the guard of the scroll formula.
            var focus = Mathf.RoundToInt((1 - scroll.verticalNormalizedPosition) * Math.Max(1, sections.Count - 3));
            AccessTools.Field(typeof(MinimapScreen), "focusedSectionIndex").SetValue(__instance, focus);
        }
    }
    internal static class DivineMinimapPosition
    {
        /// <summary>
        /// Returns battles completed, lowered by one during the starting-fight, act-transition and
        /// continue-run sequences, and clamped to 0–9. Example: 4 battles done while StartingFight
        /// gives 3, with atBattle true. atBattle is also true during a battle or its intro.
        /// </summary>
        internal static int Ordinal(SaveManager save, out bool atBattle)
        {
            var sequence = save.GetGameSequence();
            bool transition = sequence == SaveData.GameSequence.StartingFight || sequence == SaveData.GameSequence.ShowingActMapTransition ||
                sequence == SaveData.GameSequence.ShowingContinueRunScreen;
            atBattle = transition || save.IsInBattle() || save.IsInBattleIntro();
            return Mathf.Clamp(save.GetRunState().GetNumBattlesCompleted() - (transition ? 1 : 0), 0, 9);
        }
        /// <summary>
        /// Returns true when the Divine layout handled the screen, which makes the
        /// UpdateMapPosition prefix skip the original. A null screen or a non-Divine save gives
        /// false. With no save found, the answer comes from UsesRegionLayout. An empty section list
        /// gives true with nothing moved.
        /// </summary>
        internal static bool Sync(MinimapScreen screen, bool focus)
        {
            if (screen == null) return false;
            var save = Plugin.Field<SaveManager>(screen, "saveManager") ?? AllGameManagers.Instance?.GetSaveManager();
            if (save == null) return DivineMinimapData.UsesRegionLayout(screen);
            if (!SaveSlot.IsRegionDivine(save)) return false;
            var sections = Plugin.Field<List<MinimapSection>>(screen, "sections");
            if (sections == null || sections.Count == 0) return true;
            // Only the first 10 sections take part, matching the 0–9 range of Ordinal.
            var count = Math.Min(sections.Count, 10);
            var current = Ordinal(save, out bool atBattle);
            var marker = Plugin.Field<Transform>(screen, "playerMarker");
            if (current < count && marker != null)
            {
                var section = sections[current]; bool split = Plugin.Field<GameObject>(section, "splitTrack").activeSelf;
                // The anchor is the battle anchor at a battle. With no split track it is the
                // centre. Otherwise branch 0 takes the left anchor and any other branch the right.
                string anchor = atBattle ? "battleAnchor" : !split ? "centerAnchor" : save.GetCurrentBranch() == 0 ? "leftAnchor" : "rightAnchor";
                var target = Plugin.Field<Transform>(section, anchor);
                // AddPlayerMarker is called only when the marker is not already active at the
                // target's origin. This matters because the LateUpdate sync calls this every
                // frame.
                if (marker.parent != target || marker.localPosition != Vector3.zero || !marker.gameObject.activeSelf)
                    section.AddPlayerMarker(marker, save.GetCurrentBranch(), atBattle);
            }
            if (!focus) return true;
            // Sections 1–8 pair up two per visited region: s=1,2 read region 0 at its start
            // distance +0 and +1, s=3,4 read region 1, and so on, with s=7,8 reading region 3.
            // Sections 0 and 9, and sections of regions not yet visited, get -1.
            var regions = save.GetVisitedRegions(); for (int s = 0; s < count; s++)
            {
                int branch = -1; if (s > 0 && s < 9)
                {
                    int pair = (s - 1) / 2; if (pair < regions.Count) branch = save.GetRunState().GetChosenBranchAtDistance(RegionRunSetupHelper.GetRegionStartDistance(regions[pair]) + ((s - 1) % 2));
                }
                sections[s].SetChosenBranch(branch);
            }
            var scroll = Plugin.Field<ScrollRect>(screen, "scrollRect");
            // Same scroll rule as ScrollDivineMinimapFromTop, here using the section count capped
            // at 10.
            if (scroll != null) scroll.verticalNormalizedPosition = 1 - Mathf.Clamp01(current / (float)Math.Max(1, count - 3));
            AccessTools.Field(typeof(MinimapScreen), "focusedSectionIndex").SetValue(screen, current);
            return true;
        }
    }
    [HarmonyPatch(typeof(MinimapScreen), "UpdateMapPosition")]
    internal static class PositionDivineMinimapTrain
    {
        /// <summary>
        /// Negated, so the game's own UpdateMapPosition runs only when Sync reports it did not
        /// handle the screen.
        /// </summary>
        internal static bool Prefix(MinimapScreen __instance) => !DivineMinimapPosition.Sync(__instance, true);
    }
    internal static class DivineMinimapSideLayout
    {
        /// <summary>
        /// Re-enables every disabled horizontal or vertical layout group under the layout,
        /// including those on inactive children. It forces an immediate rebuild of the root
        /// RectTransform only when something was re-enabled or force is set. A null layout is
        /// ignored.
        /// </summary>
        internal static void Rebuild(LayoutGroup layout, bool force = false)
        {
            if (layout == null) return;
            bool restored = false;
            foreach (var item in layout.GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>(true))
                if (!item.enabled) { item.enabled = true; restored = true; }
            if (restored | force) LayoutRebuilder.ForceRebuildLayoutImmediate(layout.GetComponent<RectTransform>());
        }
    }
    internal static class DivineRegionMutatorRewards
    {
        /// <summary>
        /// The region mutator rewards among the battle rewards at one distance. A null reward list
        /// gives an empty sequence.
        /// </summary>
        static IEnumerable<RegionMutatorRewardData> AtDistance(SaveManager save, int distance) =>
            save.GetRunData().GetDistanceData(distance).GetBattleRewards(save)?.OfType<RegionMutatorRewardData>() ?? Enumerable.Empty<RegionMutatorRewardData>();

        /// <summary>
        /// Edits the caller's list in place. It drops the records at this distance whose giver id
        /// is not one of that battle's region mutator reward givers, and records at other distances
        /// stay.
        /// </summary>
        internal static void RemoveResourceRewardsAtDistance(SaveManager save, List<SaveData.PregeneratedRelicReward> records, int distance)
        {
            var battleGivers = new HashSet<string>(AtDistance(save, distance).Select(static reward => reward.GetRewardGiverID()), StringComparer.Ordinal);
            records.RemoveAll(record => record.id.location.Distance == distance && !battleGivers.Contains(record.id.rewardGiverID));
        }

        internal static int RestoreMissing(SaveManager save)
        {
            // Restores nothing outside Divine runs or when the run data is not a region run.
            // Returns how many reservations it added.
            if (!SaveSlot.IsRegionDivine(save) || save.GetRunData()?.RegionRunData?.IsRegionRun != true) return 0;
            var records = save.GetPregeneratedRelicRewards(); int restored = 0;
            for (int distance = 0; distance < save.GetRunLength(); distance++) foreach (var reward in AtDistance(save, distance))
            {
                // A reward is treated as reserved when any record at any distance has its giver
                // id.
                if (records.Any(record => record.id.rewardGiverID == reward.GetRewardGiverID())) continue;
                var scenario = save.GetScenarioData(distance);
                // Candidates are the mutators of every pool whose scenario matches this distance's
                // scenario, with nulls dropped and duplicates merged by ordinal id. Example: two
                // pools that both list mutator X give one candidate. X and Y give two. A null
                // scenario matches no pool and gives zero.
                var candidates = save.GetRunData().RegionRunData.RegionMutators.Where(pool => scenario != null && pool.Scenario == scenario).SelectMany(pool => pool.Mutators).Where(mutator => mutator != null).GroupBy(mutator => mutator.GetID(), StringComparer.Ordinal).Select(group => group.First()).ToList();
                if (candidates.Count != 1) { Plugin.Log($"Cannot restore Divine region mutator reward at {distance}: expected one scenario candidate, found {candidates.Count}; no reward was rerolled or skipped."); continue; }
                // The record list is re-read after each add, so later Any checks see the new
                // reservation.
                save.AddPregeneratedRelicReward(reward, new RewardState.Location(distance, 0), candidates[0], false); records = save.GetPregeneratedRelicRewards(); restored++;
                Plugin.Log($"Restored Divine region mutator reservation at {distance}: {candidates[0].GetID()}");
            }
            return restored;
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadRegionMutatorRewards))]
    internal static class RestoreDivineRegionMutatorRewards
    {
        /// <summary>
        /// Runs before the game loads region mutator rewards, so restored reservations exist by
        /// then. Errors are logged and loading continues.
        /// </summary>
        static void Prefix(SaveManager __instance)
        {
            try { DivineRegionMutatorRewards.RestoreMissing(__instance); }
            catch (Exception error) { Plugin.Error(error); }
        }
    }
    internal static class DivineSharedNodeLayout
    {
        /// <summary>
        /// The midpoint of the two positions, moved 120 units vertically per slot away from slot 1.
        /// Example: (0,0) and (200,100) give (100,-70) for slot 0 and (100,170) for slot 2.
        /// </summary>
        internal static Vector2 FixedShopPosition(Vector2 first,Vector2 second,int slot)=>Vector2.Lerp(first,second,.5f)+new Vector2(0,(slot-1)*120);
    }
    internal sealed class DivineSharedNodePlatforms
    {
        readonly List<DivineSharedNodeBackdrop> backdrops=new List<DivineSharedNodeBackdrop>();

        /// <summary>
        /// Looks at the MapSection just before this one among the parent's children, inactive ones
        /// included. The first section, or one not found, yields an empty set.
        /// </summary>
        internal static DivineSharedNodePlatforms Capture(MapSection section)
        {
            var result=new DivineSharedNodePlatforms();
            var sections=section.transform.parent.GetComponentsInChildren<MapSection>(true);
            int index=Array.IndexOf(sections,section);
            if(index<=0)return result;
            foreach(var graphic in sections[index-1].GetComponentsInChildren<Image>(true)){
                var existing=graphic.GetComponent<DivineSharedNodeBackdrop>();
                // An image that already has a backdrop is reused as it is, without scanning its
                // material again.
                if(existing!=null){result.backdrops.Add(existing);continue;}
                var material=graphic.material;
                if(material==null)continue;
                // Checks texture slots _Layer1Tex to _Layer8Tex for the texture named
                // SoulSaviorMap_Overlays and attaches or reuses a backdrop for each match.
                for(int layer=1;layer<=8;layer++){
                    var property="_Layer"+layer.ToString()+"Tex";
                    if(!material.HasProperty(property))continue;
                    var texture=material.GetTexture(property);
                    if(texture==null||texture.name!="SoulSaviorMap_Overlays")continue;
                    var backdrop=graphic.GetComponent<DivineSharedNodeBackdrop>()??graphic.gameObject.AddComponent<DivineSharedNodeBackdrop>();
                    backdrop.Configure(graphic,property,texture);result.backdrops.Add(backdrop);
                }
            }
            Plugin.Log("Fixed-shop background overlays: "+result.backdrops.Count);
            return result;
        }
        /// <summary>
        /// Destroyed backdrops compare equal to null in Unity and are skipped.
        /// </summary>
        internal void Sync(bool active=true){foreach(var backdrop in backdrops)if(backdrop!=null)backdrop.SetDivineLayout(active);}
    }
    internal sealed class DivineSharedNodeBackdrop:MonoBehaviour
    {
        /// <summary>
        /// Shared by all backdrops and keyed by source texture, so each source is read back and
        /// edited only once per process.
        /// </summary>
        static readonly Dictionary<Texture,Texture2D>Copies=new Dictionary<Texture,Texture2D>();
        Image image;string property;Texture original;bool divineLayout;

        internal void Configure(Image target,string textureProperty,Texture source){image=target;property=textureProperty;original=source;}
        /// <summary>
        /// Calls LateUpdate at once, so the change shows without waiting a frame.
        /// </summary>
        internal void SetDivineLayout(bool active){divineLayout=active;LateUpdate();}

        void LateUpdate()
        {
            // Changes only the material clone held by AnimateCardEffects, and only while the image
            // actually uses that clone. The texture is set again only when it differs, and the
            // material is then marked dirty. Because this runs every frame, the texture is
            // reapplied if the clone changes.
            if(image==null||original==null)return;
            var animation=image.GetComponent<AnimateCardEffects>();
            var material=animation==null?null:Plugin.Field<Material>(animation,"_materialClone");
            if(material==null||material!=image.material)return;
            // The edited copy is used only while the Divine layout is on and the current save is
            // Divine. Otherwise the original texture comes back.
            var expected=divineLayout&&SaveSlot.IsRegionDivine()?WithoutSharedPlates(original):original;
            if(material.GetTexture(property)==expected)return;
            material.SetTexture(property,expected);image.SetMaterialDirty();
        }

        /// <summary>
        /// Coordinates are given on an 816×1656 reference and scaled to the texture's size. Two
        /// ellipses centred at x 397.5 and y 341.5 or 546.5, with radii 60 and 58, are made fully
        /// transparent. Rows count from the top while GetPixels32 counts from the bottom, hence
        /// height-1-y. At half size, 408×828, the first band covers rows 141 to 200.
        /// </summary>
        static Texture2D WithoutSharedPlates(Texture source)
        {
            if(Copies.TryGetValue(source,out var existing))return existing;
            var copy=DivineMapPlate.Readback(source);
            try{
                var pixels=copy.GetPixels32();
                foreach(var centreY in new[]{341.5f,546.5f})
                for(int y=Mathf.FloorToInt(source.height*((centreY-59)/1656f));y<Mathf.CeilToInt(source.height*((centreY+59)/1656f));y++)
                for(int x=Mathf.FloorToInt(source.width*(337f/816f));x<Mathf.CeilToInt(source.width*(459f/816f));x++){
                    float dx=(x*816f/source.width-397.5f)/60f,dy=(y*1656f/source.height-centreY)/58f;
                    if(dx*dx+dy*dy<=1f)pixels[(source.height-1-y)*source.width+x]=new Color32(0,0,0,0);
                }
                // Apply(false, true) uploads without mipmaps and drops the CPU-side copy. The copy
                // is cached only after success; on failure it is destroyed and the exception
                // rethrown.
                copy.SetPixels32(pixels);copy.Apply(false,true);copy.name="Divine shared plates removed";
                copy.filterMode=source.filterMode;copy.wrapMode=source.wrapMode;Copies.Add(source,copy);return copy;
            }
            catch{if(copy!=null)Destroy(copy);throw;}
        }
    }

    internal static class FinaleGate
    {
        internal static bool RegionsComplete(SaveManager save)
        {
            // A missing save, run state or run data means incomplete. Otherwise every selectable
            // region index must be visited and at least 1 + 2 × total battles won, for example 9
            // with 4 regions.
            if (save == null || save.GetRunState() == null || save.GetRunData() == null) return false;
            int total = save.GetRunData().RegionRunData.NumSelectableRegions;
            for (int i = 0; i < total; i++) if (!save.HasRegionBeenVisited(i)) return false;
            return save.GetRunState().GetNumBattlesCompleted() >= 1 + 2 * total;
        }
        internal static bool CanFaceFinal(SaveManager save) =>
            RegionsComplete(save) && DivineRunState.GetShards(save) >= Plugin.Settings.finalBossShardThreshold;

        internal static void ShowInsufficientDialog(SaveManager save, ScreenManager screens, GameStateManager game)
        {
            // Button 1 ends the game back to the main menu. Button 2 is given no callback here.
            screens.ShowDialog(new Dialog.Data
            {
                content = DivineText.Format("finale.insufficientShards", Plugin.Settings.finalBossShardThreshold, DivineRunState.GetShards(save)),
                button1Text = DivineText.Get("finale.endExpedition"),
                button2Text = DivineText.Get("common.back"),
                callback1 = () => game.EndGame(GameStateManager.EndGameReason.BackToMainMenu)
            }, null);
        }
    }

    [HarmonyPatch(typeof(RegionSelectionScreen), "Initialize")]
    internal static class LockDivineFinale
    {
        static void Postfix(RegionSelectionScreen __instance)
        {
            // In Divine runs that fail CanFaceFinal, this disables the final boss button and shows
            // its locked indicator. It also turns on the tooltip selectable and its graphic, and
            // fills the tooltip with the shard threshold and the current shard count.
            var save = Plugin.Field<SaveManager>(__instance, "saveManager");
            if (!SaveSlot.IsRegionDivine(save)) return;
            if (FinaleGate.CanFaceFinal(save)) return;
            var finalButton = __instance.FinalBossButton;
            finalButton.Button.interactable = false;
            finalButton.SetSelectedIndicator(false);
            finalButton.SetLockedIndicator(true);
            var tooltipArea = Plugin.Field<GameUISelectableWithNavigation>(__instance, "finalBossTooltipSelectable");
            tooltipArea.gameObject.SetActive(true);
            tooltipArea.targetGraphic.gameObject.SetActive(true);
            Plugin.Field<TooltipProviderComponent>(__instance, "finalBossTooltipProvider")?.SetTooltipLocalized(
                DivineText.Get("finale.title"), GameDescriptionText.Format(DivineText.Format("finale.tooltip", Plugin.Settings.finalBossShardThreshold, DivineRunState.GetShards(save))));
        }
    }

    [HarmonyPatch(typeof(RegionSelectionScreen), "ApplyScreenInput")]
    internal static class PreventLockedFinaleInput
    {
        static bool Prefix(RegionSelectionScreen __instance, CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, ref bool __result)
        {
            var save = Plugin.Field<SaveManager>(__instance, "saveManager");
            if (!SaveSlot.IsRegionDivine(save)) return true;
            // Steps in only when all regions are complete but shards are short. In every other
            // case the game handles input as usual.
            if (save == null || !FinaleGate.RegionsComplete(save) || FinaleGate.CanFaceFinal(save)) return true;
            // When the input matches the continue button, the shard dialog is shown instead.
            // __result is set to true to report the input as handled, and the original is skipped.
            if (!Plugin.Field<GameUISelectableButton>(__instance, "continueButton").TryTrigger(mapping, triggeredUI, triggeredMappingID)) return true;
            FinaleGate.ShowInsufficientDialog(save, Plugin.Field<ScreenManager>(__instance, "screenManager"), Plugin.Field<GameStateManager>(__instance, "gameStateManager"));
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.MoveRegionRunToRegion))]
    internal static class PreventLockedFinaleTransition
    {
        static bool Prefix(GameStateManager __instance, int regionIndex)
        {
            // Only a move to region index -1 is gated; any other index passes. In Divine runs that
            // fail CanFaceFinal, returning false skips the move.
            if (regionIndex != -1) return true;
            var save = Plugin.Field<SaveManager>(__instance, "saveManager");
            return !SaveSlot.IsRegionDivine(save) || FinaleGate.CanFaceFinal(save);
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.BattleComplete))]
    internal static class RecordDivineFinalVictory
    {
        static void Prefix(SaveManager __instance)
        {
            // Records the final boss win before BattleComplete, only for a first-place victory in
            // a Divine run that passes the gate.
            if (!SaveSlot.IsRegionDivine(__instance) ||
                __instance.GetVictorySectionState() != SaveManager.VictorySectionState.VictoryFirstPlace ||
                !FinaleGate.CanFaceFinal(__instance)) return;
            DivineRunState.MarkFinalBossWon(__instance);
        }
    }

    [HarmonyPatch(typeof(MapSection), nameof(MapSection.Initialize))]
    internal static class InstallResourceNodeTemplate
    {
        static void Prefix(MapSection __instance, int mapDistance, AllGameManagers allGameManagers)
        {
            try
            {
                // The Divine flag is passed rather than checked here, so Prepare runs for every
                // map section. Errors are logged so section setup continues. FinishLayout in the
                // postfix is not wrapped.
                ResourceNodeTemplates.Prepare(
                    __instance,
                    SaveSlot.IsRegionDivine(allGameManagers?.GetSaveManager()),
                    mapDistance, allGameManagers);
            }
            catch (Exception error) { Plugin.Error(error); }
        }

        static void Postfix(MapSection __instance) => ResourceNodeTemplates.FinishLayout(__instance);
    }

    internal static class RegionResourcePolicy
    {
        /// <summary>
        /// Id of the game's artifact merchant node data, the source that gets cloned.
        /// </summary>
        const string ArtifactMerchantId = "f57bc1e9-4e86-4abf-af2a-0d56d2b3f59a";
        internal const string ExtraArtifactMerchantId = "DivineWar/ExtraArtifactMerchant";
        static MerchantData extraArtifactMerchant;

        internal static MerchantData GetExtraArtifactMerchant(AllGameData allData)
        {
            // Cloned at most once per process and cached in the static field. A missing source
            // returns null and is tried again on the next call.
            if (extraArtifactMerchant != null) return extraArtifactMerchant;
            var source = allData.FindMapNodeData(ArtifactMerchantId) as MerchantData;
            if (source == null) return null;
            extraArtifactMerchant = UnityEngine.Object.Instantiate(source);
            extraArtifactMerchant.name = ExtraArtifactMerchantId;
            // The private id is set by reflection so the clone answers to ExtraArtifactMerchantId.
            AccessTools.Field(typeof(GameData), "id").SetValue(extraArtifactMerchant, ExtraArtifactMerchantId);
            return extraArtifactMerchant;
        }

        internal static void OnEnter(SaveManager save, int regionIndex)
        {
            // Acts only in Divine runs, for region indexes 0–3 that the save does not list as
            // visited, and stops once four regions are visited. The visited count is the entry
            // order: entering region 2 as the second region calls Apply(save, 1, 2).
            if (!SaveSlot.IsRegionDivine(save) || regionIndex < 0 || regionIndex >= 4 || save.HasRegionBeenVisited(regionIndex)) return;
            int visited = save.GetVisitedRegions().Count;
            if (visited >= 4) return;
            ResourceNodePlan.Apply(save, visited, regionIndex);
        }
    }

    // GameData.id is private with no setter; we clone the artifact Merchant once.
    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.FindMapNodeData))]
    internal static class LoadExtraArtifactMerchant
    {
        /// <summary>
        /// Lookups for the extra merchant id return the clone and skip the original, even when the
        /// clone is null. Every other id goes to the game's lookup.
        /// </summary>
        static bool Prefix(AllGameData __instance, string id, ref MapNodeData __result)
        {
            if (id != RegionResourcePolicy.ExtraArtifactMerchantId) return true;
            __result = RegionResourcePolicy.GetExtraArtifactMerchant(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.MoveRegionRunToRegion))]
    internal static class ApplyRegionResourcePolicy
    {
        static void Prefix(GameStateManager __instance, int regionIndex)
        {
            // Runs before the move; OnEnter returns early for a region the save already lists as
            // visited. Errors are logged so the move still happens.
            try { RegionResourcePolicy.OnEnter(Plugin.Field<SaveManager>(__instance, "saveManager"), regionIndex); }
            catch (Exception error) { Plugin.Error(error); }
        }
        static void Postfix(GameStateManager __instance)
        {
            // After each region move in a Divine run, the save is written with Save(true, false).
            SaveManager save = Plugin.Field<SaveManager>(__instance, "saveManager");
            if (!SaveSlot.IsRegionDivine(save)) return;
            save.Save(true, false);
        }
    }
}
