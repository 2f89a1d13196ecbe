/*
 * Stores a Classic run's temple plan as a text marker in the run's save data and reads nodes back
 * from it. Bind builds the plan once, from the run seed, and encodes each TempleKind as one digit
 * after a fixed prefix. NodeAt reads the digit for a distance and turns it into TempleNodeData.
 * Because the plan lives in save markers, it is kept with the save.
 */
using System;
using System.Linq;

namespace DivineWar;

/// <summary>Stores the deterministic classic layout in native save markers.</summary>
internal static class ClassicNodePlan
{
    private const string Prefix = "tch.divinewar.classic.nodes.v1=";

    internal static void Bind(SaveManager save)
    {
        if (!SaveSlot.IsClassicDivine(save) || save.IsFtueRun || save.IsEndlessRun) return;
        var data = DivineRunState.ActiveData(save);
        var markers = DivineRunState.GetMarkers(data);
        // A null marker list or an existing plan stops here, so running setup again keeps the
        // first plan.
        if (markers is null || markers.Any(x => x.StartsWith(Prefix, StringComparison.Ordinal))) return;
        int count = save.GetRunLengthWithoutTrueFinalBoss();
        if (count < 4) return; // Distances 0-3 always exist.
        // Create writes indices 0 to 3 directly, which is why the count check above has to come
        // first.
        var plan = ClassicRunRules.Create(data.GetSeed(), count);
        // Each kind's numeric value becomes one digit; kinds 3, 1, 1, 2 encode as the prefix
        // followed by "3112".
        markers.Add(Prefix + new string(plan.Select(kind => (char)('0' + kind)).ToArray()));
    }

    internal static TempleNodeData NodeAt(SaveManager save, int distance)
    {
        if (!SaveSlot.IsClassicDivine(save) || distance < 0) return null;
        var markers = DivineRunState.GetMarkers(DivineRunState.ActiveData(save));
        var marker = markers?.Find(x => x.StartsWith(Prefix, StringComparison.Ordinal));
        // An eight-digit plan covers distances 0 to 7; distance 8 gives null.
        if (marker is null || distance >= marker.Length - Prefix.Length) return null;
        int raw = marker[Prefix.Length + distance] - '0';
        // Only digits 0 to 3 map to temple kinds, matching the range that Create produces.
        if (raw is < 0 or > 3) return null;
        return TempleNodeData.GetOrCreate((TempleKind)raw, distance, save.GetAllGameData());
    }
}
