/*
 * Builds the relic list offered at a Hoard node and stores it in the run's markers under a key
 * that includes the node's distance, so the same node shows the same relics. Offers hands
 * DivineHoardOfferStore a builder and a callback that saves the run. It then splits the stored
 * text after the key prefix on semicolons. Unknown ids and relics that have been reserved since
 * are dropped each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DivineWar
{
    // The Hoard presents a wider bounded selection of class-compatible relics.
    // Reserved relics remain excluded.
    internal static class ClassicHoard
    {
        /// <summary>
        /// Stored entries take the form prefix, distance, "=", then ids joined by ';'. Example for
        /// distance 4: prefix + "4=a;b".
        /// </summary>
        private const string Prefix = "tch.divinewar.classic.hoard.v1=";

        internal static List<CollectableRelicData> Offers(
            SaveManager save, RewardState.Location location)
        {
            SaveData data = DivineRunState.ActiveData(save);
            var markers = DivineRunState.GetMarkers(data);
            AllGameData all = save.GetAllGameData();
            string keyPrefix = Prefix + location.Distance + "=";
            string stored = DivineHoardOfferStore.GetOrCreate(
                markers,
                keyPrefix,
                () => BuildIdentities(save, all, markers, location),
                () => save.Save(true, false));
            // Reservation is checked again on every read, so a relic reserved after storing
            // disappears from the offer.
            return stored.Substring(keyPrefix.Length)
                .Split(';')
                .Where(id => id.Length != 0)
                .Select(all.FindCollectableRelicData)
                .Where(relic => relic != null && !save.IsRelicReserved(relic.GetID()))
                .ToList();
        }

        private static List<string> BuildIdentities(SaveManager save, AllGameData all,
            List<string> markers, RewardState.Location location)
        {
            // Without this reward's draft pool, no relics are offered.
            var draftData = all.FindRewardDataByName(
                "BlessingDraftRewardBig") as RelicDraftRewardData;
            if (draftData?.DraftPool == null)
                return new List<string>();
            var banned = new List<string>();
            // The pool combines non-class relics with non-starting relics of both the main class
            // and the subclass.
            var eligible = RelicPoolHelper.GetNonClassRelics(draftData.DraftPool, save, banned);
            eligible.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(
                draftData.DraftPool, save, save.GetMainClass(), banned));
            eligible.AddRange(RelicPoolHelper.GetNonStartingRelicsForClass(
                draftData.DraftPool, save, save.GetSubClass(), banned));
            // Takes the newest Hoard marker from any distance; the ids after its second '=' count
            // as recently offered.
            string previous = markers.LastOrDefault(value =>
                value.StartsWith(Prefix, StringComparison.Ordinal));
            var recent = previous == null
                ? new HashSet<string>()
                : new HashSet<string>(previous.Substring(
                    previous.IndexOf('=', Prefix.Length) + 1).Split(';'));
            // The seed depends on the run seed and the distance, so one node always shuffles the
            // same way.
            int seed = DivineRunState.ActiveData(save).GetSeed() * 397 ^
                location.Distance ^ 0x177213A;
            var random = new Random(seed);
            // Sorting the ids ordinally before drawing makes each random key independent of pool
            // order. Relics not recently offered come first, ties are broken by their random key,
            // and HoardOfferCount limits the result.
            return eligible
                .Where(relic => relic != null && !save.IsRelicReserved(relic.GetID()))
                .Select(relic => relic.GetID())
                .Distinct().OrderBy(id => id, StringComparer.Ordinal)
                .Select(id => (id, recent: recent.Contains(id), random.Next()))
                .OrderBy(value => value.recent).ThenBy(value => value.Item3)
                .Take(Plugin.NodeSettings.HoardOfferCount)
                .Select(value => value.id).ToList();
        }
    }
}
