/*
 * Arranges a map section's shared and side nodes for Divine runs. On the first Divine call,
 * Prepare moves the first pact node into the shared list and records original anchored positions
 * in a SlotState keyed weakly by section. Every Divine call reads the run's node state at that
 * distance and picks a layout: a fixed column when three or more nodes are shared and one is the
 * extra artifact merchant, a spread layout for other cases of three or more shared nodes, or the
 * original positions. A side with three or more nodes of its own gets its third node moved to a
 * triangle apex. Plates are child images created once and then toggled. A non-Divine call undoes
 * all of this and drops the state, and FinishLayout reorders the column plates afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar;

/// <summary>
/// In Divine runs, borrows the first pact node as an extra shared node, lays
/// out the shared and side nodes and gives moved nodes a stone plate. Outside
/// Divine runs the native layout is restored.
/// </summary>
internal static class ResourceNodeTemplates
{
    /// <summary>
    /// Keyed weakly, so an entry never keeps a section alive. An entry's presence means the extra
    /// node has been borrowed from the pact list.
    /// </summary>
    private static readonly ConditionalWeakTable<MapSection, SlotState> States = new();

    /// <summary>
    /// Requires at least two shared nodes. The pact list only has to be non-empty on the first
    /// Divine call, when the extra node is borrowed.
    /// </summary>
    internal static void Prepare(MapSection section, bool divine, int mapDistance, AllGameManagers managers)
    {
        List<MapNodeUI> shared = Plugin.Field<List<MapNodeUI>>(section, "sharedMapNodes");
        List<MapNodeUI> extras = Plugin.Field<List<MapNodeUI>>(section, "pactMapNodes");
        if (shared == null || extras == null || shared.Count < 2)
        {
            return;
        }

        if (divine)
        {
            ResourceNodePlan.RepairOldBannerNodes(managers?.GetSaveManager(), mapDistance);
            // Capture happens once per section, so the stored originals are the positions before
            // any move, not positions left by an earlier layout.
            if (!States.TryGetValue(section, out SlotState state))
            {
                if (extras.Count == 0)
                {
                    return;
                }

                MapNodeUI extra = extras[0];
                MapNodeUI firstNode = shared[0];
                MapNodeUI secondNode = shared[1];
                RectTransform firstTransform = firstNode.GetComponent<RectTransform>();
                RectTransform secondTransform = secondNode.GetComponent<RectTransform>();
                RectTransform extraTransform = extra.GetComponent<RectTransform>();
                if (firstTransform == null || secondTransform == null || extraTransform == null)
                {
                    return;
                }

                state = new SlotState
                {
                    First = firstNode,
                    Second = secondNode,
                    Extra = extra,
                    OriginalFirst = firstTransform.anchoredPosition,
                    OriginalSecond = secondTransform.anchoredPosition,
                    OriginalExtra = extraTransform.anchoredPosition,
                    Left = CaptureSide(section, "leftMapNodes"),
                    Right = CaptureSide(section, "rightMapNodes"),
                };
                States.Add(section, state);
                // From here the extra node counts as a shared slot until the non-Divine branch
                // puts it back at the front of the pact list.
                extras.RemoveAt(0);
                shared.Add(extra);
            }

            int count = CountSharedNodes(managers?.GetSaveManager(), mapDistance);
            // Column layout needs both at least three shared nodes and a shared artifact merchant.
            state.Column = count >= 3 && HasSharedArtifactShop(managers?.GetSaveManager(), mapDistance);
            RectTransform first = state.First.GetComponent<RectTransform>();
            RectTransform second = state.Second.GetComponent<RectTransform>();
            RectTransform extraRect = state.Extra.GetComponent<RectTransform>();
            // All three positions come from the original first and second positions with slot
            // indices 0 to 2, so repeated calls give the same column.
            if (state.Column)
            {
                state.NativePlatforms ??= DivineSharedNodePlatforms.Capture(section);
                first.anchoredPosition = DivineSharedNodeLayout.FixedShopPosition(state.OriginalFirst, state.OriginalSecond, 0);
                second.anchoredPosition = DivineSharedNodeLayout.FixedShopPosition(state.OriginalFirst, state.OriginalSecond, 1);
                extraRect.anchoredPosition = DivineSharedNodeLayout.FixedShopPosition(state.OriginalFirst, state.OriginalSecond, 2);
                EnsureColumnBase(state.First, ref state.FirstBase);
                EnsureColumnBase(state.Second, ref state.SecondBase);
                EnsureExtraBase(state);
                ConfigureColumnBase(state.ExtraBase);
                state.ExtraBase.SetActive(true);
                state.NativePlatforms.Sync(true);
                Plugin.Log("Divine fixed-shop shared column: distance=" + mapDistance + ", center=" + second.anchoredPosition);
            }
            else if (count >= 3)
            {
                if (state.FirstBase != null)
                {
                    state.FirstBase.SetActive(false);
                }

                state.NativePlatforms?.Sync(false);
                first.anchoredPosition = state.OriginalFirst;
                second.anchoredPosition = state.OriginalSecond;
                if (Vector2.Distance(first.anchoredPosition, second.anchoredPosition) < 155f)
                {
                    second.anchoredPosition = PlaceShared(state, first.anchoredPosition + new Vector2(-175f, 0f), first.anchoredPosition);
                    if (state.SecondBase == null)
                    {
                        state.SecondBase = CreateBase(state.Second, "Divine second shared node base");
                    }

                    state.SecondBase.SetActive(true);
                }
                else if (state.SecondBase != null)
                {
                    state.SecondBase.SetActive(false);
                }

                extraRect.anchoredPosition = PlaceShared(
                    state,
                    first.anchoredPosition + new Vector2(175f, 0f),
                    first.anchoredPosition,
                    second.anchoredPosition);
                EnsureExtraBase(state);
                state.ExtraBase.SetActive(true);
                Plugin.Log("Divine shared-node template: distance=" + mapDistance + ", extra=" + extraRect.anchoredPosition);
            }
            else
            {
                if (state.FirstBase != null)
                {
                    state.FirstBase.SetActive(false);
                }

                state.NativePlatforms?.Sync(false);
                RestorePositions(state);
                if (state.ExtraBase != null)
                {
                    state.ExtraBase.SetActive(false);
                }

                if (state.SecondBase != null)
                {
                    state.SecondBase.SetActive(false);
                }
            }

            // Only the left side uses the opening strip placement, and only at distance 0.
            PrepareSide(state.Left, CountSideNodes(managers?.GetSaveManager(), mapDistance, 0) >= 3, mapDistance == 0);
            PrepareSide(state.Right, CountSideNodes(managers?.GetSaveManager(), mapDistance, 1) >= 3);
            Sort(section);
        }
        else if (States.TryGetValue(section, out SlotState slotState))
        {
            // The extra node goes back to index 0 of the pact list, where it was taken from. The
            // Contains check keeps it from being inserted twice.
            shared.Remove(slotState.Extra);
            if (!extras.Contains(slotState.Extra))
            {
                extras.Insert(0, slotState.Extra);
            }

            RestorePositions(slotState);
            slotState.NativePlatforms?.Sync(false);
            if (slotState.FirstBase != null)
            {
                slotState.FirstBase.SetActive(false);
            }

            if (slotState.ExtraBase != null)
            {
                slotState.ExtraBase.SetActive(false);
            }

            if (slotState.SecondBase != null)
            {
                slotState.SecondBase.SetActive(false);
            }

            PrepareSide(slotState.Left, false);
            PrepareSide(slotState.Right, false);
            Sort(section);
            // Dropping the state means the next Divine call captures fresh originals and borrows
            // the node again.
            _ = States.Remove(section);
        }
    }

    /// <summary>
    /// Counts entries of the first branch that also appear in the second. For example, [A,B,C] and
    /// [B,C,D] give 2, and a duplicate in the first branch is counted twice. Fewer than two
    /// branches give 0.
    /// </summary>
    private static int CountSharedNodes(SaveManager save, int distance)
    {
        NodeState state = save?.GetRunState()?.GetNodeStateAtDistance(distance, false);
        if (state == null || state.mapNodes.Count < 2)
        {
            return 0;
        }

        List<MapNodeData> left = state.mapNodes[0].Nodes;
        List<MapNodeData> right = state.mapNodes[1].Nodes;
        int count = 0;
        foreach (MapNodeData entry in left)
        {
            if (right.Contains(entry))
            {
                ++count;
            }
        }

        return count;
    }

    internal static void FinishLayout(MapSection section)
    {
        if (!States.TryGetValue(section, out SlotState state))
        {
            return;
        }

        // Plates are only rearranged for the column layout in a Divine region.
        if (!state.Column || !SaveSlot.IsRegionDivine())
        {
            return;
        }

        foreach (GameObject plate in new[] { state.FirstBase, state.SecondBase, state.ExtraBase })
        {
            if (plate == null)
            {
                continue;
            }

            // Making the plate the first child draws it behind the node's other children. It sits
            // 50 units lower when the node has a DivineTempleStoneBase child.
            plate.transform.SetAsFirstSibling();
            RectTransform rect = plate.GetComponent<RectTransform>();
            rect.anchoredPosition = ((RectTransform)rect.parent).Find("DivineTempleStoneBase") != null
                ? new Vector2(0f, -50f)
                : Vector2.zero;
        }
    }

    private static bool HasSharedArtifactShop(SaveManager save, int distance)
    {
        NodeState state = save?.GetRunState()?.GetNodeStateAtDistance(distance, false);
        if (state?.mapNodes == null || state.mapNodes.Count < 2)
        {
            return false;
        }

        List<MapNodeData> right = state.mapNodes[1].Nodes;
        // The merchant counts only when the same entry is present in both branches. The ID must
        // match exactly.
        return state.mapNodes[0].Nodes.Exists(entry =>
            entry.GetID() == "DivineWar/ExtraArtifactMerchant" && right.Contains(entry));
    }

    /// <summary>
    /// Returns the number of nodes on one branch that are not shared. For example, 4 nodes with 2
    /// shared give 2, and the result is never below 0. At distance 0 with a single branch, branch 0
    /// gets all the nodes and branch 1 gets none.
    /// </summary>
    private static int CountSideNodes(SaveManager save, int distance, int branch)
    {
        NodeState state = save?.GetRunState()?.GetNodeStateAtDistance(distance, false);
        if (state == null || branch >= state.mapNodes.Count)
        {
            return 0;
        }

        if (distance == 0 && state.mapNodes.Count == 1)
        {
            return branch == 0 ? state.mapNodes[0].Nodes.Count : 0;
        }

        return Math.Max(0, state.mapNodes[branch].Nodes.Count - CountSharedNodes(save, distance));
    }

    /// <summary>
    /// Needs at least three nodes. Only the third node's position is stored, because it is the only
    /// side node that moves.
    /// </summary>
    private static SideSlot CaptureSide(MapSection section, string field)
    {
        List<MapNodeUI> nodes = Plugin.Field<List<MapNodeUI>>(section, field);
        if (nodes == null || nodes.Count < 3)
        {
            return null;
        }

        RectTransform rect = nodes[2].GetComponent<RectTransform>();
        return rect == null
            ? null
            : new SideSlot
            {
                First = nodes[0],
                Second = nodes[1],
                Third = nodes[2],
                OriginalThird = rect.anchoredPosition,
            };
    }

    /// <summary>
    /// Without a third slot, the third node goes back to its original place and its plate is
    /// hidden. The apex distance is sqrt(165² − stride²/4), so nodes 200 apart put the third node
    /// about 131 units from their midpoint. At a stride of 330 or more, or near 0, the third node
    /// sits at the midpoint itself.
    /// </summary>
    private static void PrepareSide(SideSlot slot, bool useThird, bool openingStrip = false)
    {
        if (slot == null)
        {
            return;
        }

        RectTransform rect = slot.Third.GetComponent<RectTransform>();
        if (!useThird)
        {
            rect.anchoredPosition = slot.OriginalThird;
            if (slot.Base != null)
            {
                slot.Base.SetActive(false);
            }

            return;
        }

        RectTransform first = slot.First.GetComponent<RectTransform>();
        RectTransform second = slot.Second.GetComponent<RectTransform>();
        Vector2 a = first.anchoredPosition;
        Vector2 b = second.anchoredPosition;
        Vector2 midpoint = Vector2.Lerp(a, b, 0.5f);
        Vector2 axis = b - a;
        float stride = axis.magnitude;
        // Put the third node at the apex of a triangle with 165-unit legs,
        // on the side where it originally sat.
        if (openingStrip)
        {
            // The opening strip puts the third node 15 units left of and 180 units below the
            // leftmost of the first two nodes.
            midpoint = (a.x <= b.x ? a : b) + new Vector2(-15f, -180f);
        }
        else if (stride > .01f && stride < 330f)
        {
            // A unit perpendicular to the axis between the two nodes, flipped if needed so it
            // points toward where the third node originally was.
            Vector2 normal = new Vector2(-axis.y, axis.x) / stride;
            if (Vector2.Dot(normal, slot.OriginalThird - midpoint) < 0f)
            {
                normal = -normal;
            }

            float apex = Mathf.Sqrt((165f * 165f) - ((stride * stride) / 4f));
            midpoint += normal * apex;
        }

        rect.anchoredPosition = midpoint;
        if (slot.Base == null)
        {
            slot.Base = CreateBase(slot.Third, "Divine side node base");
        }

        slot.Base.SetActive(true);
    }

    private static void RestorePositions(SlotState state)
    {
        state.First.GetComponent<RectTransform>().anchoredPosition = state.OriginalFirst;
        state.Second.GetComponent<RectTransform>().anchoredPosition = state.OriginalSecond;
        state.Extra.GetComponent<RectTransform>().anchoredPosition = state.OriginalExtra;
    }

    /// <summary>
    /// Tries the offsets in order and skips candidates more than 350 horizontally or 230 vertically
    /// from the original first position. Each candidate's score is its distance to the nearest
    /// occupied point or side node. The first candidate scoring at least 165 is returned, otherwise
    /// the best-scoring one. If every candidate is out of bounds, preferred is returned unchanged.
    /// </summary>
    private static Vector2 PlaceShared(SlotState state, Vector2 preferred, params Vector2[] occupied)
    {
        Vector2[] offsets =
        {
            Vector2.zero,
            new Vector2(185f, 0f),
            new Vector2(-185f, 0f),
            new Vector2(0f, 165f),
            new Vector2(0f, -165f),
            new Vector2(-185f, 105f),
            new Vector2(185f, 105f),
            new Vector2(-185f, -105f),
            new Vector2(185f, -105f),
            new Vector2(-285f, 0f),
            new Vector2(285f, 0f),
        };
        Vector2 best = preferred;
        float bestScore = -1f;
        Vector2 bounds = state.OriginalFirst;
        foreach (Vector2 offset in offsets)
        {
            Vector2 candidate = preferred + offset;
            if (Mathf.Abs(candidate.x - bounds.x) > 350f || Mathf.Abs(candidate.y - bounds.y) > 230f)
            {
                continue;
            }

            float score = float.MaxValue;
            foreach (Vector2 other in occupied)
            {
                score = Mathf.Min(score, Vector2.Distance(candidate, other));
            }

            foreach (SideSlot side in new[] { state.Left, state.Right })
            {
                if (side == null)
                {
                    continue;
                }

                score = Mathf.Min(score, Vector2.Distance(candidate, side.First.GetComponent<RectTransform>().anchoredPosition));
                score = Mathf.Min(score, Vector2.Distance(candidate, side.Second.GetComponent<RectTransform>().anchoredPosition));
            }

            if (score >= 165f)
            {
                return candidate;
            }

            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        return best;
    }

    private static void EnsureExtraBase(SlotState state)
    {
        if (state.ExtraBase != null)
        {
            return;
        }

        state.ExtraBase = CreateBase(state.Extra, "Divine shared node base");
    }

    /// <summary>
    /// The plate is passed by ref so a newly created plate is stored in the caller's state field.
    /// </summary>
    private static void EnsureColumnBase(MapNodeUI node, ref GameObject plate)
    {
        if (plate == null)
        {
            plate = CreateBase(node, "Divine column node base");
        }

        ConfigureColumnBase(plate);
        plate.SetActive(true);
    }

    /// <summary>
    /// Re-anchors the plate to the parent node's pivot, centres it and resizes it. This also resets
    /// plates first created for the other layouts.
    /// </summary>
    private static void ConfigureColumnBase(GameObject plate)
    {
        RectTransform rect = plate.GetComponent<RectTransform>();
        RectTransform node = (RectTransform)rect.parent;
        rect.anchorMin = rect.anchorMax = node.pivot;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(114f, 112f);
    }

    /// <summary>
    /// The plate is the node's first child, so it draws beneath the node. It does not take
    /// raycasts, so clicks still reach the node, and the image is disabled when no sprite is
    /// available.
    /// </summary>
    private static GameObject CreateBase(MapNodeUI node, string name)
    {
        GameObject plate = new(name, typeof(RectTransform), typeof(Image));
        RectTransform rect = plate.GetComponent<RectTransform>();
        rect.SetParent(node.transform, false);
        rect.SetAsFirstSibling();
        rect.anchorMin = rect.anchorMax = ((RectTransform)node.transform).pivot;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(114f, 112f);
        Image image = plate.GetComponent<Image>();
        image.sprite = DivineMapPlate.GetSprite();
        image.enabled = image.sprite != null;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return plate;
    }

    private static void Sort(MapSection section)
    {
        // Re-sorting after nodes move keeps the obstacle draw order in step with the new
        // positions.
        Plugin.Field<MapObstacleSorter>(section, "obstacleSorter")?.SortObstacles();
    }

    /// <summary>
    /// Layout record for one section: the borrowed node, the original positions and plates that are
    /// created lazily.
    /// </summary>
    private sealed class SlotState
    {
        internal MapNodeUI First;
        internal MapNodeUI Second;
        internal MapNodeUI Extra;

        // anchoredPosition is relative to the RectTransform's own pivot/anchors.
        // We must restore and offset positions in that local coordinate space.
        internal Vector2 OriginalFirst;
        internal Vector2 OriginalSecond;
        internal Vector2 OriginalExtra;

        internal GameObject ExtraBase;
        internal GameObject FirstBase;
        internal GameObject SecondBase;
        /// <summary>
        /// Captured on the first column layout and kept for later calls.
        /// </summary>
        internal DivineSharedNodePlatforms NativePlatforms;
        /// <summary>
        /// Set on every Divine Prepare and read by FinishLayout.
        /// </summary>
        internal bool Column;
        internal SideSlot Left;
        internal SideSlot Right;
    }

    /// <summary>
    /// One side's first three nodes. Only Third is ever moved, and Base is its plate, created on
    /// first use.
    /// </summary>
    private sealed class SideSlot
    {
        internal MapNodeUI First;
        internal MapNodeUI Second;
        internal MapNodeUI Third;
        internal Vector2 OriginalThird;
        internal GameObject Base;
    }
}
