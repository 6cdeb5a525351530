/*
 * Describes the update outcome for one manifest domain, either updated or removed, with optional
 * file and manifest modification times. It converts to and from a plist-style dictionary and
 * provides a short display string.
 */
using NORSANEX.Manifests.Extensions;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace NORSANEX.Manifests {
    public struct UpdateResultsItem {
        public enum UpdateStatuses {
            Updated,
            Removed
        }

        public UpdateStatuses Status { get; set; }
        public string Domain { get; set; }
        public DateTime? FileModificationDate { get; set; }
        public DateTime? ModificationTime { get; set; }

        /// <summary>
        /// Only an updated item with a ModificationTime shows a date, formatted by
        /// ToShortDateString in the current culture; a removed item shows Removed even when times
        /// are set.
        /// </summary>
        public string ModificationString {
            get {
                if (Status == UpdateStatuses.Updated &&
                    ModificationTime.HasValue) {
                    return ModificationTime.Value.ToShortDateString();
                }
                return Status == UpdateStatuses.Updated ? "Updated" : "Removed";
            }
        }

        public Dictionary<string, object> ToPropertyList() {
            Dictionary<string, object> propertyList = new Dictionary<string, object>();

            // Statuses are written as lowercase strings, and FromPropertyList recognises only this
            // exact updated spelling.
            switch (Status) {
                case UpdateStatuses.Updated:
                    propertyList["Status"] = "updated";
                    break;
                case UpdateStatuses.Removed:
                    propertyList["Status"] = "removed";
                    break;
            }
            // Domain is written even when null; the dates are written only when present, under the
            // keys FileModificationTime and ManifestModificationTime, which differ from the
            // property names.
            propertyList["Domain"] = Domain;
            if (FileModificationDate.HasValue) {
                propertyList["FileModificationTime"] = FileModificationDate.Value;
            }
            if (ModificationTime.HasValue) {
                propertyList["ManifestModificationTime"] = ModificationTime.Value;
            }

            return propertyList;
        }

        public static UpdateResultsItem FromPropertyList(Dictionary<string, object> propertyList) {
            // Any value other than exactly "updated", including a missing key or "Updated",
            // becomes Removed.
            UpdateStatuses status = propertyList.TryGetProperty<string>("Status") == "updated" ? UpdateStatuses.Updated : UpdateStatuses.Removed;

            return new UpdateResultsItem() {
                Status = status,
                Domain = propertyList.TryGetProperty<string>("Domain"),
                FileModificationDate = propertyList.TryGetProperty<DateTime?>("FileModificationTime"),
                ModificationTime = propertyList.TryGetProperty<DateTime?>("ManifestModificationTime")
            };
        }
    }
}
