/*
 * Moves the Classic map node marker by configured offsets and later puts it back where native code
 * placed it. Apply records the marker's parent, anchored position, rotation, scale and sibling
 * index for its map section, then shifts it and, if configured, moves it in front of the section's
 * other children. Restore writes those values back and drops the record. Restore must run before
 * the next Apply for the same section, because ConditionalWeakTable.Add throws when a key already
 * exists. The table holds its keys weakly, so saved entries do not keep sections alive.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DivineWar;

internal static class ClassicMapNodePlacement
{
    /// <summary>
    /// This is the native transform state, captured just before Apply changes anything.
    /// </summary>
    private sealed class NativePlacement
    {
        internal RectTransform Marker;
        internal Transform Parent;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
        internal int Sibling;
    }

    /// <summary>
    /// There is at most one snapshot per section.
    /// </summary>
    private static readonly ConditionalWeakTable<MapSection, NativePlacement> Placements = new();

    internal static void Restore(MapSection section, MapObstacleSorter sorter)
    {
        if (!Placements.TryGetValue(section, out var saved)) return;
        // The entry is removed first, so it is gone even when the saved objects were destroyed,
        // and a later Apply can add a new one.
        Placements.Remove(section);

        var marker = saved.Marker;
        // Unity's null check is also true for destroyed objects, so a destroyed marker or parent
        // makes the restore a no-op.
        if (marker == null || saved.Parent == null) return;
        // Rotation and scale only change when Apply reparents with world position kept, so they
        // only need resetting when the parent differs.
        if (marker.parent != saved.Parent)
        {
            marker.SetParent(saved.Parent, false);
            marker.localRotation = saved.Rotation;
            marker.localScale = saved.Scale;
        }

        // The position is restored in every case, which undoes the offset even when the parent
        // never changed.
        marker.anchoredPosition3D = saved.Position;
        marker.SetSiblingIndex(saved.Sibling);
        SortIfNeeded(sorter, saved.Parent);
    }

    internal static void Apply(MapSection section, MapObstacleSorter sorter, MapNodeUI marker, int distance)
    {
        var rect = marker.GetComponent<RectTransform>();
        if (rect == null) return;

        // A distance with no entry gives (0, 0, false), which means no move.
        var (x, y, foreground) = Plugin.ClassicNodeLayout.At(distance);
        var parent = rect.parent;
        var sectionParent = section.transform;
        // Reordering is only needed for a foreground node that is not already the section's last
        // child; a marker that is already last under the section gives false.
        var reorder = foreground && (parent != sectionParent || rect.GetSiblingIndex() != sectionParent.childCount - 1);
        Plugin.Log($"Classic divine node: distance={distance}, section={section.name}, " +
                   $"anchor={rect.anchoredPosition}, offset=({x}, {y}), " +
                   $"layer={(foreground ? "section foreground" : parent.name)}");
        // When nothing moves, nothing is saved, and the next Restore returns at once.
        if (x == 0 && y == 0 && !reorder) return;

        Placements.Add(section, new NativePlacement
        {
            Marker = rect,
            Parent = parent,
            Position = rect.anchoredPosition3D,
            Rotation = rect.localRotation,
            Scale = rect.localScale,
            Sibling = rect.GetSiblingIndex()
        });
        rect.anchoredPosition += new Vector2(x, y);
        if (reorder)
        {
            // Keeping the world position moves the marker to the new parent without a visible
            // jump; its local values change to match.
            if (parent != sectionParent) rect.SetParent(sectionParent, true);
            rect.SetAsLastSibling();
        }
        // Only a vertical shift or a reorder triggers a sort, and the sort uses the original
        // parent.
        if (y != 0 || reorder) SortIfNeeded(sorter, parent);
    }

    private static void SortIfNeeded(MapObstacleSorter sorter, Transform parent)
    {
        // A sort only happens when the given parent is the sorter's own transform.
        if (sorter != null && parent == sorter.transform) sorter.SortObstacles();
    }
}
