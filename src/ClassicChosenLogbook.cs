/*
 * Extends the enemy logbook with generated chosen units and marks them as discovered in the
 * compendium. A postfix on the logbook entry list inserts each generated unit directly after the
 * base entry it maps from, reusing that entry's scale and offset. It then appends any generated
 * units not yet placed, ordered by asset key. A second postfix marks a compendium button as
 * discovered when the catalog reports its character ID as generated.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace DivineWar
{
    [HarmonyPatch(typeof(EnemyLogbookSortData), "get_EnemyCharacterDatas")]
    static class ClassicChosenLogbook
    {
        static void Postfix(ref IReadOnlyList<EnemyLogbookSortData.LogbookEnemyEntry> __result)
        {
            var data = AllGameManagers.Instance?.GetSaveManager()?.GetAllGameData();
            // Without save data no catalog can be built, so the original list is kept unchanged.
            if (data == null) return;
            var catalog = ClassicChosenCatalog.For(data);
            var map = catalog.Generated;
            var used = new HashSet<CharacterData>();
            var list = new List<EnemyLogbookSortData.LogbookEnemyEntry>();
            foreach (var entry in __result)
            {
                list.Add(entry);
                // Hidden base entries get no generated neighbour, and the used set stops a unit
                // mapped from two base entries from being listed twice.
                if (entry.CharacterData == null ||
                    !map.TryGetValue(entry.CharacterData, out var unit) ||
                    unit == null ||
                    entry.CharacterData.GetHideInLogbook() ||
                    !used.Add(unit)) continue;
                list.Add(new EnemyLogbookSortData.LogbookEnemyEntry
                {
                    CharacterData = unit,
                    Scale = entry.Scale,
                    Offset = entry.Offset
                });
            }
            foreach (var unit in map.Values
                         .Where(unit => unit != null)
                         .OrderBy(unit => unit.GetAssetKey()))
            {
                if (used.Add(unit)) list.Add(new EnemyLogbookSortData.LogbookEnemyEntry { CharacterData = unit });
            }
            __result = list;
        }
    }

    [HarmonyPatch(typeof(CompendiumSectionEnemies), "InitializeImpl")]
    static class DiscoverClassicChosenLogbookEntries
    {
        static void Postfix(List<CharacterButtonUI> ___baseGameCharacterButtons)
        {
            foreach (var button in ___baseGameCharacterButtons)
                if (ClassicChosenCatalog.IsGenerated(button.CharacterEntry?.CharacterData?.GetID()))
                    button.SetIsDiscovered(true);
        }
    }
}
