/*
 * Remembers which collectibles a session already had and reports only those gained since. Reset
 * snapshots strawberries, keys, cassette, heart and summit gems. TakeNew then yields one string
 * per new item and adds it to the snapshot, so each item is reported once.
 */
using Celeste;
using System.Collections.Generic;

namespace CelesteAutoRecord.Mod {
    internal sealed class CollectibleTracker {
        private readonly HashSet<EntityID> berries = new();
        private readonly HashSet<EntityID> keys = new();
        /// <summary>
        /// Summit gems are packed as bits: gem i sets bit i, so gems 0 and 2 give 5.
        /// </summary>
        public void Reset(Session session) { berries.Clear(); berries.UnionWith(session.Strawberries); keys.Clear(); keys.UnionWith(session.Keys); cassette = session.Cassette; heart = session.HeartGem; gems = 0; for (var i = 0; i < session.SummitGems.Length; i++) if (session.SummitGems[i]) gems |= 1 << i; }
        private bool cassette, heart;
        private int gems;

        /// <summary>
        /// This is a lazy iterator, so the snapshot only updates as results are enumerated. Items
        /// not yet reached by a partial enumeration are reported by a later call.
        /// </summary>
        public IEnumerable<string> TakeNew(Session session) {
            foreach (var id in session.Strawberries) if (berries.Add(id)) yield return "strawberry:" + id.Key;
            foreach (var id in session.Keys) if (keys.Add(id)) yield return "key:" + id.Key;
            if (session.Cassette && !cassette) { cassette = true; yield return "cassette"; }
            if (session.HeartGem && !heart) { heart = true; yield return "heart"; }
            for (var i = 0; i < session.SummitGems.Length; i++) if (session.SummitGems[i] && (gems & (1 << i)) == 0) { gems |= 1 << i; yield return "summit:" + i; }
        }
    }
}
