/*
 * Converts the confidence level of a FeaturesForPSM into the MatchConfidence scale through an
 * extension method, mapping Peptide1, Peptide2 and Peptide3 to High, Medium and Low.
 */
namespace CYDARIO.Elutator
{
	using CYDARIO.Elutator.Utils;
    using Thermo.Magellan.Proteomics;

    internal static class FeaturesForPSMHelper
	{
        #region Internal Methods

        internal static MatchConfidence PDConfidence(this FeaturesForPSM a)
        {
            // The argument must not be null, since reading ConfidenceLevel on a null reference
            // throws.
            switch(a.ConfidenceLevel)
            {
                case FeaturesForPSM.PSMConfidenceLevel.Peptide1:
                    return MatchConfidence.High;
                case FeaturesForPSM.PSMConfidenceLevel.Peptide2:
                    return MatchConfidence.Medium;
                case FeaturesForPSM.PSMConfidenceLevel.Peptide3:
                    return MatchConfidence.Low;
                // Any level other than the three peptide grades yields None rather than throwing.
                default:
                    return MatchConfidence.None;
            }
        }

        #endregion
    }
}
