/*
 * Update result for one domain: a status, the domain name and an optional modification time, plus
 * a display string derived from them.
 */
using System;

namespace NORSANEX.Manifests
{
    public struct UpdateResultsItem
    {
        public UpdateStatuses Status { get; set; }

        public string Domain { get; set; }
        public DateTime? ModificationTime { get; set; }

        /// <summary>
        /// Updated with a time gives the short date in the current culture, Updated without one
        /// gives "Updated", and Removed gives "Removed".
        /// </summary>
        public string ModificationString
        {
            get
            {
                if (Status == UpdateStatuses.Updated)
                {
                    if (ModificationTime.HasValue)
                    {
                        return ModificationTime.Value.ToShortDateString();
                    }
                    return "Updated";
                }
                return "Removed";
            }
        }

        public enum UpdateStatuses
        {
            Updated,
            Removed
        }
    }
}
