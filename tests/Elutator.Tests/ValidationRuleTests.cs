/*
 * Checks the PSM validation in FeatureProcessor and FeaturesForPSM. It covers cumulative
 * target-decoy FDR at PSM and peptide level, the cut-offs that set high and middle confidence, the
 * mapping onto the host's match confidences, a sort that must give one order whatever the input
 * order, and a full PerformValidation run into a scratch folder. Private static steps are reached
 * by reflection. All PSMs are built by one helper, so scan and peptide ID always match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CYDARIO.Elutator;
using CYDARIO.Elutator.Utils;
using Thermo.Magellan.Proteomics;
using Xunit;
using Level = CYDARIO.Elutator.Utils.FeaturesForPSM.PSMConfidenceLevel;

namespace Elutator.Tests
{
    public class ValidationRuleTests
    {
        /// <summary>
        /// TargetDecoy is 1 for a target and -1 for a decoy throughout, and dbPeptideID equals the
        /// scan, so each PSM is its own peptide unless sequence rules merge them.
        /// </summary>
        private static FeaturesForPSM Psm(int scan, int targetDecoy, double score, string sequence = "PEPTIDEK", string modifications = "")
        {
            return new FeaturesForPSM { ScanNr = scan, dbPeptideID = scan, TargetDecoy = targetDecoy, AmandaScore = score, Sequence = sequence, Modifications = modifications };
        }

        private static MethodInfo Private(string name)
        {
            // GetMethod returns null when no private static method has this name, so a renamed
            // method fails where the result is used, not here.
            return typeof(FeatureProcessor).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>One PSM per scan, scores falling in the order of the labels.</summary>
        private static List<FeaturesForPSM> Ranked(IEnumerable<int> labels)
        {
            // Index i becomes scan i with score 1000 - i, so the label sequence is exactly the
            // rank order.
            return labels.Select((label, i) => Psm(i, label, 1000 - i)).ToList();
        }

        [Fact]
        public void RunningFdrSetsTheHighAndMiddleCutOffs()
        {
            var labels = Enumerable.Repeat(1, 101).Concat(new[] { -1 }).Concat(Enumerable.Repeat(1, 50))
                .Concat(Enumerable.Repeat(-1, 3)).Concat(Enumerable.Repeat(1, 20)).Concat(Enumerable.Repeat(-1, 10));
            List<FeaturesForPSM> features = Ranked(labels);
            // A second, weaker decoy match of the first scan takes no part in the FDR.
            var rank2 = Psm(0, -1, 1);
            // rank2 reuses scan 0 with score 1, so it ranks last and must end up out of the data
            // set.
            var all = features.Concat(new[] { rank2 }).ToList();
            var fdr = (Func<List<FeaturesForPSM>, bool, List<FeaturesForPSM>>)Delegate.CreateDelegate(
                typeof(Func<List<FeaturesForPSM>, bool, List<FeaturesForPSM>>), Private("CalculateFDRforPSMsMsAmanda"));

            // CalculateFDRforPSMsMsAmanda is passed in as the FDR step, and 0.01 and 0.05 are the
            // high and middle limits the assertions check.
            Private("CalculateConfidenceCombi").Invoke(null, new object[] { fdr, all, null, null, null, 0.01, 0.05, false, -1.0 });

            // 1 decoy over 101 targets is still under 1%, and so are the 50 targets after it; the
            // last match under 1% sets the cut. 4/151 decoys .. 8/171 stay under 5%.
            Assert.All(features.Take(152), f => Assert.Equal(Level.conlevHigh, f.ConfidenceLevel));
            Assert.All(features.Skip(152).Take(27), f => Assert.Equal(Level.conlevMiddle, f.ConfidenceLevel));
            Assert.All(features.Skip(179).Concat(new[] { rank2 }), f => Assert.Equal(Level.conlevOutOfDataSet, f.ConfidenceLevel));
            // The middle cut lands on index 178, itself a decoy, at 8/171 = 4.7%, while index 179
            // reaches 9/171 = 5.3%. Matches inside the cut keep their search score as combined
            // score, and those beyond get 0.
            Assert.Equal(features[178].AmandaScore, features[178].runtimeCombiScore);
            Assert.Equal(0, features[179].runtimeCombiScore);
        }

        [Fact]
        public void PeptideLevelFdrCountsEachPeptideOnce()
        {
            // L counts as I; the modification codes, not their places, tell peptides apart.
            Func<bool, double[]> fdr = forPeptides =>
            {
                var features = new List<FeaturesForPSM>
                {
                    Psm(1, 1, 90, "PEPLK", "|||||25|"), Psm(2, 1, 80, "PEPIK", "||||25||"), Psm(3, -1, 70), Psm(4, 1, 60, "AEPIK", "|||||||"),
                };
                var sorted = (List<FeaturesForPSM>)Private("CalculateFDRforPSMsMsAmanda").Invoke(null, new object[] { features, forPeptides });
                return sorted.Select(f => f.runtimeFDR).ToArray();
            };

            // At PSM level one decoy over two targets gives 1/2, then 1/3 after scan 4, with no
            // smoothing into a monotone value. At peptide level scans 1 and 2 collapse into one
            // peptide, giving 1/1 and then 1/2.
            Assert.Equal(new[] { 0, 0, 1.0 / 2, 1.0 / 3 }, fdr(false));
            Assert.Equal(new[] { 0, 0, 1.0, 1.0 / 2 }, fdr(true));
        }

        [Fact]
        public void ConfidenceLevelsMapToTheHostsConfidences()
        {
            Func<Level, MatchConfidence> map = level => FeaturesForPSMHelper.PDConfidence(new FeaturesForPSM { ConfidenceLevel = level });

            Assert.Equal(new[] { MatchConfidence.High, MatchConfidence.Medium, MatchConfidence.Low, MatchConfidence.None },
                new[] { map(Level.conlevHigh), map(Level.conlevMiddle), map(Level.Peptide3), map(Level.conlevOutOfDataSet) });
            // A decoy is never counted as a confident match.
            Assert.Equal(0, new FeaturesForPSM { TargetDecoy = -1, ConfidenceLevel = Level.conlevHigh }.ConfidentMatch(Level.conlevHigh));
            Assert.Equal(1, new FeaturesForPSM { TargetDecoy = 1, ConfidenceLevel = Level.conlevHigh }.ConfidentMatch(Level.conlevHigh));
        }

        [Fact]
        public void SortForPercolatorIsTheSameWhateverTheInputOrder()
        {
            // Scan 1's ties at score 50 must come out as PEPKK, decoy PEPK, target PEPK, AEPK,
            // after the higher-scoring AK and behind scan 0.
            FeaturesForPSM first = Psm(0, 1, 10), best = Psm(1, 1, 60, "AK"), longer = Psm(1, 1, 50, "PEPKK"),
                decoy = Psm(1, -1, 50, "PEPK"), target = Psm(1, 1, 50, "PEPK"), lower = Psm(1, 1, 50, "AEPK");
            var expected = new[] { first, best, longer, decoy, target, lower };

            // Both a reversed list and a shuffled one must sort to exactly the expected sequence.
            foreach (var input in new[] { expected.Reverse().ToList(), new List<FeaturesForPSM> { target, lower, first, decoy, best, longer } })
            {
                input.SortForStablePercolator();
                Assert.Equal(expected, input);
            }
        }

        [Fact]
        public void ValidationUsesTheScoresEpercolatorLearned()
        {
            // The search score tells nothing apart; one feature does.
            var features = Enumerable.Range(0, 180).Select(i => Psm(i, i < 150 ? 1 : -1, 50)).ToList();
            // Targets get 0.9 and decoys 0.1, so this one feature alone separates them.
            features.ForEach(f => f.FractionMatchedIntensity = f.TargetDecoy == 1 ? 0.9 : 0.1);
            // Going through SampleRun first runs its static constructor, which puts the test build
            // folder on PATH so epercolator can be found.
            string scratch = SampleRun.NewFolder();

            new FeatureProcessor().PerformValidation(features, new List<FeaturesForPSM>(), 0.01, 0.05, -1, scratch, null, false);

            // Single fails unless validation made exactly one subfolder ending in
            // .ElutatorValidation.
            string validation = Directory.GetDirectories(scratch, "*.ElutatorValidation").Single();
            Assert.True(File.Exists(Path.Combine(validation, "tagfirstNoRt.txt")) && File.Exists(Path.Combine(validation, "revfirstNoRt.txt")));
            var targets = features.Where(f => f.TargetDecoy == 1).ToList();
            // Every target must outscore every decoy, not just on average.
            Assert.True(targets.Min(f => f.PScoreNoRT) > features.Where(f => f.TargetDecoy == -1).Max(f => f.PScoreNoRT));
            Assert.All(targets, f => Assert.Equal(Level.conlevHigh, f.ConfidenceLevel));
        }
    }
}
