/*
 * Computes per-match scoring features for the peptide-spectrum matches of one tandem mass spectrum
 * and formats them as tab-separated rows for two output files. FillDictionaries must run first,
 * because feature calculation looks up cached precursor values by peptide ID.
 * ExtractFeaturesForSingleSpectrum labels each match target or decoy. For each match it strips
 * matched precursor isotope peaks, keeps the strongest peaks per 100-wide window, matches six
 * fragment ion ladders and derives coverage, series, binomial, intensity and mass-error features.
 * It then ranks first-search matches together and second-search matches per precursor peak index.
 * WriteFirstLine opens the writers and writes headers that Features2TabString rows follow; End
 * closes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using CYDARIO.Elutator.Utils;
using Thermo.PD.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.Proteomics;

namespace CYDARIO.Elutator
{
    public class FeatureExtractor
    {
        /// <summary>
        /// Open only between WriteFirstLine and End; it is null before the first WriteFirstLine
        /// call and after End, so both Write methods need WriteFirstLine to have run.
        /// </summary>
        private StreamWriter featuresFileWriter;
        /// <summary>
        /// Receives the header in the second pass of WriteFirstLine's loop and writes
        /// FeaturesMixedE.csv in the same GUID-named folder as the features file.
        /// </summary>
        private StreamWriter chimericSpectraFeaturesWriter;
        /// <summary>
        /// Full path of FeaturesE.csv, set by each WriteFirstLine call inside a new folder; the
        /// mixed file's path is not kept anywhere.
        /// </summary>
        public string FeatureFileName { get; private set; }
        /// <summary>
        /// Looked up by modification ID in GetModificationsAsString, so it must be set before
        /// extraction; First throws InvalidOperationException when a PSM carries an ID that is not
        /// in this array.
        /// </summary>
        public AminoAcidModificationDO[] AllModifs{ get; set; }

        /// <summary>
        /// Read only when decoys were not generated: a stored 1 labels the PSM a target, and any
        /// other value or a missing peptide ID (TryGetValue leaves 0) labels it a decoy with -1. It
        /// must be non-null in that mode.
        /// </summary>
        public Dictionary<Int32, Int32> psmTargetOrDecoy { get; set; }
        /// <summary>
        /// Keyed by peptide ID like every dictionary below, and replaced by FillDictionaries. The
        /// search space value becomes LogPeptidesMatched through Math.Log, so a stored 0 gives
        /// negative infinity in the row.
        /// </summary>
        public Dictionary<Int32, Int32> allSearchSpaces { get; set; }
        /// <summary>
        /// Holds each PSM's SearchDepth; a value above 1 makes the match a second-search match in
        /// ExtractFeaturesForSingleSpectrum.
        /// </summary>
        public Dictionary<Int32, Int32> allPrecursorSecondSearches { get; set; }
        /// <summary>
        /// For second-search matches the cached precursor charge, m/z and mass replace the PSM's
        /// own values, and the cached intensity rescales the isolation interference.
        /// </summary>
        public Dictionary<Int32, double> allPrecursorIntensities { get; set; }
        public Dictionary<Int32, double> allPrecursorMZs { get; set; }
        public Dictionary<Int32, double> allPrecursorMasses { get; set; }
        public Dictionary<Int32, Int32> allPrecursorCharges { get; set; }
        /// <summary>
        /// Read for every match, first search or not, to set PeakIndex, so a peptide ID missing
        /// here throws KeyNotFoundException during feature calculation.
        /// </summary>
        public Dictionary<Int32, Int32> allPrecursorPeakIndex { get; set; }

        /// <summary>
        /// Writes the text unchanged and adds no newline; rows from Features2TabString already end
        /// in "\n".
        /// </summary>
        public void WriteToFeaturesFile(String line)
        {
            featuresFileWriter.Write(line);
        }

        /// <summary>
        /// Same contract as WriteToFeaturesFile, for the FeaturesMixedE.csv writer.
        /// </summary>
        public void WriteToChimericSpectraFeaturesFile(String line)
        {
            chimericSpectraFeaturesWriter.Write(line);
        }
        
        /// <summary>
        /// Initializes the ChemicalUtils tables that the mass calculations below read through keys
        /// such as "p", "i", "C", "O", "H" and "N".
        /// </summary>
        public FeatureExtractor()
        {
            ChemicalUtils.InitializeChemicals();
        }


        /// <summary>
        /// Rebuilds all seven precursor dictionaries from scratch, so values from an earlier call
        /// are dropped, and reads both PSM arrays of each tuple. Dictionary.Add throws
        /// ArgumentException on a repeated key, so each peptide ID may appear only once across all
        /// tuples and both arrays. Each named additional value must be present and castable to the
        /// stated type, or the cast throws. psmTargetOrDecoy is left untouched.
        /// </summary>
        public void FillDictionaries(IEnumerable<Tuple<MSnSpectrumInfo, PsmData[], PsmData[]>> targetPs)
        {
            this.allSearchSpaces = new Dictionary<Int32, Int32>();
            this.allPrecursorSecondSearches = new Dictionary<Int32, Int32>();
            this.allPrecursorIntensities = new Dictionary<Int32, double>();
            this.allPrecursorMZs = new Dictionary<Int32, double>();
            this.allPrecursorMasses = new Dictionary<Int32, double>();
            this.allPrecursorCharges = new Dictionary<Int32, Int32>();
            this.allPrecursorPeakIndex = new Dictionary<Int32, Int32>();

            foreach (Tuple<MSnSpectrumInfo, PsmData[], PsmData[]> td in targetPs)
            {
                foreach (PsmData psm in td.Item2)
                {
                    Int32 SearchSpace = (Int32)psm.Psm.AdditionalValues.GetValue("SearchSpace");
                    Int32 pepID = psm.Psm.PeptideID;
                    this.allSearchSpaces.Add(pepID, SearchSpace);
                    // SearchDepth is stored in allPrecursorSecondSearches, where
                    // ExtractFeaturesForSingleSpectrum compares it against 1 to separate
                    // first-search from second-search matches.
                    Int32 SearchDepth = (Int32)psm.Psm.AdditionalValues.GetValue("SearchDepth");
                    Double PrecursorIntensity = (Double)psm.Psm.AdditionalValues.GetValue("PrecursorIntensity");
                    Double Precursormz = (Double)psm.Psm.AdditionalValues.GetValue("Precursormz");
                    Double PrecursorMass = (Double)psm.Psm.AdditionalValues.GetValue("PrecursorMass");
                    Int32 PrecursorCharge = (Int32)psm.Psm.AdditionalValues.GetValue("PrecursorCharge");
                    Int32 PrecursorPeakIndex = (Int32)psm.Psm.AdditionalValues.GetValue("PeakIndex");
                    this.allPrecursorSecondSearches.Add(pepID, SearchDepth);
                    this.allPrecursorIntensities.Add(pepID, PrecursorIntensity);
                    this.allPrecursorMZs.Add(pepID, Precursormz);
                    this.allPrecursorMasses.Add(pepID, PrecursorMass);
                    this.allPrecursorCharges.Add(pepID, PrecursorCharge);
                    this.allPrecursorPeakIndex.Add(pepID, PrecursorPeakIndex);

                }
                // Item3 must not be null because its Length is read; an empty array adds nothing.
                // Its PSMs are cached under the same keys and rules as those of Item2.
                if (td.Item3.Length > 0) 
                {
                    foreach (PsmData psm in td.Item3)
                    {
                        Int32 SearchSpace = (Int32)psm.Psm.AdditionalValues.GetValue("SearchSpace");
                        Int32 pepID = psm.Psm.PeptideID;
                        this.allSearchSpaces.Add(pepID, SearchSpace);
                        Int32 SearchDepth = (Int32)psm.Psm.AdditionalValues.GetValue("SearchDepth");
                        Double PrecursorIntensity = (Double)psm.Psm.AdditionalValues.GetValue("PrecursorIntensity");
                        Double Precursormz = (Double)psm.Psm.AdditionalValues.GetValue("Precursormz");
                        Double PrecursorMass = (Double)psm.Psm.AdditionalValues.GetValue("PrecursorMass");
                        Int32 PrecursorCharge = (Int32)psm.Psm.AdditionalValues.GetValue("PrecursorCharge");
                        Int32 PrecursorPeakIndex = (Int32)psm.Psm.AdditionalValues.GetValue("PeakIndex");
                        this.allPrecursorSecondSearches.Add(pepID, SearchDepth);
                        this.allPrecursorIntensities.Add(pepID, PrecursorIntensity);
                        this.allPrecursorMZs.Add(pepID, Precursormz);
                        this.allPrecursorMasses.Add(pepID, PrecursorMass);
                        this.allPrecursorCharges.Add(pepID, PrecursorCharge);
                        this.allPrecursorPeakIndex.Add(pepID, PrecursorPeakIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Closes whichever writers are open, which flushes buffered rows, and nulls them; a second
        /// call finds both null and does nothing.
        /// </summary>
        internal void End()
        {
            if (this.featuresFileWriter != null)
            {
                this.featuresFileWriter.Close();
                featuresFileWriter = null;
            }
            if (this.chimericSpectraFeaturesWriter != null) 
            {
                this.chimericSpectraFeaturesWriter.Close();
                chimericSpectraFeaturesWriter = null;
            }
        }

        /// <summary>
        /// Generates folder ("Guid.Elutator") with two files for saving features and writes the header line to each.
        /// First is for the features file, second for the mixed (chimeric) spectra features file.
        /// </summary>
        public void WriteFirstLine(string ScratchDirectory)
        {
            // Writers left open by an earlier call are closed first, so their rows are flushed
            // before the fields are pointed at the new files.
            if (this.featuresFileWriter != null)
            {
                this.featuresFileWriter.Close();
            }
            if (this.chimericSpectraFeaturesWriter != null)
            {
                this.chimericSpectraFeaturesWriter.Close();
            }
            // A fresh GUID per call gives a new folder under ScratchDirectory, so repeated calls
            // never reuse an earlier folder. Paths are joined with a backslash separator.
            Guid guid = Guid.NewGuid();
            string StoreDir_Guid = ScratchDirectory + "\\" + guid.ToString() + ".Elutator";
            Directory.CreateDirectory(StoreDir_Guid);
            FeatureFileName = StoreDir_Guid + "\\" + "FeaturesE.csv";
            string FeatureMixFileName = StoreDir_Guid + "\\" + "FeaturesMixedE.csv";
            featuresFileWriter = new StreamWriter(FeatureFileName);
            chimericSpectraFeaturesWriter = new StreamWriter(FeatureMixFileName);
            // Pass 0 writes the header to the features file and pass 1 writes the same header to
            // the mixed file. The 52 tab-separated names must stay in the order in which
            // Features2TabString emits values; adding or moving a column means changing both
            // places.
            for (int i = 0; i < 2; i++)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("id\t");
                sb.Append("label\t");
                sb.Append("scannr\t");
                sb.Append("RT_min\t");
                sb.Append("Hydro\t");
                sb.Append("AmandaScore\t");
                sb.Append("BinomialScore\t");
                sb.Append("LogPeptidesMatched\t");
                sb.Append("LogTotalIntensity\t");
                sb.Append("FractionMatchedIntensity\t");
                sb.Append("LogIntensities10PickedPeaks\t");
                sb.Append("FractionMatchedIntensityPickedPeaks\t");
                sb.Append("FragmentCoverageABY\t");
                sb.Append("FragmentCoverageY\t");
                sb.Append("FragmentCoverageCXZ\t");
                sb.Append("LogIntensitiesMatchedABY\t");
                sb.Append("LogIntensitiesMatchedY\t");
                sb.Append("SeriesABY\t");
                sb.Append("SeriesY\t");
                sb.Append("SeriesUnconfirmed\t");
                sb.Append("SeriesWeak\t");
                sb.Append("FractionAnoB_nrA\t");
                sb.Append("MissedCleavages\t");
                sb.Append("IsolationInterference\t");
                sb.Append("Charge\t");
                sb.Append("mz_Da\t");
                sb.Append("MH_Da\t");
                sb.Append("DeltaMass_Da\t");
                sb.Append("DeltaMass_PPM\t");
                sb.Append("DeltaScore\t");
                sb.Append("DeltaCN\t");
                sb.Append("FDeltaMassIQR_Da\t");
                sb.Append("FDeltaMassIQR_PPM\t");
                sb.Append("FDeltaMassA_DA\t");
                sb.Append("FDeltaMassA_PPM\t");
                sb.Append("FDeltaMassAA_DA\t");
                sb.Append("FDeltaMassAA_PPM\t");
                sb.Append("FDeltaMassSD_DA\t");
                sb.Append("FDeltaMassSD_PPM\t");
                sb.Append("FDeltaMassI1_DA\t");
                sb.Append("FDeltaMassI1_PPM\t");
                sb.Append("FDeltaMassI1mz_DA\t");
                sb.Append("FDeltaMassI2_DA\t");
                sb.Append("FDeltaMassI2_PPM\t");
                sb.Append("FDeltaMassI2mz_DA\t");
                sb.Append("peptide\t");
                sb.Append("proteins\t");
                sb.Append("rank\t");
                sb.Append("modifications\t");
                sb.Append("FirstScan\t");
                sb.Append("PeakIndex\t");
                sb.Append("dbid");
                (i == 0 ? featuresFileWriter : chimericSpectraFeaturesWriter).WriteLine(sb.ToString());
            }
        }

        /// <summary>
        /// Sorts with NoRankComparer, best AmandaScore first, and assigns ranks 1, 2, ... in that
        /// order. DeltaCN is the drop from the top score relative to the top score, so the top
        /// match gets 0; with scores 50 and 40 the second match gets (50 - 40) / 50 = 0.2. A top
        /// score of 0 makes DeltaCN NaN or infinite under double division. Only the top match gets
        /// a nonzero DeltaScore, its lead over the runner-up (10 here). A lone match keeps 0, and
        /// an empty input changes nothing.
        /// </summary>
        private static void CalcRankAndDeltaScores(IEnumerable<MatchInfo> SinglePrecursorMatches)
        {
            List<MatchInfo> matches = SinglePrecursorMatches.OrderBy(mi => mi, new NoRankComparer()).ToList();
            for (int i = 0; i < matches.Count(); i++)
            {
                matches[i].Features.Rank = i + 1;
                matches[i].Features.DeltaCN = (matches[0].Features.AmandaScore - matches[i].Features.AmandaScore) / matches[0].Features.AmandaScore;
                matches[i].Features.DeltaScore = 0;
            }
            if (matches.Count() > 1)
            {
                matches[0].Features.DeltaScore = matches[0].Features.AmandaScore - matches[1].Features.AmandaScore;
            }
        }

        /// <summary>
        /// Two matches differ when their modification strings differ. Otherwise their sequences are
        /// compared with every L read as I, so "PEPLIDE" and "PEPIIDE" count as indistinguishable.
        /// </summary>
        private static bool CanDistinguishPeptides(MatchInfo inf1, MatchInfo inf2)
        {
            if (inf1.Features.Modifications != inf2.Features.Modifications)
            {
                return true;
            }
            string pepstring1 = inf1.Features.Sequence.Replace('L', 'I');
            string pepstring2 = inf2.Features.Sequence.Replace('L', 'I');
            return pepstring1 != pepstring2;
        }


        /// <summary>
        /// Perform calculations of individual features.
        /// </summary>
        internal List<List<FeaturesForPSM>> ExtractFeaturesForSingleSpectrum(IEnumerable<Tuple<MSnSpectrumInfo, PsmData[], PsmData[]>> eData, 
            bool bGeneratedDecoys, MassSpectrum spec, MassTolerance ms2Tol, int ScanNrBase, int SSIntensityRankMultiplier)
        {
            // Summed over every centroid, before precursor isotope peaks are removed. Each match
            // of this spectrum uses this same total for LogTotalIntensity and
            // FractionMatchedIntensity.
            double totalIntensity = spec.PeakCentroids.Sum(m => m.Intensity);
            List<PeptideItemE> peptideList = new List<PeptideItemE>();
            foreach (Tuple<MSnSpectrumInfo, PsmData[], PsmData[]> td in eData)
            {
                // With generated decoys, Item2 holds targets (label 1) and Item3 holds decoys
                // (label -1). Otherwise only Item2 is read, the label comes from psmTargetOrDecoy,
                // and Item3 is ignored.
                if (bGeneratedDecoys) 
                {
                    foreach (PsmData peptide in td.Item2)
                    {
                        peptideList.Add(new PeptideItemE(peptide, 1));
                    }
                    foreach (PsmData peptide in td.Item3)
                    {
                        peptideList.Add(new PeptideItemE(peptide, -1));
                    }
                } 
                else 
                {
                    foreach (PsmData peptide in td.Item2)
                    {
                        Int32 TargetDecoyStatus;
                        psmTargetOrDecoy.TryGetValue(peptide.Psm.PeptideID, out TargetDecoyStatus);
                        peptideList.Add(new PeptideItemE(peptide, TargetDecoyStatus == 1 ? 1 : -1));
                    }
                }
            }

            List<MatchInfo> SpecIList = new List<MatchInfo>();
            foreach (PeptideItemE peptideE in peptideList)
            {
                // Second-search status applies only after FillDictionaries has filled the
                // SearchDepth map. A depth above 1 then marks the match, and an ID missing from
                // the map throws KeyNotFoundException.
                Boolean SSearch = false;
                if (this.allPrecursorSecondSearches != null && this.allPrecursorSecondSearches.Count > 0) 
                {
                    SSearch = this.allPrecursorSecondSearches[peptideE.peptide.Psm.PeptideID] > 1;
                }
                // The return value is not needed because the callee appends to SpecIList itself.
                // It returns without appending when no peaks remain after precursor removal, so
                // such a PSM produces no feature row.
                this.CalculateFeaturesForSinglePeptide(spec, totalIntensity, SpecIList, peptideE, ms2Tol, SSearch, ScanNrBase, SSIntensityRankMultiplier);
            }

            // All first-search matches of the spectrum are ranked as one group. Second-search
            // matches are ranked separately per precursor PeakIndex, so each co-isolated precursor
            // has its own rank 1.
            CalcRankAndDeltaScores(SpecIList.Where(mi => !mi.SecondSearch));

            //rank second search matches per precursor
            foreach (var ssPrecursor in SpecIList.Where(mi => mi.SecondSearch).GroupBy(mi => mi.Features.PeakIndex))
            {
                CalcRankAndDeltaScores(ssPrecursor);
            }

            // Features keep SpecIList order. The result always holds two lists, first-search at
            // index 0 and second-search at index 1, and either may be empty.
            List<FeaturesForPSM> firstSearchFeatures = new List<FeaturesForPSM>();
            List<FeaturesForPSM> secondSearchFeatures = new List<FeaturesForPSM>();
            foreach (MatchInfo info in SpecIList)
            {
                FeaturesForPSM fFeature = info.Features;
                if (info.SecondSearch)
                {
                    secondSearchFeatures.Add(fFeature);
                }
                else 
                {
                    firstSearchFeatures.Add(fFeature);
                }
            }
            return new List<List<FeaturesForPSM>>() { firstSearchFeatures, secondSearchFeatures };
        }

        #region output all psms deisotoped without moifications, partners are included

        /// <summary>
        /// Builds one row in the header's column order, ending in "\n". The id joins a prefix
        /// ("rev_" for TargetDecoy -1, "tag_" otherwise), ScanNr, Rank and Sequence: a decoy at
        /// ScanNr 1005 and rank 2 with sequence PEPTIDE gives "rev_1005_2_PEPTIDE". Doubles are
        /// appended with the current culture's formatting, so a culture that uses decimal commas
        /// writes commas into the file.
        /// </summary>
        public static String Features2TabString(FeaturesForPSM feature)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append((-1 == feature.TargetDecoy ? "rev_" : "tag_")+feature.ScanNr.ToString()+"_"+feature.Rank.ToString()+"_"+feature.Sequence).Append("\t");
            sb.Append(feature.TargetDecoy).Append("\t");
            sb.Append(feature.ScanNr).Append("\t");
            sb.Append(feature.RT).Append("\t");
            sb.Append(feature.Hydrophobicity).Append("\t");
            sb.Append(feature.AmandaScore).Append("\t");
            sb.Append(feature.Binomscore).Append("\t");
            sb.Append(feature.LogPeptidesMatched).Append("\t");
            sb.Append(feature.LogTotalIntensity).Append("\t");
            sb.Append(feature.FractionMatchedIntensity).Append("\t");
            sb.Append(feature.LogIntensities10PickedPeaks).Append("\t");
            sb.Append(feature.FractionMatchedIntensityPickedPeaks).Append("\t");
            sb.Append(feature.FragmentCoverageABY).Append("\t");
            sb.Append(feature.FragmentCoverageY).Append("\t");
            sb.Append(feature.FragmentCoverageCXZ).Append("\t");
            sb.Append(feature.LogIntensitiesMatchedABY).Append("\t");
            sb.Append(feature.LogIntensitiesMatchedY).Append("\t");
            sb.Append(feature.SeriesABY).Append("\t");
            sb.Append(feature.SeriesY).Append("\t");
            sb.Append(feature.SeriesMaxUnconfirmed).Append("\t");
            sb.Append(feature.SeriesMaxWeak).Append("\t");
            sb.Append(feature.FractionAnoB_nrA).Append("\t");
            sb.Append(feature.MissedCleavages).Append("\t");
            sb.Append(feature.IsolationInterference).Append("\t");
            sb.Append(feature.Charge).Append("\t");
            sb.Append(feature.mzDa).Append("\t");
            sb.Append(feature.MHDa).Append("\t");
            sb.Append(feature.DeltaMassDa).Append("\t");
            sb.Append(feature.DeltaMassPPM).Append("\t");
            sb.Append(feature.DeltaScore).Append("\t");
            sb.Append(feature.DeltaCN).Append("\t");
            sb.Append(feature.FragmentsDeltaMassIQR_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassIQR_PPM).Append("\t");
            sb.Append(feature.FragmentsDeltaMassAverage_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassAverage_PPM).Append("\t");
            sb.Append(feature.FragmentsDeltaMassAbsAverage_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassAbsAverage_PPM).Append("\t");
            sb.Append(feature.FragmentsDeltaMassSD_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassSD_PPM).Append("\t");
            sb.Append(feature.FragmentsDeltaMassI1_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassI1_PPM).Append("\t");
            sb.Append(feature.FragmentsDeltaMassI1mz_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassI2_DA).Append("\t");
            sb.Append(feature.FragmentsDeltaMassI2_PPM).Append("\t");
            sb.Append(feature.FragmentsDeltaMassI2mz_DA).Append("\t");
            sb.Append(feature.Sequence).Append("\t");
            // The proteins column always receives the constant 10.
            sb.Append(10).Append("\t");
            sb.Append(feature.Rank).Append("\t");
            sb.Append(feature.Modifications).Append("\t");
            sb.Append(feature.FirstScan).Append("\t");
            sb.Append(feature.PeakIndex).Append("\t");
            sb.Append(feature.dbPeptideID).Append("\n");
            return sb.ToString();
        }

        /// <summary>
        /// Generates a line with the deisotoped fragment intensities of a match.
        /// </summary>
        /// <remarks>Currently not used.</remarks>
        private String Features2MS2IntensitiesString_notused(MatchInfo info, MassSpectrum spec)
        {
            FeaturesForPSM feature = info.Features;
            // Returns null when deisotoping leaves no fragment. The match fields start the text,
            // and each fragment appends its type, charge, sequence, partner and first isotope's
            // intensity with tabs, followed by "\n". Every fragment after the first therefore
            // starts a new line with a tab, and each Iso list must be non-empty.
            List<FragmentPSM> deisotoped = info.Deisotoping();
            if (deisotoped.Count() > 0)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(spec.Header.ScanNumbers[0]).Append("\t");
                sb.Append(feature.Sequence).Append("\t");
                sb.Append(feature.Modifications).Append("\t");
                sb.Append(feature.AmandaScore).Append("\t");
                sb.Append(feature.Rank).Append("\t");
                sb.Append(feature.TargetDecoy);

                foreach (FragmentPSM fragmentPSM in deisotoped)
                {
                    sb.Append("\t");
                    sb.Append(fragmentPSM.Type).Append("\t");
                    sb.Append(fragmentPSM.ChargeState).Append("\t");
                    sb.Append(fragmentPSM.Sequence).Append("\t");
                    sb.Append(fragmentPSM.PartnerSequence).Append("\t");
                    sb.Append(fragmentPSM.Iso[0].Intensity).Append("\n");
                }

                return sb.ToString();
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Encodes modifications as sequence length + 2 slots joined by "|". Slot 0 takes
        /// N-terminal position types, the last slot takes C-terminal ones, and a residue at
        /// zero-based index Item1 goes to slot Item1 + 1. Substitutions are skipped, and a later
        /// modification at the same slot overwrites an earlier one. For a four-residue peptide with
        /// ID 21 at index 2 the result is "|||21||".
        /// </summary>
        private String GetModificationsAsString(PsmData pep)
        {
            StringBuilder modifications = new StringBuilder();
            String[] mod = new String[pep.GetSubstituedSequence().Length + 2];
            foreach (var modif in pep.Modifications)
            {
                // First throws InvalidOperationException if the modification ID is absent from
                // AllModifs.
                AminoAcidModificationDO modifFromList = AllModifs.First(aa => aa.ID == modif.Item2.ModificationID);
                if (!modifFromList.IsSubstitution)
                {
                    AminoAcidModificationPositionType position = modifFromList.PositionType;
                    if (position == AminoAcidModificationPositionType.Any_N_Terminus || position == AminoAcidModificationPositionType.Protein_N_Terminus)
                        mod[0] = modifFromList.ID.ToString();
                    else if (position == AminoAcidModificationPositionType.Any_C_Terminus || position == AminoAcidModificationPositionType.Protein_C_Terminus)
                        mod[mod.Length - 1] = modifFromList.ID.ToString();
                    else
                        mod[modif.Item1 + 1] = modifFromList.ID.ToString();
                }
            }

            for (int i = 0; i < mod.Length; i++)
            {
                // Unset slots are null rather than empty, but appending null adds nothing, so they
                // contribute only their separator.
                if (mod[i] != "")
                    modifications.Append(mod[i]);
                if (i < mod.Length - 1)
                    modifications.Append("|");
            }
            return modifications.ToString();
        }

        /// <summary>
        /// Builds one MatchInfo with its features, appends it to specIList and returns it. When
        /// PickPeaks finds no peaks left, it returns null without appending. Second-search matches
        /// take charge, MH, m/z and a rescaled isolation interference from the cached precursor
        /// dictionaries, while first-search matches use the PSM's own values. Rank, DeltaScore and
        /// DeltaCN are set later by CalcRankAndDeltaScores.
        /// </summary>
        private MatchInfo CalculateFeaturesForSinglePeptide(MassSpectrum spec, double totalIntensity, 
            List<MatchInfo> specIList, PeptideItemE peptideE, MassTolerance ms2Tol, Boolean bSecondSearch, int ScanNrBase, int SSIntensityRankMultiplier)
        {
            var peptide = peptideE.peptide;

            MatchInfo info = new MatchInfo();
            info.SecondSearch = bSecondSearch;
            info.ChargeState = spec.Precursor.Charge;
            // info.ChargeState comes from the spectrum precursor. This peptide charge is what
            // drives isotope spacing, the doubly charged ion ladders and DeltaMassDa.
            int peptideCharge= info.SecondSearch ? this.allPrecursorCharges[peptide.Psm.PeptideID] : peptide.Psm.Charge;
            info.fragments = new List<FragmentPSM>();
            double peptideMass = 0;
            // Precursor isotope peaks are matched first so PickPeaks can drop them before fragment
            // matching; peptideMass comes back for the delta-mass features below.
            List<MassCentroid> precursorPeaks = MatchPrecursorPeaks(spec, peptide, peptideCharge, ms2Tol, out peptideMass);
            List<MassCentroid> pickedPeaks = PickPeaks(spec.PeakCentroids, precursorPeaks);
            if (pickedPeaks == null)
                return null;
            double intensityPickedPeaks = pickedPeaks.Sum(m => m.Intensity);
            info.MS2SumIntensity = intensityPickedPeaks;
            info.MS2PeaksCount = pickedPeaks.Count;
            FeaturesForPSM featuresForPSM = GetFeaturesForPeptide(spec, pickedPeaks, totalIntensity, intensityPickedPeaks, peptide, peptideCharge, ms2Tol, info);
            info.Features = featuresForPSM;
            featuresForPSM.dbPeptideID = peptide.Psm.PeptideID;
            featuresForPSM.FirstScan = spec.Header.ScanNumbers[0];
            // First-search ScanNr is ScanNrBase plus the first scan number. Second-search ScanNr
            // adds the scan number times SSIntensityRankMultiplier plus the precursor peak index.
            // With base 0, scan 1200, multiplier 100 and peak index 3 that is 120003, which stays
            // distinct per peak index while the index is below the multiplier.
            featuresForPSM.ScanNr = info.SecondSearch ? ScanNrBase + spec.Header.ScanNumbers[0] * SSIntensityRankMultiplier + this.allPrecursorPeakIndex[peptide.Psm.PeptideID] : ScanNrBase + spec.Header.ScanNumbers[0];
            featuresForPSM.PeakIndex = this.allPrecursorPeakIndex[peptide.Psm.PeptideID];
            featuresForPSM.Sequence = peptide.GetSubstituedSequence();
            featuresForPSM.Modifications = GetModificationsAsString(peptide);
            // Math.Log of a zero search space or a zero total intensity gives negative infinity in
            // the row.
            featuresForPSM.LogPeptidesMatched = Math.Log(this.allSearchSpaces[featuresForPSM.dbPeptideID]);
            featuresForPSM.LogTotalIntensity = Math.Log(totalIntensity);
            featuresForPSM.intensityPickedPeaks = intensityPickedPeaks;
            featuresForPSM.AmandaScore = (Double)peptide.Psm.AdditionalValues.GetValue("AmandaScore");

            // Stays -1 when the spectrum reports no interference. For a second-search match the
            // value is scaled by the cached precursor intensity over the spectrum precursor
            // intensity, so 20 with 5e5 over 1e6 gives 10. A non-positive spectrum precursor
            // intensity gives -1 instead.
            Double isolationInterference = -1;
            if (spec.Precursor.PercentIsolationInterference != null && spec.Precursor.PercentIsolationInterference.HasValue) 
            {
                isolationInterference = spec.Precursor.PercentIsolationInterference.Value;
                if (info.SecondSearch) 
                {
                    if (spec.Precursor.Intensity > 0)
                    {
                        isolationInterference = isolationInterference * this.allPrecursorIntensities[peptide.Psm.PeptideID] / spec.Precursor.Intensity;
                    }
                    else 
                    {
                        isolationInterference = -1;
                    }
                }
            }
            featuresForPSM.IsolationInterference = isolationInterference;
            featuresForPSM.MissedCleavages = peptide.Psm.MissedCleavages.GetValueOrDefault();
            featuresForPSM.RT = spec.Header.RetentionTimes[0];
            featuresForPSM.Charge = peptideCharge;

            // MHDa for a second-search match is the cached neutral precursor mass plus one "p"
            // mass; first-search matches use the PSM mass directly.
            double AssumedProtonMass = ChemicalUtils.Chemicals["p"].MonoMass;
            featuresForPSM.MHDa = info.SecondSearch ? this.allPrecursorMasses[peptide.Psm.PeptideID] + AssumedProtonMass : peptide.Psm.Mass;
            featuresForPSM.mzDa = info.SecondSearch ? this.allPrecursorMZs[peptide.Psm.PeptideID] : peptide.Psm.MassOverCharge;
            // Theoretical MH is the mass from MatchPrecursorPeaks plus one "p" mass. DeltaMassDa
            // divides the MH difference by the charge, and DeltaMassPPM is relative to the
            // theoretical value: MHDa 1000.010 against 1000.000 at charge 2 gives 0.005 Da and 10
            // ppm.
            double mass = peptideMass + AssumedProtonMass;
            featuresForPSM.DeltaMassDa = (featuresForPSM.MHDa - mass) / featuresForPSM.Charge;
            featuresForPSM.DeltaMassPPM = CalculatePPMDiff(featuresForPSM.MHDa, mass);

            //filled after re-score
            featuresForPSM.DeltaScore = 0;
            featuresForPSM.DeltaCN = 0;
            // The label is copied from the item, 1 for target or -1 for decoy.
            featuresForPSM.TargetDecoy = peptideE.TargetDecoy;

            List<double> deltaMasses_Da = info.GetDeltaMassesMaxIntensity("ABY", true, false);
            List<double> deltaMasses_PPM = info.GetDeltaMassesMaxIntensity("ABY", true, true);
            // Spread statistics need at least two fragment mass errors; with zero or one error
            // these features are NaN.
            featuresForPSM.FragmentsDeltaMassIQR_DA = deltaMasses_Da.Count() > 1 ? MatchInfo.CalcDeltaMassIQR(deltaMasses_Da) : double.NaN;
            featuresForPSM.FragmentsDeltaMassIQR_PPM = deltaMasses_PPM.Count() > 1 ? MatchInfo.CalcDeltaMassIQR(deltaMasses_PPM) : double.NaN;
            featuresForPSM.FragmentsDeltaMassAverage_DA = deltaMasses_Da.Count() > 1 ? MatchInfo.CalcDeltaMassAverage(deltaMasses_Da) : double.NaN;
            featuresForPSM.FragmentsDeltaMassAverage_PPM = deltaMasses_PPM.Count() > 1 ? MatchInfo.CalcDeltaMassAverage(deltaMasses_PPM) : double.NaN;
            featuresForPSM.FragmentsDeltaMassAbsAverage_DA = deltaMasses_Da.Count() > 1 ? MatchInfo.CalcDeltaMassAbsAverage(deltaMasses_Da) : double.NaN;
            featuresForPSM.FragmentsDeltaMassAbsAverage_PPM = deltaMasses_PPM.Count() > 1 ? MatchInfo.CalcDeltaMassAbsAverage(deltaMasses_PPM) : double.NaN;
            featuresForPSM.FragmentsDeltaMassSD_DA = deltaMasses_Da.Count() > 1 ? MatchInfo.CalcDeltaMassSD(deltaMasses_Da) : double.NaN;
            featuresForPSM.FragmentsDeltaMassSD_PPM = deltaMasses_PPM.Count() > 1 ? MatchInfo.CalcDeltaMassSD(deltaMasses_PPM) : double.NaN;
            // Finds the two most intense monoisotopic isotopes (IsotopicValue 0) among Y fragments
            // longer than two residues; a new maximum moves the old one down to second place.
            // Intensities 5, 9, 7 leave I1 = 9 and I2 = 7. Ties do not replace an entry, so the
            // earlier peak is kept.
            double I1 = 0;
            Isotope I1peak = null;
            double I2 = 0;
            Isotope I2peak = null;
            foreach (FragmentPSM fragment in info.fragments)
            {
                if (fragment.Type == 'Y' && fragment.Sequence.Length > 2)
                {
                    foreach (Isotope isotope in fragment.Iso)
                    {
                        if (isotope.IsotopicValue == 0)
                        {
                            if (isotope.Intensity > I1)
                            {
                                I2 = I1;
                                I2peak = I1peak;
                                I1 = isotope.Intensity;
                                I1peak = isotope;
                            }
                            else if (isotope.Intensity > I2)
                            {
                                I2 = isotope.Intensity;
                                I2peak = isotope;
                            }
                        }
                    }
                }
            }
            // NaN marks an absent first or second peak; the blocks below overwrite these only when
            // the peak was found.
            featuresForPSM.FragmentsDeltaMassI1_DA = double.NaN;
            featuresForPSM.FragmentsDeltaMassI1_PPM = double.NaN;
            featuresForPSM.FragmentsDeltaMassI1mz_DA = double.NaN;
            featuresForPSM.FragmentsDeltaMassI2_DA = double.NaN;
            featuresForPSM.FragmentsDeltaMassI2_PPM = double.NaN;
            featuresForPSM.FragmentsDeltaMassI2mz_DA = double.NaN;


            if (I1peak != null)
            {
                featuresForPSM.FragmentsDeltaMassI1_DA = I1peak.ExperimentalMass - I1peak.ExactMass;
                // The ppm error is relative to the theoretical m/z, and the mz columns hold that
                // theoretical m/z, not the observed one.
                featuresForPSM.FragmentsDeltaMassI1_PPM = 1000000 * (I1peak.ExperimentalMass - I1peak.ExactMass) / I1peak.ExactMass;
                featuresForPSM.FragmentsDeltaMassI1mz_DA = I1peak.ExactMass;
            }
            if (I2peak != null)
            {
                featuresForPSM.FragmentsDeltaMassI2_DA = I2peak.ExperimentalMass - I2peak.ExactMass;
                featuresForPSM.FragmentsDeltaMassI2_PPM = 1000000 * (I2peak.ExperimentalMass - I2peak.ExactMass) / I2peak.ExactMass;
                featuresForPSM.FragmentsDeltaMassI2mz_DA = I2peak.ExactMass;
            }
            specIList.Add(info);

            return info;
        }

        /// <summary>
        /// Computes the theoretical precursor m/z as (M + z × "p" mass) / z and matches the
        /// monoisotopic, +1 and +2 isotope positions with the fragment tolerance, each against at
        /// most one centroid. With M = 1000, z = 2 and a "p" mass of 1.00728 the first target is
        /// about 501.007, and each further isotope sits one "i" mass / 2 higher. Unmatched isotopes
        /// are skipped, so the list holds zero to three peaks, and the Isotope records built along
        /// the way are not returned.
        /// </summary>
        private List<MassCentroid> MatchPrecursorPeaks(MassSpectrum spec, PsmData peptide, int peptideCharge, MassTolerance ms2Tolerance, out double peptideMass)
        {
            List<Isotope> precursorIsotopes = new List<Isotope>();
            double AssumedProtonMass = ChemicalUtils.Chemicals["p"].MonoMass;

            List<MassCentroid> precursorPeaks = new List<MassCentroid>();

            peptideMass = ChemicalUtils.CalculatePeptideMass(peptide.GetSubstituedSequence());
            double mass = (peptideMass + AssumedProtonMass * peptideCharge) / peptideCharge;
            MassCentroid pp = MatchSinglePeak(spec.PeakCentroids, mass, precursorIsotopes, ms2Tolerance, 0); //Monoisotopic
            if (pp != null)
                precursorPeaks.Add(pp);
            pp = MatchSinglePeak(spec.PeakCentroids, CalculateSingleIsotope(mass, peptideCharge, 1), precursorIsotopes, ms2Tolerance, 1);
            if (pp != null)
                precursorPeaks.Add(pp);
            pp = MatchSinglePeak(spec.PeakCentroids, CalculateSingleIsotope(mass, peptideCharge, 2), precursorIsotopes, ms2Tolerance, 2);
            if (pp != null)
                precursorPeaks.Add(pp);

            return precursorPeaks;
        }

        /// <summary>
        /// Searching for single peak assumed as peptide isotope in mass spectrum.
        /// </summary>
        private MassCentroid MatchSinglePeak(MassCentroidCollection massCentroidCollection, double massExact, List<Isotope> precursorIsotopes, MassTolerance ms2Tolerance, int isotopeInfo)
        {
            // Returns the first centroid in collection order that lies within tolerance, which
            // need not be the nearest one, and records it as an Isotope tagged with isotopeInfo.
            foreach (MassCentroid centroid in massCentroidCollection)
            {
                if (IsWithinMassTolerance(massExact, centroid.Position, ms2Tolerance))
                {
                    Isotope isotope = new Isotope();
                    isotope.ExactMass = massExact;
                    isotope.ExperimentalMass = centroid.Position;
                    isotope.Intensity = centroid.Intensity;
                    isotope.IsotopicValue = isotopeInfo;
                    precursorIsotopes.Add(isotope);
                    return centroid;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes found precursor peaks from list of peaks and works on the rest of peaks trying adding peaks with high intensities (max 20 peaks) to pickedpeaks list for each 100 mass window.
        /// </summary>
        private List<MassCentroid> PickPeaks(MassCentroidCollection massCentroidCollection, List<MassCentroid> precursorPeaks)
        { 
            // Precursor peaks are removed from the clone rather than from the argument.
            MassCentroidCollection ms2CentroidCollection = massCentroidCollection.Clone(); 

            if (precursorPeaks != null)
            {
                foreach (MassCentroid centroid in precursorPeaks)
                {
                    ms2CentroidCollection.Remove(centroid);
                }
            }

            // Null tells the caller to drop this PSM; this happens when no centroids remain after
            // the precursor peaks are removed.
            if (ms2CentroidCollection.Count == 0)
                return null;

            List<MassCentroid> peaks = new List<MassCentroid>();

            double minimumMass = ms2CentroidCollection.Min(p => p.Position);
            double maximumMass = ms2CentroidCollection.Max(p => p.Position);
            // The peaks are cut into 100-wide windows starting at the lowest position, up to the
            // window that holds the highest position.
            for (double massRegions = minimumMass + 100; minimumMass <= maximumMass; massRegions += 100)
            {
                List<MassCentroid> oneHundredPeaks = new List<MassCentroid>();

                // Window bounds are half-open, so a peak exactly at a boundary belongs to the
                // higher window. Starting at 150.3 with a maximum of 420, the windows are [150.3,
                // 250.3), [250.3, 350.3) and [350.3, 450.3); after that the start exceeds the
                // maximum and the loop stops.
                foreach (MassCentroid centroid in ms2CentroidCollection.Where(p => p.Position >= minimumMass && p.Position < (minimumMass + 100)))
                {
                    // Keeps up to 20 peaks per window. The first 20 are taken as they come, then
                    // each later peak replaces the weakest kept peak only if it is strictly more
                    // intense.
                    if (oneHundredPeaks.Count < 20)
                    {
                        oneHundredPeaks.Add(centroid);
                    }
                    else
                    {
                        var minimumIntensityPeak = oneHundredPeaks.OrderBy(p => p.Intensity).First();
                        if (minimumIntensityPeak.Intensity < centroid.Intensity)
                        {
                            oneHundredPeaks.Remove(oneHundredPeaks.OrderBy(p => p.Intensity).First());
                            oneHundredPeaks.Add(centroid);
                        }
                    }
                }

                // The result is grouped by window in ascending order, but peaks within a window
                // are not sorted.
                peaks.AddRange(oneHundredPeaks);

                minimumMass = massRegions;

            }

            return peaks;
        }

        /// <summary>
        /// Shifts an m/z by isotopeNumber times the "i" mass divided by the charge: isotope 2 at
        /// charge 2 adds one full "i" mass, and isotope 1 at charge 2 adds half.
        /// </summary>
        private double CalculateSingleIsotope(double mass, int charge, int isotopeNumber)
        {
            double isotopeMass = ChemicalUtils.Chemicals["i"].MonoMass / charge * isotopeNumber;
            return mass + isotopeMass;
        }


        /// <summary>
        /// Builds a, b, c, x, y and z ladders from start masses that differ only in the "p" and
        /// element masses added. Each ladder gets +1 and +2 isotope variants, plus doubly charged
        /// variants when the peptide charge exceeds 2, and all are matched against the picked
        /// peaks, filling info.fragments. Only the singly charged monoisotopic pass of each ion
        /// type returns the matching list, so coverage, binomial and intensity features count those
        /// peaks alone. The +2 isotope passes get a throwaway position set, so they add fragments
        /// to info without extending any series.
        /// </summary>
        private FeaturesForPSM GetFeaturesForPeptide(MassSpectrum spec, List<MassCentroid> pickedPeaks, double totalIntensity, double intensityPickedPeaks, PsmData peptide, int peptideCharge, MassTolerance ms2Tolerance, MatchInfo info)
        {
            FeaturesForPSM featuresForPSM = new FeaturesForPSM();

            double ProtonMass = ChemicalUtils.Chemicals["p"].MonoMass;
            //nterm ions
            List<double> a_ions = CalculateNTermIons(peptide.GetSubstituedSequence(), ProtonMass - ChemicalUtils.Chemicals["C"].MonoMass - ChemicalUtils.Chemicals["O"].MonoMass, peptide.Modifications);
            List<double> a_ionsWIsotope = CalculateIsotopes(a_ions, 1, 1);
            List<double> a_ionsWIsotope2 = CalculateIsotopes(a_ions, 1, 2);
            //nterm ions
            List<double> b_ions = CalculateNTermIons(peptide.GetSubstituedSequence(), ProtonMass, peptide.Modifications);
            List<double> b_ionsWIsotope = CalculateIsotopes(b_ions, 1, 1);
            List<double> b_ionsWIsotope2 = CalculateIsotopes(b_ions, 1, 2);
            //nterm ions
            List<double> c_ions = CalculateNTermIons(peptide.GetSubstituedSequence(), ProtonMass + (ChemicalUtils.Chemicals["H"].MonoMass * 3) + ChemicalUtils.Chemicals["N"].MonoMass, peptide.Modifications);
            List<double> c_ionsWIsotope = CalculateIsotopes(c_ions, 1, 1);
            List<double> c_ionsWIsotope2 = CalculateIsotopes(c_ions, 1, 2);
            //cterm ions
            List<double> x_ions = CalculateCTermIons(peptide.GetSubstituedSequence(), ProtonMass + ChemicalUtils.Chemicals["O"].MonoMass + ChemicalUtils.Chemicals["C"].MonoMass + ChemicalUtils.Chemicals["O"].MonoMass, peptide.Modifications);
            List<double> x_ionsWIsotope = CalculateIsotopes(x_ions, 1, 1);
            List<double> x_ionsWIsotope2 = CalculateIsotopes(x_ions, 1, 2);
            //cterm ions
            List<double> y_ions = CalculateCTermIons(peptide.GetSubstituedSequence(), ProtonMass + ChemicalUtils.Chemicals["O"].MonoMass + (ChemicalUtils.Chemicals["H"].MonoMass * 2), peptide.Modifications);
            List<double> y_ionsWIsotope = CalculateIsotopes(y_ions, 1, 1);
            List<double> y_ionsWIsotope2 = CalculateIsotopes(y_ions, 1, 2);
            //cterm ions
            List<double> z_ions = CalculateCTermIons(peptide.GetSubstituedSequence(), ProtonMass + ChemicalUtils.Chemicals["O"].MonoMass - ChemicalUtils.Chemicals["N"].MonoMass, peptide.Modifications);
            List<double> z_ionsWIsotope = CalculateIsotopes(z_ions, 1, 1);
            List<double> z_ionsWIsotope2 = CalculateIsotopes(z_ions, 1, 2);

            SortedSet<Int32> a_positions = new SortedSet<Int32>();
            SortedSet<Int32> b_positions = new SortedSet<Int32>();
            SortedSet<Int32> c_positions = new SortedSet<Int32>();
            SortedSet<Int32> x_positions = new SortedSet<Int32>();
            SortedSet<Int32> y_positions = new SortedSet<Int32>();
            SortedSet<Int32> z_positions = new SortedSet<Int32>();
            // Positions from monoisotopic and +1 isotope matches, at either charge, are pooled per
            // ion type and feed the series features.
            List<MassCentroid> a_matching = MatchPeaks(pickedPeaks, a_ions, ms2Tolerance, a_positions, info, 'A', peptide.GetSubstituedSequence(), 1, 0);
            MatchPeaks(pickedPeaks, a_ionsWIsotope, ms2Tolerance, a_positions, info, 'A', peptide.GetSubstituedSequence(), 1, 1);
            MatchPeaks(pickedPeaks, a_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'A', peptide.GetSubstituedSequence(), 1, 2);
            if (peptideCharge > 2)
            {
                List<double> doublya_ions = CalculateDoublyChargedIons(a_ions);
                MatchPeaks(pickedPeaks, doublya_ions, ms2Tolerance, a_positions, info, 'A', peptide.GetSubstituedSequence(), 2, 0);
                List<double> doublya_ionsWIsotope = CalculateIsotopes(doublya_ions, 2, 1);
                MatchPeaks(pickedPeaks, doublya_ionsWIsotope, ms2Tolerance, a_positions, info, 'A', peptide.GetSubstituedSequence(), 2, 1);
                List<double> doublya_ionsWIsotope2 = CalculateIsotopes(doublya_ions, 2, 2);
                MatchPeaks(pickedPeaks, doublya_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'A', peptide.GetSubstituedSequence(), 2, 2);
            }
            List<MassCentroid> b_matching = MatchPeaks(pickedPeaks, b_ions, ms2Tolerance, b_positions, info, 'B', peptide.GetSubstituedSequence(), 1, 0);
            MatchPeaks(pickedPeaks, b_ionsWIsotope, ms2Tolerance, b_positions, info, 'B', peptide.GetSubstituedSequence(), 1, 1);
            MatchPeaks(pickedPeaks, b_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'B', peptide.GetSubstituedSequence(), 1, 2);
            if (peptideCharge > 2)
            {
                List<double> doubleb_ions = CalculateDoublyChargedIons(b_ions);
                MatchPeaks(pickedPeaks, doubleb_ions, ms2Tolerance, b_positions, info, 'B', peptide.GetSubstituedSequence(), 2, 0);
                List<double> doubleb_ionsWIsotope = CalculateIsotopes(doubleb_ions, 2, 1);
                MatchPeaks(pickedPeaks, doubleb_ionsWIsotope, ms2Tolerance, b_positions, info, 'B', peptide.GetSubstituedSequence(), 2, 1);
                List<double> doubleb_ionsWIsotope2 = CalculateIsotopes(doubleb_ions, 2, 2);
                MatchPeaks(pickedPeaks, doubleb_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'B', peptide.GetSubstituedSequence(), 2, 2);
            }
            List<MassCentroid> c_matching = MatchPeaks(pickedPeaks, c_ions, ms2Tolerance, c_positions, info, 'C', peptide.GetSubstituedSequence(), 1, 0);
            MatchPeaks(pickedPeaks, c_ionsWIsotope, ms2Tolerance, c_positions, info, 'C', peptide.GetSubstituedSequence(), 1, 1);
            MatchPeaks(pickedPeaks, c_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'C', peptide.GetSubstituedSequence(), 1, 2);
            if (peptideCharge > 2)
            {
                List<double> doublec_ions = CalculateDoublyChargedIons(c_ions);
                MatchPeaks(pickedPeaks, doublec_ions, ms2Tolerance, c_positions, info, 'C', peptide.GetSubstituedSequence(), 2, 0);
                List<double> doublec_ionsWIsotope = CalculateIsotopes(doublec_ions, 2, 1);
                MatchPeaks(pickedPeaks, doublec_ionsWIsotope, ms2Tolerance, c_positions, info, 'C', peptide.GetSubstituedSequence(), 2, 1);
                List<double> doublec_ionsWIsotope2 = CalculateIsotopes(doublec_ions, 2, 2);
                MatchPeaks(pickedPeaks, doublec_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'C', peptide.GetSubstituedSequence(), 2, 2);
            }
            List<MassCentroid> x_matching = MatchPeaks(pickedPeaks, x_ions, ms2Tolerance, x_positions, info, 'X', peptide.GetSubstituedSequence(), 1, 0);
            MatchPeaks(pickedPeaks, x_ionsWIsotope, ms2Tolerance, x_positions, info, 'X', peptide.GetSubstituedSequence(), 1, 1);
            MatchPeaks(pickedPeaks, x_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'X', peptide.GetSubstituedSequence(), 1, 2);
            if (peptideCharge > 2)
            {
                List<double> doublex_ions = CalculateDoublyChargedIons(x_ions);
                MatchPeaks(pickedPeaks, doublex_ions, ms2Tolerance, x_positions, info, 'X', peptide.GetSubstituedSequence(), 2, 0);
                List<double> doublex_ionsWIsotope = CalculateIsotopes(doublex_ions, 2, 1);
                MatchPeaks(pickedPeaks, doublex_ionsWIsotope, ms2Tolerance, x_positions, info, 'X', peptide.GetSubstituedSequence(), 2, 1);
                List<double> doublex_ionsWIsotope2 = CalculateIsotopes(doublex_ions, 2, 2);
                MatchPeaks(pickedPeaks, doublex_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'X', peptide.GetSubstituedSequence(), 2, 2);
            }
            List<MassCentroid> y_matching = MatchPeaks(pickedPeaks, y_ions, ms2Tolerance, y_positions, info, 'Y', peptide.GetSubstituedSequence(), 1, 0);
            MatchPeaks(pickedPeaks, y_ionsWIsotope, ms2Tolerance, y_positions, info, 'Y', peptide.GetSubstituedSequence(), 1, 1);
            MatchPeaks(pickedPeaks, y_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'Y', peptide.GetSubstituedSequence(), 1, 2);
            if (peptideCharge > 2)
            {
                List<double> doubley_ions = CalculateDoublyChargedIons(y_ions);
                MatchPeaks(pickedPeaks, doubley_ions, ms2Tolerance, y_positions, info, 'Y', peptide.GetSubstituedSequence(), 2, 0);
                List<double> doubley_ionsWIsotope = CalculateIsotopes(doubley_ions, 2, 1);
                MatchPeaks(pickedPeaks, doubley_ionsWIsotope, ms2Tolerance, y_positions, info, 'Y', peptide.GetSubstituedSequence(), 2, 1);
                List<double> doubley_ionsWIsotope2 = CalculateIsotopes(doubley_ions, 2, 2);
                MatchPeaks(pickedPeaks, doubley_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'Y', peptide.GetSubstituedSequence(), 2, 2);
            }
            List<MassCentroid> z_matching = MatchPeaks(pickedPeaks, z_ions, ms2Tolerance, z_positions, info, 'Z', peptide.GetSubstituedSequence(), 1, 0);
            MatchPeaks(pickedPeaks, z_ionsWIsotope, ms2Tolerance, z_positions, info, 'Z', peptide.GetSubstituedSequence(), 1, 1);
            MatchPeaks(pickedPeaks, z_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'Z', peptide.GetSubstituedSequence(), 1, 2);
            if (peptideCharge > 2)
            {
                List<double> doublez_ions = CalculateDoublyChargedIons(z_ions);
                MatchPeaks(pickedPeaks, doublez_ions, ms2Tolerance, z_positions, info, 'Z', peptide.GetSubstituedSequence(), 2, 0);
                List<double> doublez_ionsWIsotope = CalculateIsotopes(doublez_ions, 2, 1);
                MatchPeaks(pickedPeaks, doublez_ionsWIsotope, ms2Tolerance, z_positions, info, 'Z', peptide.GetSubstituedSequence(), 2, 1);
                List<double> doublez_ionsWIsotope2 = CalculateIsotopes(doublez_ions, 2, 2);
                MatchPeaks(pickedPeaks, doublez_ionsWIsotope2, ms2Tolerance, new SortedSet<Int32>(), info, 'Z', peptide.GetSubstituedSequence(), 2, 2);
            }

            // Coverage counts matched peaks, not distinct ions: two peaks within tolerance of one
            // ion both count, so the ratio can exceed 1. An eight-residue peptide has 6 a, 6 b and
            // 7 y ions, and 3, 5 and 6 matched peaks give 14 / 19 ≈ 0.737. A one-residue peptide
            // has no ions at all and yields NaN.
            featuresForPSM.FragmentCoverageABY = (double)(a_matching.Count + b_matching.Count + y_matching.Count) / (a_ions.Count + b_ions.Count + y_ions.Count);
            featuresForPSM.FragmentCoverageY = (double)y_matching.Count / y_ions.Count;
            featuresForPSM.FragmentCoverageCXZ = (double)(c_matching.Count + x_matching.Count + z_matching.Count) / (c_ions.Count + x_ions.Count + z_ions.Count);
            // SeriesABY treats a and b positions together as N-terminal evidence and y positions
            // as C-terminal evidence.
            featuresForPSM.SeriesABY = GetCombinedSeriesLength(new List<SortedSet<int>>() { a_positions, b_positions }, new List<SortedSet<int>>() { y_positions }, peptide.GetSubstituedSequence().Length);
            featuresForPSM.SeriesY = GetSeriesLength(y_positions);
            // The a and b positions are pooled as the N-terminal side for the unconfirmed and weak
            // series measures.
            SortedSet<Int32> ab_positions = new SortedSet<Int32>(a_positions.Concat(b_positions));
            featuresForPSM.SeriesMaxUnconfirmed = this.GetMaxUnconfirmedSeriesLength(ab_positions, y_positions, peptide.GetSubstituedSequence().Length);
            featuresForPSM.SeriesMaxWeak = this.GetMaxWeakSeriesLength(ab_positions, y_positions, peptide.GetSubstituedSequence().Length);
            // The share of a-ion positions that have no b-ion match at the same position, over the
            // number of a ions. Two-residue peptides have no a ions and give NaN.
            featuresForPSM.FractionAnoB_nrA = (double)this.GetAnoB(a_positions, b_positions) / a_ions.Count;
            // Tail probability of at least the matched b plus y peak count among the b plus y ion
            // count, at a chance of 0.1 per ion. Because peaks are counted, n can exceed N; the
            // sum is then empty and the score is 0.
            featuresForPSM.Binomscore = CalculateBinomScore(b_matching.Count + y_matching.Count, b_ions.Count + y_ions.Count, 0.1);

            double int_ABY = a_matching.Sum(p => p.Intensity) + b_matching.Sum(p => p.Intensity) + y_matching.Sum(p => p.Intensity);
            double int_Y = y_matching.Sum(p => p.Intensity);
            double int_CXZ = c_matching.Sum(p => p.Intensity) + x_matching.Sum(p => p.Intensity) + z_matching.Sum(p => p.Intensity);
            // A zero intensity sum is reported as 0 instead of the negative infinity that Math.Log
            // would give.
            if (int_ABY == 0)
                featuresForPSM.LogIntensitiesMatchedABY = 0;
            else
                featuresForPSM.LogIntensitiesMatchedABY = Math.Log(int_ABY);
            if (int_Y == 0)
                featuresForPSM.LogIntensitiesMatchedY = 0;
            else
                featuresForPSM.LogIntensitiesMatchedY = Math.Log(int_Y);
            // Matched intensity covers the singly charged monoisotopic matches of all six ion
            // types, and a peak matched in several ladders adds its intensity each time. The first
            // fraction divides by the whole spectrum, precursor peaks included; the second divides
            // by the picked peaks only.
            double totalmatched = int_ABY + int_CXZ;
            featuresForPSM.FractionMatchedIntensity = totalmatched / totalIntensity;
            featuresForPSM.FractionMatchedIntensityPickedPeaks = totalmatched / intensityPickedPeaks;

            return featuresForPSM;
        }

        /// <summary>
        /// Sums the binomial terms C(N, i) p^i (1 - p)^(N - i) for i from n to N. With n = 1, N = 2
        /// and p = 0.1 this is 2 × 0.1 × 0.9 + 1 × 0.01 = 0.19. With n = 0 the sum is 1 up to
        /// rounding.
        /// </summary>
        private double CalculateBinomScore(int n, int N, double p)
        {
            double s = 0;
            for (int i = n; i <= N; i++)
            {
                s += CalculateCoefficient(i, N) * Math.Pow(p, i) * Math.Pow(1.0 - p, N - i);
            }

            return s;
        }

        /// <summary>
        /// Uses the smaller of k and N - k and builds the product step by step. Each step's result
        /// stays a whole number because it equals C(N, i + 1): for C(5, 2), 5 / 1 = 5, then 5 × 4 /
        /// 2 = 10. A k above N becomes negative after the swap and returns 0.
        /// </summary>
        private double CalculateCoefficient(int k, int N)
        {
            int reverseK = N - k;
            if (k > reverseK)
            {
                k = reverseK;
            }
            if (k == N || k == 0)
            {
                return 1;
            }
            if (k < 0 || k > N)
            {
                return 0;
            }
            double ret = 1;
            for (int i = 0; i < k; i++)
            {
                ret = ret * (N - i) / (i + 1);
            }
            return ret;
        }

        /// <summary>
        /// An N-terminal position p covers p + 1 residues from the start, and a C-terminal position
        /// q covers q + 1 residues from the end. The result is the share of residues left between
        /// the outermost ions, and an empty set counts as -1, covering nothing. Length 10 with
        /// maximum positions 3 and 2 leaves 10 - 7 = 3, giving 0.3; overlapping coverage gives 0.
        /// </summary>
        private double GetMaxUnconfirmedSeriesLength(SortedSet<Int32> ntermIons, SortedSet<Int32> ctermIons, int seqLength)
        {
            int maxPositionNterminal = ntermIons.Count > 0 ? ntermIons.Max() : -1;
            int maxPositionCterminal = ctermIons.Count > 0 ? ctermIons.Max() : -1;

            if ((maxPositionNterminal + maxPositionCterminal + 2) > seqLength)
                return 0;

            int longestSeriesLength = (seqLength - (maxPositionNterminal + maxPositionCterminal + 2));
            return (double)longestSeriesLength / seqLength;
        }

        /// <summary>
        /// Returns the number of elements in the longest run of consecutive positions, so {1, 2, 3,
        /// 7, 8} gives 3. m counts steps within a run, hence the final increment, and the start
        /// value -2 keeps the first element from extending a run.
        /// </summary>
        private int GetSeriesLength(SortedSet<Int32> positions)
        {

            if (positions.Count() == 0)
                return 0;
            int m = 0;
            int longestseries = 0;
            int lastelement = -2;

            foreach (int i in positions)
            {
                if (lastelement == i - 1)
                {
                    m++;
                    lastelement = i;
                    continue;
                }
                else
                {
                    if (longestseries < m)
                        longestseries = m;
                    m = 0;
                    lastelement = i;
                }
            }
            if (longestseries < m)
                longestseries = m;
            longestseries++;
            return longestseries;
        }

        /// <summary>
        /// Counts the a positions that are absent from the b positions: {1, 2, 4} against {2} gives
        /// 2.
        /// </summary>
        private int GetAnoB(SortedSet<Int32> positionsA, SortedSet<Int32> positionsB)
        {
            int Acount = 0;
            foreach (int i in positionsA)
            {
                if (!positionsB.Contains(i))
                    Acount += 1;
            }
            return Acount;
        }

        /// <summary>
        /// Same measure as the unconfirmed one, but it uses the second-highest position of each
        /// set, so the single outermost ion on each side is disregarded; a set with fewer than two
        /// entries counts as -1. The maximum is removed and then added back, so the caller's sets
        /// are unchanged afterwards. Length 10 with a/b {1, 3, 5} and y {0, 2} uses 3 and 0,
        /// leaving 10 - 5 = 5, giving 0.5.
        /// </summary>
        private double GetMaxWeakSeriesLength(SortedSet<Int32> ntermIons, SortedSet<Int32> ctermIons, int seqLength)
        {
            int maxPositionNterminal = -1;
            int maxPositionCterminal = -1;
            if (ntermIons.Count > 1)
            {
                //all but last
                int last = ntermIons.Max();
                ntermIons.Remove(last);
                maxPositionNterminal = ntermIons.Max();
                ntermIons.Add(last);
            }
            if (ctermIons.Count > 1)
            {
                //all but last
                int last = ctermIons.Max();
                ctermIons.Remove(last);
                maxPositionCterminal = ctermIons.Max();
                ctermIons.Add(last);
            }

            if ((maxPositionNterminal + maxPositionCterminal + 2) > seqLength)
                return 0;

            int longestSeriesLength = (seqLength - (maxPositionNterminal + maxPositionCterminal + 2));
            return (double)longestSeriesLength / seqLength;
        }

        /// <summary>
        /// Relative difference in parts per million, measured against the second argument: 1000.010
        /// against 1000.000 gives 10.
        /// </summary>
        private double CalculatePPMDiff(double measuredMass, double peptideMass)
        {
            return (((measuredMass - peptideMass) / peptideMass)) * 1000000;
        }

        /// <summary>
        /// The tolerance is evaluated at the theoretical mass, and the bound is inclusive.
        /// </summary>
        private bool IsWithinMassTolerance(double massExact, double massObserved, MassTolerance msTol)
        {
            double tolInU = msTol.GetToleranceInU(massExact);
            double massDiff = Math.Abs(massObserved - massExact);
            return massDiff <= tolInU;
        }

        /// <summary>
        /// Walks residue indices 0 to seqLength - 1. An index counts as covered if any N-terminal
        /// set contains i or any C-terminal set contains seqLength - i - 1, and the result is the
        /// longest run of covered indices. Length 6 with b {1, 2} and y {2} (which maps to index 3)
        /// covers 1, 2 and 3, giving 3.
        /// </summary>
        private int GetCombinedSeriesLength(List<SortedSet<Int32>> ntermIons, List<SortedSet<Int32>> ctermIons, int seqLength)
        {
            int maxseriesLength = 0;
            int seriesLength = 0;

            for (int i = 0; i < seqLength; i++)
            {
                bool b = false;

                for (int j = 0; j < ntermIons.Count; j++)
                {
                    if (ntermIons[j].Contains(i))
                    {
                        b = true;
                        seriesLength++;
                        break;
                    }
                }

                if (!b)
                {
                    for (int j = 0; j < ctermIons.Count; j++)
                    {
                        if (ctermIons[j].Contains(seqLength - i - 1))
                        {
                            b = true;
                            seriesLength++;
                            break;
                        }
                    }
                }
                if (!b)
                {
                    if (seriesLength > maxseriesLength)
                        maxseriesLength = seriesLength;
                    seriesLength = 0;
                }
            }
            if (seriesLength > maxseriesLength)
                maxseriesLength = seriesLength;
            return maxseriesLength;
        }

        /// <summary>
        /// Each ion m/z already includes one "p" mass, so adding a second and halving gives the
        /// doubly charged m/z: 1001.0 becomes (1001.0 + 1.00728) / 2 ≈ 501.0036.
        /// </summary>
        private List<double> CalculateDoublyChargedIons(List<double> ions)
        {
            List<double> mzs = new List<double>();

            double ProtonMass = ChemicalUtils.Chemicals["p"].MonoMass;

            for (int i = 0; i < ions.Count; i++)
            {
                double mz = (ions[i] + ProtonMass) / 2;
                mzs.Add(mz);
            }

            return mzs;
        }

        /// <summary>
        /// For each centroid, finds the first ion in list order that lies within tolerance, so a
        /// centroid matches at most one ion per call while several centroids may match the same
        /// ion. Ion index j maps to a prefix of j + 2 residues for A, B and C, whose ladders skip
        /// the one-residue prefix, and to a suffix of j + 1 residues otherwise. Ions must therefore
        /// come from the matching ladder of pepSeq, or Substring throws. For PEPTIDE, B at j = 0 is
        /// "PE" with partner "PTIDE" and position 1, and Y at j = 0 is "E" with partner "PEPTID"
        /// and position 0.
        /// </summary>
        private List<MassCentroid> MatchPeaks(List<MassCentroid> spec, List<double> ions, MassTolerance ms2Tolerance, SortedSet<Int32> positions, MatchInfo info, char fragment, string pepSeq, int chargeState, int isotopeInfo)
        {
            List<MassCentroid> matchingPeaks = new List<MassCentroid>();
            foreach (MassCentroid centroid in spec)
            {
                int j = 0;
                bool foundPos = false;
                while (!foundPos && j < ions.Count)
                {
                    // The ion lists already hold the m/z for chargeState: doubly charged lists
                    // come converted from CalculateDoublyChargedIons.
                    double calculatedMZ = ions[j];
                    if (IsWithinMassTolerance(calculatedMZ, centroid.Position, ms2Tolerance))
                    {
                        string seq = "";
                        string opposing = "";
                        if (fragment == 'A' || fragment == 'B' || fragment == 'C')
                        {
                            seq = pepSeq.Substring(0, j + 2);
                            opposing = pepSeq.Substring(j + 2);
                        }
                        else
                        {
                            seq = pepSeq.Substring(pepSeq.Length - j - 1);
                            opposing = pepSeq.Substring(0, pepSeq.Length - j - 1);
                        }

                        Isotope iso = new Isotope();
                        iso.ExactMass = calculatedMZ;
                        iso.ExperimentalMass = centroid.Position;
                        iso.Intensity = centroid.Intensity;
                        iso.IsotopicValue = isotopeInfo;

                        // Fragments are merged by type, sequence and charge, so an isotope pass
                        // adds to the FragmentPSM created by an earlier pass instead of creating a
                        // new one.
                        var sameFragments = info.fragments.Where(f => f.Type == fragment && f.Sequence == seq && f.ChargeState == chargeState);
                        if (sameFragments.Count() > 0)
                        {
                            sameFragments.First().Iso.Add(iso);
                        }
                        else
                        {
                            FragmentPSM fragmentPSM = new FragmentPSM();
                            fragmentPSM.ChargeState = chargeState;
                            fragmentPSM.Sequence = seq;
                            fragmentPSM.PartnerSequence = opposing;
                            fragmentPSM.Type = fragment;
                            fragmentPSM.Iso = new List<Isotope>();
                            fragmentPSM.Iso.Add(iso);
                            info.fragments.Add(fragmentPSM);
                        }

                        foundPos = true;

                        matchingPeaks.Add(centroid);

                        // The recorded position is the zero-based index of the last prefix residue
                        // for N-terminal types, and suffix length minus one for C-terminal types;
                        // the series functions expect this numbering.
                        if (fragment == 'A' || fragment == 'B' || fragment == 'C')
                            positions.Add(j + 1);
                        else
                            positions.Add(j);
                    }
                    j++;
                }
            }
            return matchingPeaks;
        }

        /// <summary>
        /// Adds residue masses from the N terminus, giving seq.Length - 2 prefix masses for
        /// prefixes of length 2 to seq.Length - 1; the one-residue prefix and the full peptide are
        /// left out. For PEPTIDE that is PE through PEPTID. Only the first non-substitution
        /// modification at each zero-based residue index is added.
        /// </summary>
        private List<double> CalculateNTermIons(string seq, double startMass, ICollection<Tuple<int, Modification>> modifs)
        {
            List<double> nTermIons = new List<double>();

            for (int i = 0; i < seq.Length - 1; i++)
            {
                startMass += ChemicalUtils.AminoAcids[seq[i]].Mass;
                foreach (Tuple<int, Modification> m in modifs.Where(m => m.Item1 == i))
                {
                    if (!m.Item2.IsSubstitution) 
                    {
                        startMass += m.Item2.DeltaMonoisotopicMass;
                        break;
                    }
                }
                if (i > 0)
                {
                    nTermIons.Add(startMass);
                }
            }
            return nTermIons;
        }

        /// <summary>
        /// Applies CalculateSingleIsotope to each ion and keeps list order and length, so indices
        /// still map to the same fragments in MatchPeaks.
        /// </summary>
        private List<double> CalculateIsotopes(List<double> ions, int charge, int isotopeNumber)
        {
            List<double> chargedions = new List<double>();
            for (int i = 0; i < ions.Count; i++)
            {
                chargedions.Add(CalculateSingleIsotope(ions[i], charge, isotopeNumber));
            }
            return chargedions;
        }

        /// <summary>
        /// Adds residue masses from the C terminus, giving seq.Length - 1 suffix masses for
        /// suffixes of length 1 to seq.Length - 1. Residue 0 is never added, so the full peptide is
        /// left out. Modifications are added as in CalculateNTermIons, first non-substitution one
        /// per residue only.
        /// </summary>
        private List<double> CalculateCTermIons(string seq, double startMass, ICollection<Tuple<int, Modification>> modifs)
        {
            List<double> cTermIons = new List<double>();

            for (int i = seq.Length - 1; i > 0; i--)
            {
                startMass += ChemicalUtils.AminoAcids[seq[i]].Mass;
                foreach (Tuple<int, Modification> m in modifs.Where(m => m.Item1 == i))
                {
                    if (!m.Item2.IsSubstitution) 
                    {
                        startMass += m.Item2.DeltaMonoisotopicMass;
                        break;
                    }
                }
                cTermIons.Add(startMass);
            }
            return cTermIons;
        }

        /// <summary>
        /// Pairs a PSM with its label, 1 for target and -1 for decoy; the label is written to the
        /// label column and chooses the id prefix.
        /// </summary>
        public class PeptideItemE
        {
            public PsmData peptide;
            public int TargetDecoy;
            public PeptideItemE(PsmData _peptide, int _TargetDecoy)
            {
                this.peptide = _peptide;
                this.TargetDecoy = _TargetDecoy;
            }
        }

     
        /// <summary>
        /// Orders matches best first: higher AmandaScore, then longer sequence, then lower
        /// TargetDecoy (a decoy comes before a target at equal score and length), then the reverse
        /// of string.CompareTo on the sequence, then ascending modification string. Fully tied
        /// items return 0, and OrderBy keeps their input order.
        /// </summary>
        public class NoRankComparer : IComparer<MatchInfo>
        {
            public int Compare(MatchInfo x, MatchInfo y)
            {
                int cmp = 0;
                if ((cmp = x.Features.AmandaScore.CompareTo(y.Features.AmandaScore)) != 0)
                {
                    return -cmp;
                }
                if ((cmp = x.Features.Sequence.Length.CompareTo(y.Features.Sequence.Length)) != 0)
                {
                    return -cmp;
                }
                if ((cmp = x.Features.TargetDecoy.CompareTo(y.Features.TargetDecoy)) != 0)
                {
                    return cmp;
                }
                if ((cmp = x.Features.Sequence.CompareTo(y.Features.Sequence)) != 0)
                {
                    return -cmp;
                }
                if ((cmp = x.Features.Modifications.CompareTo(y.Features.Modifications)) != 0)
                {
                    return cmp;
                }
                return 0;
            }
        }
    }
}
