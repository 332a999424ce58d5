using System;

namespace CYDARIO.Elutator.Utils
{
    /// <summary>
    /// The features of one peptide-spectrum match, as FeatureExtractor fills them and
    /// FeatureProcessor scores them.
    /// </summary>
    public class FeaturesForPSM
    {
        /// <summary>
        /// Peptide1 to Peptide3 are the levels FeaturesForPSMHelper maps to the host's High,
        /// Medium and Low; conlevHigh and conlevMiddle are the names FeatureProcessor uses for the
        /// first two.
        /// </summary>
        public enum PSMConfidenceLevel
        {
            conlevOutOfDataSet,
            Peptide1,
            Peptide2,
            Peptide3,
            conlevHigh = Peptide1,
            conlevMiddle = Peptide2
        }

        // Identity of the match
        public int dbPeptideID;
        public int FirstScan;
        public int ScanNr;
        public int PeakIndex;
        public int Rank;
        public int TargetDecoy;
        public int Charge;
        public int MissedCleavages;
        public string Sequence;
        public string Modifications;

        // Spectrum and fragment features
        public double RT;
        public double AmandaScore;
        public double Binomscore;
        public double LogPeptidesMatched;
        public double LogTotalIntensity;
        public double intensityPickedPeaks;
        public double FractionMatchedIntensity;
        public double FractionMatchedIntensityPickedPeaks;
        public double FragmentCoverageABY;
        public double FragmentCoverageY;
        public double FragmentCoverageCXZ;
        public double LogIntensitiesMatchedABY;
        public double LogIntensitiesMatchedY;
        public int SeriesABY;
        public int SeriesY;
        public double SeriesMaxUnconfirmed;
        public double SeriesMaxWeak;
        public double FractionAnoB_nrA;
        public double IsolationInterference;
        public double mzDa;
        public double MHDa;
        public double DeltaMassDa;
        public double DeltaMassPPM;
        public double DeltaScore;
        public double DeltaCN;
        public double FragmentsDeltaMassIQR_DA;
        public double FragmentsDeltaMassIQR_PPM;
        public double FragmentsDeltaMassAverage_DA;
        public double FragmentsDeltaMassAverage_PPM;
        public double FragmentsDeltaMassAbsAverage_DA;
        public double FragmentsDeltaMassAbsAverage_PPM;
        public double FragmentsDeltaMassSD_DA;
        public double FragmentsDeltaMassSD_PPM;
        public double FragmentsDeltaMassI1_DA;
        public double FragmentsDeltaMassI1_PPM;
        public double FragmentsDeltaMassI1mz_DA;
        public double FragmentsDeltaMassI2_DA;
        public double FragmentsDeltaMassI2_PPM;
        public double FragmentsDeltaMassI2mz_DA;

        // Retention time: NaN until a model has scored the sequence
        public double Hydrophobicity = double.NaN;
        public double HydrophobicityMNonOxidized = double.NaN;
        public double DRT;
        public double ADRT;
        public double RTCombined;

        // Calibrated features
        public double CalibDMDA;
        public double CalibDMPPM;
        public double CalibFDMI1DA;
        public double CalibFDMI2DA;
        public double FDMSDDA;

        // Scores and validation state
        public double PScoreWithRT;
        public double PScoreNoRT;
        public double runtimeFDR;
        public double runtimeFDRbaseScore;
        public double runtimeCombiScore;
        public double runtimeAbsDeltaRT;
        public PSMConfidenceLevel ConfidenceLevel;

        /// <summary>The PSM id; equals the PSM's PeptideID in the result store.</summary>
        public int id
        {
            get { return dbPeptideID; }
        }

        /// <summary>1 for a target, -1 for a decoy.</summary>
        public int label
        {
            get { return TargetDecoy; }
        }

        public int scannr
        {
            get { return ScanNr; }
        }

        public int Z2
        {
            get { return Charge == 2 ? 1 : 0; }
        }

        public int Z3
        {
            get { return Charge == 3 ? 1 : 0; }
        }

        public int L6
        {
            get { return LengthIs(6); }
        }

        public int L7
        {
            get { return LengthIs(7); }
        }

        public int L8
        {
            get { return LengthIs(8); }
        }

        public int L9
        {
            get { return LengthIs(9); }
        }

        public int L10
        {
            get { return LengthIs(10); }
        }

        public int L11
        {
            get { return LengthIs(11); }
        }

        /// <summary>The isolation interference, with the "unavailable" marker -1 given as 0.</summary>
        public double safeIsolationInterference
        {
            get { return IsolationInterference == -1 ? 0 : IsolationInterference; }
        }

        public double LogIntensities10PickedPeaks
        {
            get { return Math.Log10(intensityPickedPeaks); }
        }

        private int LengthIs(int length)
        {
            return Sequence != null && Sequence.Length == length ? 1 : 0;
        }
    }
}
