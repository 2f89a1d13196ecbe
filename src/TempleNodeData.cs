/*
 * Builds and caches the map node data for the four temple hall kinds, and runs what happens when a
 * player triggers one. Create keys each node by a string id in a static dictionary, so later calls
 * for the same id return the same ScriptableObject. It copies map visuals from a loaded node, then
 * lays kind-specific icons over them. Tooltip text and the claim key depend on kind. TriggerNode
 * pays Boon halls at once, passes Hoard halls to DivineHoard, and for Unit and Spell halls first
 * tries DivineTempleServiceUI.Open, falling back to dialogs.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DivineWar;

internal enum TempleKind { Unit, Spell, Boon, Hoard }

public sealed class TempleNodeData : MapNodeData
{
	/// <summary>
	/// The two prefixes keep the id formats apart: slot 3 in the legacy form gives IdPrefix + "3",
	/// while a Spell hall in slot 2 gives KindPrefix + "Spell.2".
	/// </summary>
	internal const string IdPrefix = "tch.divinewar.temple.v1.";
	internal const string KindPrefix = "tch.divinewar.temple.v2.";
	/// <summary>
	/// A cached node is returned as is, so the kind and visual source from the first call for an id
	/// decide that node for later calls.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, TempleNodeData> Nodes = new System.Collections.Generic.Dictionary<string, TempleNodeData>();

	private TempleKind kind;
	internal TempleKind Kind => kind;

	internal static TempleNodeData GetOrCreate(TempleKind kind, int slot, AllGameData allData, MapNodeData visualSource = null)
	{
		return Create(kind, slot, allData, visualSource, false);
	}

	// Temple ids written before halls had kinds already contain the fixed
	// Unit hall.
	internal static TempleNodeData GetOrCreate(int slot, AllGameData allData, MapNodeData visualSource = null)
	{
		return Create(TempleKind.Unit, slot, allData, visualSource, true);
	}

	private static TempleNodeData Create(TempleKind kind, int slot, AllGameData allData,
		MapNodeData visualSource, bool legacy)
	{
		string id = legacy ? IdPrefix + slot : KindPrefix + kind + "." + slot;
		// On a cache hit the visualSource argument is ignored.
		if (Nodes.TryGetValue(id, out TempleNodeData existing)) return existing;

		TempleNodeData node = UnityEngine.ScriptableObject.CreateInstance<TempleNodeData>();
		node.kind = kind;
		node.name = "DivineWarTemple" + kind + slot;
		// The GameData id is written through reflection so the node reports the computed id.
		AccessTools.Field(typeof(GameData), "id").SetValue(node, id);
		// Never wait for the hall generator to inject a sidecar prefab. The
		// generator may choose a later authored room before DeferredConnect;
		// a null native prefab would then make the entire map empty. If the
		// preferred reference is not loaded, use the first loaded sibling node
		// so the map always remains renderable.
		if (visualSource == null || visualSource.GetMapIconPrefab() == null)
		{
			// Without allData the node keeps the caller's visualSource, which may be null or have
			// no prefab.
			if (allData != null)
			{
				visualSource = allData.FindMapNodeData(
					"a183b211-8a77-4dcb-8790-125884ca9373");
				var nodes = (List<MapNodeData>)AccessTools.Field(typeof(AllGameData), "mapNodeDatas").GetValue(allData);
				// If the looked-up node is missing or has no prefab, the first non-null node with
				// a loaded prefab is used; if there is none, visualSource may stay null and
				// nothing is copied.
				if (visualSource == null || visualSource.GetMapIconPrefab() == null)
					visualSource = nodes.FirstOrDefault(x => x != null && x.GetMapIconPrefab() != null);
			}
		}
		if (visualSource != null)
		{
			// The native map visual also requires an already-authored
			// sidecar. Inherit it before the node becomes reachable.
			foreach (string fieldName in new[] { "mapIcon", "mapIconPrefab", "minimapIcon" })
			{
				FieldInfo field = AccessTools.Field(typeof(MapNodeData), fieldName);
				field.SetValue(node, field.GetValue(visualSource));
			}
		}
		// Kind-specific art replaces the copied icons only when it is available; a null sprite
		// leaves the inherited icon, and mapIconPrefab is always left as inherited.
		UnityEngine.Sprite icon = DivineTempleMapArt.GetDataIcon(kind, false);
		UnityEngine.Sprite minimapIcon = DivineTempleMapArt.GetDataIcon(kind, true);
		if (icon != null)
			AccessTools.Field(typeof(MapNodeData), "mapIcon").SetValue(node, icon);
		if (minimapIcon != null)
			AccessTools.Field(typeof(MapNodeData), "minimapIcon").SetValue(node, minimapIcon);
		Nodes.Add(id, node);
		return node;
	}

	public override string GetTooltipTitle()
	{
		return kind == TempleKind.Unit ? DivineText.Get("node.temple") :
			kind == TempleKind.Spell ? DivineText.Get("node.sanctuary") :
			kind == TempleKind.Boon ? DivineText.Get("node.boon") : DivineText.Get("node.hoard");
	}

	/// <summary>
	/// Classic mode uses a fixed 100 gold; other modes read the node settings.
	/// </summary>
	private static int BoonGold => SaveSlot.CurrentMode == DivineRunMode.DivineClassic ? 100 :
		Plugin.NodeSettings.BoonGold;

	public override string GetTooltipBody()
	{
		return GameDescriptionText.Format(kind == TempleKind.Unit ?
			DivineText.Get("service.templeTooltip") :
			kind == TempleKind.Spell ? DivineText.Format("service.sanctuaryTooltip",
				Plugin.Settings.shardsPerSpellStitch) :
			kind == TempleKind.Boon ? DivineText.Format("service.boonTooltip", BoonGold,
				Plugin.NodeSettings.BoonShards) :
			DivineText.Format(SaveSlot.CurrentMode == DivineRunMode.DivineClassic ?
				"service.classicHoardTooltip" : "service.regionHoardTooltip",
				Plugin.NodeSettings.HoardShards));
	}

	private string Service => kind == TempleKind.Unit ? "unit-main" :
		kind == TempleKind.Spell ? "spell-main" : kind == TempleKind.Boon ? "boon" : "hoard";

	public override bool CanBeTriggered(RewardState.Location location, SaveManager saveManager)
	{
		// Unit and Spell halls stay triggerable after their service is claimed; Boon and Hoard
		// halls stop being triggerable once claimed.
		return Plugin.IsDivine && (kind == TempleKind.Unit || kind == TempleKind.Spell ||
			!DivineRunState.ServiceClaimed(saveManager, location, Service));
	}

	public override bool HasBeenVisited(RewardState.Location location, SaveManager saveManager)
	{
		return Plugin.IsDivine && (DivineRunState.NodeViewed(saveManager, location) ||
			DivineRunState.ServiceClaimed(saveManager, location, Service));
	}

	public override void TriggerNode(RewardState.Location location, SaveManager saveManager,
		ScreenManager screenManager, Action callback = null)
	{
		// A claimed Boon or Hoard hall only hands control back through the callback.
		if (kind is TempleKind.Boon or TempleKind.Hoard && DivineRunState.ServiceClaimed(
			saveManager, location, Service)) { callback?.Invoke(); return; }
		if (kind == TempleKind.Boon)
		{
			saveManager.AdjustGold(SaveSlot.IsClassicDivine(saveManager) ? 100 : Plugin.NodeSettings.BoonGold,
				true, false);
			DivineRunState.AddShards(saveManager, Plugin.NodeSettings.BoonShards);
			// The claim is recorded before the save, so the paid-out Boon is stored as claimed
			// before the callback runs.
			DivineRunState.ClaimService(saveManager, location, Service);
			saveManager.Save(true, false);
			callback?.Invoke();
			return;
		}
		if (kind == TempleKind.Hoard)
		{
			DivineHoard.Start(location, saveManager, screenManager, callback);
			return;
		}
		// The native deck editor is a screen transition. It is owned even
		// after repeated arm/exit while no action is taken.
		if (DivineTempleServiceUI.Open(kind, location, saveManager, screenManager, callback, false))
			return;
		// Reached only when Open returns false; the node is marked viewed and saved before any
		// dialog appears.
		DivineRunState.MarkNodeViewed(saveManager, location);
		saveManager.Save(true, false);
		// A Unit or Spell hall that was already claimed shows a one-button notice instead of the
		// offer.
		if (DivineRunState.ServiceClaimed(saveManager, location, Service))
		{
			screenManager.ShowDialog(new Dialog.Data
			{
				content = DivineText.Get(kind == TempleKind.Spell ? "service.spellUsed" : "service.essenceUsed"),
				button1Text = DivineText.Get("common.leave"),
				callback1 = () => callback?.Invoke()
			}, null);
			return;
		}
		// Button one starts SpellStitch for a Spell hall and TempleSelection for a Unit hall;
		// button two leaves through the callback.
		screenManager.ShowDialog(new Dialog.Data
		{
			content = GameDescriptionText.Format(kind == TempleKind.Spell ?
				DivineText.Format("service.sanctuaryDialog", Plugin.Settings.shardsPerSpellStitch) :
				DivineText.Format("service.templeDialog", Plugin.Settings.shardsPerFusion)),
			button1Text = DivineText.Get(kind == TempleKind.Spell ? "service.fusedSpell" :
				"service.essenceFusion"),
			button2Text = DivineText.Get("common.leave"),
			callback1 = () => { if (kind == TempleKind.Spell) SpellStitch.Start(location, saveManager,
				screenManager, callback); else TempleSelection.Start(location, saveManager, screenManager, callback); },
			callback2 = () => callback?.Invoke()
		}, null);
	}
}
