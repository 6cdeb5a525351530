/*
 * Records when manifests were last updated along with the per-domain outcomes, converts that
 * record to and from a plist-style dictionary, and compares records by value.
 */
using System;
using System.Collections.Generic;
using NORSANEX.Manifests.Extensions;
using System.Linq;

namespace NORSANEX.Manifests {
    public class LastUpdates : IEquatable<LastUpdates> {
        public DateTime UpdateTime;
        public List<UpdateResultsItem> UpdateResultsItems;

        /// <summary>
        /// Each result item becomes its own nested dictionary, the shape FromPropertyList reads
        /// back.
        /// </summary>
        public Dictionary<string, object> ToPropertyList() {
            return new Dictionary<string, object>() {
                ["updateTime"] = UpdateTime,
                ["updateResultsItems"] = UpdateResultsItems.Select(item => item.ToPropertyList()).ToList()
            };
        }

        public static LastUpdates FromPropertyList(Dictionary<string, object> propertyList) {
            DateTime updateTime = propertyList.TryGetProperty<DateTime>("updateTime");
            // Entries that are not dictionaries are dropped by OfType instead of failing the whole
            // read.
            List<UpdateResultsItem> updateResultsItems = propertyList
                .TryGetProperty<List<object>>("updateResultsItems")
                ?.OfType<Dictionary<string, object>>()
                .Select(item => UpdateResultsItem.FromPropertyList(item))
                .ToList();

            // A missing results list makes the whole record unreadable, even when updateTime is
            // present.
            if (updateResultsItems == null)
                return null;

            return new LastUpdates() {
                UpdateTime = updateTime,
                UpdateResultsItems = updateResultsItems
            };
        }

        /// <summary>
        /// A null other is never equal; otherwise the times must match exactly and the item lists
        /// go through Utilities.SequencesEqualOrBothNull.
        /// </summary>
        public bool Equals(LastUpdates other) {
            return
                other != null &&
                UpdateTime == other.UpdateTime &&
                Utilities.SequencesEqualOrBothNull(UpdateResultsItems, other.UpdateResultsItems);
        }
    }
}
