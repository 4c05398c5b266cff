/*
 * Labels a map as outside, lobby or gameplay. A map with no levels is outside. A map is a lobby if
 * its data names any of three CollabUtils2 entities or triggers, or a loaded entity derives from
 * the chapter panel trigger type. Anything else is gameplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CelesteAutoRecord.Core;
using Celeste;
using Monocle;

namespace CelesteAutoRecord.Mod {
    internal static class MapClassifier {
        private const string ChapterPanelType = "Celeste.Mod.CollabUtils2.Triggers.ChapterPanelTrigger";

        public static bool IsChapterPanelType(Type type) {
            // Compares full names along the base-type chain, so subclasses match without any
            // reference to that type.
            for (var current = type; current != null; current = current.BaseType) {
                if (current.FullName == ChapterPanelType) return true;
            }
            return false;
        }

        public static CaptureLocation Classify(MapData map, IEnumerable<Entity>? loadedEntities = null) {
            if (map?.Levels == null || map.Levels.Count == 0) return CaptureLocation.OutsideMap;
            // Missing entity or trigger lists count as empty.
            foreach (var entity in map.Levels.SelectMany(l => (l.Entities ?? new()).Concat(l.Triggers ?? new())))
                if (entity.Name is "CollabUtils2/ChapterPanelTrigger" or "CollabUtils2/ExitFromGymTrigger" or "CollabUtils2/WarpPedestal")
                    return CaptureLocation.LobbyMap;
            if (loadedEntities is not null && loadedEntities.Any(entity => IsChapterPanelType(entity.GetType())))
                return CaptureLocation.LobbyMap;
            return CaptureLocation.GameplayMap;
        }
    }
}
