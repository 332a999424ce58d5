using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace CYDARIO.Elutator.Utils
{
    /// <summary>
    /// One peak matched to a fragment ion or to a precursor isotope.
    /// </summary>
    public class Isotope
    {
        public double ExactMass;
        public double ExperimentalMass;
        public double Intensity;
        /// <summary>0 for the monoisotopic peak, 1 and 2 for the isotope peaks.</summary>
        public int IsotopicValue;
    }

    /// <summary>
    /// One fragment ion of a match (type 'A', 'B', 'C', 'X', 'Y' or 'Z'), with every peak matched
    /// to it.
    /// </summary>
    public class FragmentPSM
    {
        public char Type;
        public int ChargeState;
        public string Sequence;
        public string PartnerSequence;
        public List<Isotope> Iso;
    }

    /// <summary>
    /// The fragments matched for one peptide in one spectrum, and its features.
    /// </summary>
    public class MatchInfo
    {
        public bool SecondSearch;
        public int ChargeState;
        public List<FragmentPSM> fragments;
        public double MS2SumIntensity;
        public int MS2PeaksCount;
        public FeaturesForPSM Features;

        /// <summary>
        /// One entry per matched fragment, its isotope peaks folded into one: the masses of its
        /// lowest isotope, the summed intensity of all of them.
        /// </summary>
        public List<FragmentPSM> Deisotoping()
        {
            var result = new List<FragmentPSM>();
            foreach (FragmentPSM fragment in fragments)
            {
                Isotope lowest = fragment.Iso.OrderBy(i => i.IsotopicValue).First();
                var folded = new Isotope();
                folded.ExactMass = lowest.ExactMass;
                folded.ExperimentalMass = lowest.ExperimentalMass;
                folded.IsotopicValue = lowest.IsotopicValue;
                folded.Intensity = fragment.Iso.Sum(i => i.Intensity);

                var single = new FragmentPSM();
                single.Type = fragment.Type;
                single.ChargeState = fragment.ChargeState;
                single.Sequence = fragment.Sequence;
                single.PartnerSequence = fragment.PartnerSequence;
                single.Iso = new List<Isotope>() { folded };
                result.Add(single);
            }
            return result;
        }

        /// <summary>
        /// Experimental minus exact mass of the peaks matched to the fragment types listed in
        /// types, in Da or in ppm of the exact mass. With deisotoped, each fragment gives only its
        /// most intense peak.
        /// </summary>
        public List<double> GetDeltaMassesMaxIntensity(string types, bool deisotoped, bool inPPM)
        {
            var result = new List<double>();
            foreach (FragmentPSM fragment in fragments.Where(f => types.IndexOf(f.Type) >= 0))
            {
                IEnumerable<Isotope> peaks = deisotoped
                    ? new[] { fragment.Iso.OrderByDescending(i => i.Intensity).First() }
                    : (IEnumerable<Isotope>)fragment.Iso;
                foreach (Isotope peak in peaks)
                {
                    double delta = peak.ExperimentalMass - peak.ExactMass;
                    result.Add(inPPM ? 1000000 * delta / peak.ExactMass : delta);
                }
            }
            return result;
        }

        /// <summary>Interquartile range, Q3 - Q1.</summary>
        public static double CalcDeltaMassIQR(List<double> deltaMasses)
        {
            return deltaMasses.InterquartileRange();
        }

        public static double CalcDeltaMassAverage(List<double> deltaMasses)
        {
            return deltaMasses.Mean();
        }

        public static double CalcDeltaMassAbsAverage(List<double> deltaMasses)
        {
            return deltaMasses.Select(d => Math.Abs(d)).Mean();
        }

        /// <summary>Sample standard deviation.</summary>
        public static double CalcDeltaMassSD(List<double> deltaMasses)
        {
            return deltaMasses.StandardDeviation();
        }
    }
}
