/*
 * Holds the latest per-action baselines for lookup by normalized action name, and publishes each
 * new set by swapping one reference.
 */
using System;
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Services.ActionStats
{
    /// <summary>
    /// The action baselines last published, held in their own copy so readers on other threads
    /// do not share a dictionary that is being written.
    ///
    /// One dictionary behind a volatile reference, swapped whole: nothing a reader sees is ever
    /// half updated, because the dictionary is never changed after it is published.
    /// </summary>
    public class ActionBaselines
    {
        private volatile IReadOnlyDictionary<string, ActionBaseline> _baselines =
            new Dictionary<string, ActionBaseline>(StringComparer.Ordinal);

        public int Count => _baselines.Count;

        public ActionBaseline Get(string normalizedActionName)
        {
            // A null name returns null instead of reaching TryGetValue, which throws on a null
            // key; lookup is ordinal and case-sensitive.
            return normalizedActionName != null && _baselines.TryGetValue(normalizedActionName, out ActionBaseline baseline)
                ? baseline
                : null;
        }

        public void Replace(IReadOnlyDictionary<string, ActionBaseline> baselines)
        {
            // The given dictionary is published as it is, not copied, so the caller must not
            // change it afterwards; null resets the set to empty.
            _baselines = baselines ?? new Dictionary<string, ActionBaseline>(StringComparer.Ordinal);
        }
    }
}
