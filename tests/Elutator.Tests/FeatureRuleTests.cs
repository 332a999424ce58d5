using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CYDARIO.Elutator;
using CYDARIO.Elutator.RT;
using CYDARIO.Elutator.Utils;
using HostStandIn;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Xunit;

namespace Elutator.Tests
{
    public class FeatureRuleTests : ISSRCalcLogger
    {
        /// <summary>The model file shipped with the main code, copied beside the tests.</summary>
        internal static readonly string ModelFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RT", "SSRCalc.model");

        // y ions (1+) of PEPTIDEK: y3 DEK, y4 IDEK, y5 TIDEK, of the residue masses plus water and a proton.
        private const double Y3 = 391.18233115, Y4 = 504.26639115, Y5 = 605.31407115;

        /// <summary>Features of the PSMs (psms.tsv rows) of one spectrum (scan 7 of X.mgf).</summary>
        private static List<List<FeaturesForPSM>> ExtractFeatures(string psms, string charge, string peaks)
        {
            string folder = SampleRun.NewFolder();
            // Only the header is written, so every psms row here must leave Modifications empty; a
            // ModificationID in a row would find no match in ProteomicsFileReader's First call and
            // throw.
            File.WriteAllText(Path.Combine(folder, "modifications.tsv"), "ID\tName\tDeltaMass\tPosition\tIsSubstitution\n");
            // Each row passed in must give these 19 tab-separated columns in this order; Decoy 1
            // makes a decoy PSM, and SearchDepth is the 13th column.
            File.WriteAllText(Path.Combine(folder, "psms.tsv"),
                "PeptideID\tSpectrumFile\tFirstScan\tDecoy\tSequence\tModifications\tCharge\tMH\tMZ\tMissedCleavages\tAmandaScore\tSearchSpace\tSearchDepth\tPrecursorIntensity\tPrecursormz\tPrecursorMass\tPrecursorCharge\tPeakIndex\tProteins\n" + psms);
            // The spectrum is scan 7 at 600 s, and its peak lines ("m/z intensity") come from the
            // caller.
            File.WriteAllText(Path.Combine(folder, "X.mgf"),
                "BEGIN IONS\nPEPMASS=464.74 100000\nCHARGE=" + charge + "\nRTINSECONDS=600\nSCANS=7\n" + peaks + "END IONS\n");
            var host = new Host(folder);
            // The reader groups PSMs by file and first scan, so both rows of a test (both X.mgf,
            // scan 7) land in one item, targets and decoys apart.
            var spectra = new ProteomicsFileReader(host.Store).ReadSpectraWithTargetAndDecoyPeptides(new[] { 1 }, null, IdentificationTarget.PSM, SequenceOrigin.Unassigned, null, null);
            var reader = host.Services.SpectrumFileReaderFactory.CreateSpectrumFileReader("X.mgf");
            reader.Open(Path.Combine(folder, "X.mgf"));
            MassSpectrum spectrum = reader.ReadFilteredSpectra(new SpectrumFilter()).Single();
            var extractor = new FeatureExtractor { AllModifs = host.Services.AminoAcidModificationService.GetAllModifications() };
            // The dictionaries are filled from the same spectra that are later passed to the
            // extraction.
            extractor.FillDictionaries(spectra);

            return extractor.ExtractFeaturesForSingleSpectrum(spectra, true, spectrum, new MassTolerance(20), 0, 1);
        }

        [Fact]
        public void FeaturesOfASpectrumWithKnownIons()
        {
            // The target PEPTIDEK scores 80 and the decoy LLLLLLLK 60, both 2+. The peaks are the
            // 1+ y3, y4 and y5 of PEPTIDEK within a few mDa, plus one unmatched peak at 1000.0.
            List<List<FeaturesForPSM>> features = ExtractFeatures(
                "1\tX.mgf\t7\t0\tPEPTIDEK\t\t2\t928.4727\t464.7400\t0\t80\t1000\t1\t1e5\t464.74\t927.4654\t2\t0\t>P1\n"
                + "2\tX.mgf\t7\t1\tLLLLLLLK\t\t2\t928.6000\t464.8000\t0\t60\t1000\t1\t1e5\t464.80\t927.5927\t2\t0\t>REV_P1\n",
                "2+", "391.1843 3000\n504.2644 2000\n605.3181 1000\n1000.0 500\n");

            // Both rows have SearchDepth 1, and the second list of the result stays empty.
            Assert.Empty(features[1]);
            FeaturesForPSM target = features[0].Single(f => f.TargetDecoy == 1);
            FeaturesForPSM decoy = features[0].Single(f => f.TargetDecoy == -1);
            // Ranks follow the score: 80 first, 60 second.
            Assert.Equal(new[] { 1, 2 }, new[] { target.Rank, decoy.Rank });
            // 80 - 60 = 20.
            Assert.Equal(20, target.DeltaScore, 9);
            // (80 - 60) / 80 = 0.25.
            Assert.Equal(0.25, decoy.DeltaCN, 9);
            // PEPTIDEK has 8 residues and so 7 y ions, of which 3 are matched.
            Assert.Equal(3.0 / 7, target.FragmentCoverageY, 9);
            Assert.Equal(3, target.SeriesY);
            // The matched intensity is 3000 + 2000 + 1000 = 6000, out of 6000 + 500 = 6500 in all.
            Assert.Equal(6000.0 / 6500, target.FractionMatchedIntensity, 9);
            Assert.Equal(Math.Log(6500), target.LogTotalIntensity, 9);
            // The highest peak, 1000.0, lies in the last 100-wide window and is picked too.
            Assert.Equal(6000.0 / 6500, target.FractionMatchedIntensityPickedPeaks, 9);
            // The two most intense y fragments: y3, then y4.
            Assert.Equal(391.1843 - Y3, target.FragmentsDeltaMassI1_DA, 6);
            Assert.Equal(504.2644 - Y4, target.FragmentsDeltaMassI2_DA, 6);
            Assert.Equal(((391.1843 - Y3) + (504.2644 - Y4) + (605.3181 - Y5)) / 3, target.FragmentsDeltaMassAverage_DA, 6);
            // MH of the PSM against the sequence's MH, in ppm.
            double mh = ChemicalUtils.CalculatePeptideMass("PEPTIDEK") + ChemicalUtils.Chemicals["p"].MonoMass;
            Assert.Equal((928.4727 - mh) / mh * 1e6, target.DeltaMassPPM, 6);
            // No peak lies near a y ion of LLLLLLLK.
            Assert.Equal(0, decoy.SeriesY);
        }

        [Fact]
        public void DoublyChargedFragmentsOfATriplyChargedPrecursor()
        {
            // y3 and y4 of PEPTIDEK at charge 2 only.
            FeaturesForPSM target = ExtractFeatures(
                "1\tX.mgf\t7\t0\tPEPTIDEK\t\t3\t928.4727\t310.1624\t0\t80\t1000\t1\t1e5\t310.1624\t927.4654\t3\t0\t>P1\n",
                "3+", "100.0 500\n196.0948 3000\n252.6368 2000\n400.0 500\n")[0].Single();

            // A 2+ fragment is (1+ mass + proton) / 2, for example (391.18233 + 1.00728) / 2 =
            // 196.0948 for y3 and (504.26639 + 1.00728) / 2 = 252.6368 for y4. The peaks at 100.0
            // and 400.0 match nothing.
            Assert.Equal(2, target.SeriesY);
            // The delta is taken against the 2+ m/z, not the 1+ mass.
            Assert.Equal(196.0948 - (Y3 + ChemicalUtils.Chemicals["p"].MonoMass) / 2, target.FragmentsDeltaMassI1_DA, 6);
        }

        [Fact]
        public void PeptideMassIsResiduesPlusWater()
        {
            // The chemicals table is filled before the mass is computed.
            ChemicalUtils.InitializeChemicals();
            // The sum of the residue masses of PEPTIDE plus water is 799.360, checked to 3
            // decimals.
            Assert.Equal(799.3600, ChemicalUtils.CalculatePeptideMass("PEPTIDE"), 3);
        }

        [Fact]
        public void RetentionScoreFollowsTheModelFile()
        {
            var optimizer = new SSRCalcOptimizer(this);
            // The coefficients come from the model file; all scores below depend on its values.
            optimizer.ParamReadSet(ModelFile);

            // Rc 0.2+0+0.2+0.4+8.4-0.5+0-1.9 = 6.8; N-terminal 0.42*9 + 0.22*7 + 0.05*9 = 5.77;
            // 8 residues: KL = 1 - 0.027*2.
            Assert.Equal(0.946 * 12.57, optimizer.ScoreSequence("PEPTIDEK", new byte[8]).Value, 6);
            // 10 W: 110 - 2.76 = 107.24, damped above 38.
            Assert.Equal(107.24 - 0.3 * (107.24 - 38), optimizer.ScoreSequence("WWWWWWWWWW", new byte[10]).Value, 6);
            // No coefficient: an unknown residue, or a flagged residue without a modified form.
            Assert.Null(optimizer.ScoreSequence("PEPXIDEK", new byte[8]));
            Assert.Null(optimizer.ScoreSequence("PEPTIDEK", new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }));
        }

        [Fact]
        public void OxidizedMethionineKeepsTheUnoxidizedScoreApart()
        {
            // The two PSMs differ only in the entry after the first separator, which sits at the M
            // of the oxidized one.
            var oxidized = new FeaturesForPSM { Sequence = "MPEPK", Modifications = "|45|||||" };
            var plain = new FeaturesForPSM { Sequence = "MPEPK", Modifications = "||||||" };
            var unknown = new FeaturesForPSM { Sequence = "XPEPK", Modifications = "||||||" };

            // The unknown residue X is in the second list, so both lists are scored.
            FeatureProcessor.CalculateHydrophobicities(ModelFile, new List<FeaturesForPSM> { oxidized, plain }, new List<FeaturesForPSM> { unknown }, this);

            // The oxidized PSM also carries the score of its sequence without the oxidation, which
            // equals the plain PSM's score.
            Assert.Equal(plain.Hydrophobicity, oxidized.HydrophobicityMNonOxidized);
            Assert.True(oxidized.Hydrophobicity < plain.Hydrophobicity);
            // Without an oxidized M there is no such second score, so it stays NaN.
            Assert.True(double.IsNaN(plain.HydrophobicityMNonOxidized));
            // A sequence the model cannot score gets NaN rather than a number.
            Assert.True(double.IsNaN(unknown.Hydrophobicity));
        }

        /// <summary>
        /// Both logger methods discard what they are given.
        /// </summary>
        void ISSRCalcLogger.WriteLine(string value)
        {
        }

        void ISSRCalcLogger.WriteLine(string format, params object[] arg)
        {
        }
    }
}
