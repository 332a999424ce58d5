/*
 * Extension helpers for PSM feature records: one gives a 0/1 flag for a non-decoy match at a
 * chosen confidence level, the other puts a list into a fixed order.
 */
using CYDARIO.Elutator.Utils;
using System;
using System.Collections.Generic;

namespace CYDARIO.Elutator
{
    internal static class MatchHelper
    {
        /// <summary>
        /// Yields 1 only when TargetDecoy is not -1 and the level matches, so the results can be
        /// added up as a count.
        /// </summary>
        internal static int ConfidentMatch(this FeaturesForPSM a, FeaturesForPSM.PSMConfidenceLevel confLevel)
        {
            if (-1 == a.TargetDecoy)
                return 0;
            if (confLevel != a.ConfidenceLevel)
                return 0;
            return 1;
        }

        /// <summary>
        /// Sorts in place by scan ascending, then score, sequence length and sequence descending.
        /// </summary>
        internal static void SortForStablePercolator(this List<FeaturesForPSM> features)
        {
            features.Sort((FeaturesForPSM a, FeaturesForPSM b) =>
            {
                int diff = 0;
                if (0 != (diff = a.ScanNr.CompareTo(b.ScanNr)))
                    return diff;
                // Negating the comparison reverses the order, so higher scores come first.
                if (0 != (diff = a.AmandaScore.CompareTo(b.AmandaScore)))
                    return -diff;
                if (0 != (diff = a.Sequence.Length.CompareTo(b.Sequence.Length)))
                    return -diff;
                if (0 != (diff = a.Sequence.CompareTo(b.Sequence)))
                    return -diff;
                // Ties are broken by TargetDecoy ascending, so -1 sorts before higher values.
                diff = a.TargetDecoy.CompareTo(b.TargetDecoy);
                return diff;
            });
        }
    }
}
